/*
 * Request models for hydraulic events sent by outside callers, with their conversion into domain
 * HydraulicEvent and HydraulicEventValue objects by copying fields one to one.
 */
using FendaVia.Influx.Client;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class HydraulicEventRequest
{
    public Guid Id { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public Guid AreaId { get; set; }

    public IList<HydraulicEventValueRequest>? ReferenceValues { get; set; }

    [ExcludeFromCodeCoverage]
    public HydraulicEvent ToHydraulicEvent()
    {
        // ReferenceValues always starts as a new empty list, so a request with null reference
        // values still yields an event whose list is empty and non-null.
        HydraulicEvent hydraulicEvent = new()
        {
            Id = Id,
            StartDate = StartDate,
            EndDate = EndDate,
            AreaId = AreaId,
            ReferenceValues = new List<HydraulicEventValue>()
        };

        if (ReferenceValues is not null)
        {
            // Values are converted one by one and keep the request order.
            foreach (var referenceValue in ReferenceValues)
            {
                hydraulicEvent.ReferenceValues.Add(referenceValue.ToHydraulicEventValue());
            }
        }

        return hydraulicEvent;
    }
}

public class HydraulicEventValueRequest
{
    public Guid DefinitionId { get; set; }

    public string? ValueIdentifier { get; set; }

    public double ReferenceValue { get; set; }

    public string? ReferenceDisplayValue { get; set; }

    public HydraulicEventValue ToHydraulicEventValue()
    {
        // This is a plain field copy, so a null identifier or display value passes through
        // unchanged.
        return new HydraulicEventValue
        {
            DefinitionId = DefinitionId,
            ValueIdentifier = ValueIdentifier,
            ReferenceValue = ReferenceValue,
            ReferenceDisplayValue = ReferenceDisplayValue
        };
    }
}
