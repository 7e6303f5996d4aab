/*
 * Flattens a PurgeStrategy into serializable form. It holds six purge items, covering acquired,
 * computed and model data, each split into scalar and spatial. It also holds the custom
 * strategies, converted one by one.
 */
namespace FendaVia.Influx.WebApi;

using System.Collections.ObjectModel;
using System.Runtime.Serialization;

public class PurgeInformation
{
    public PurgeInformation()
    {        
    }

    /// <summary>
    /// The six PurgeStrategyItem values are assigned by reference, not duplicated.
    /// </summary>
    internal PurgeInformation(PurgeStrategy strategy)
    {
        this.AcquiredScalarData = strategy.AcquiredScalarData;
        this.AcquiredSpatialData = strategy.AcquiredSpatialData;
        this.ComputedScalarData = strategy.ComputedScalarData;
        this.ComputedSpatialData = strategy.ComputedSpatialData;
        this.ModelScalarData = strategy.ModelScalarData;
        this.ModelSpatialData = strategy.ModelSpatialData;
        this.CustomStrategies = new Collection<PurgeCustomStrategyChildInformation>();

        // Each custom strategy goes through PurgeCustomStrategyChildInformation, which converts
        // its applicable models in turn. The whole tree is therefore turned into client types in a
        // single pass.
        foreach (var item in strategy.CustomPurgeStrategies)
        {
            this.CustomStrategies.Add(new PurgeCustomStrategyChildInformation(item));
        }
    }

    [DataMember]
    public PurgeStrategyItem AcquiredScalarData { get; set; }

    [DataMember]
    public PurgeStrategyItem AcquiredSpatialData { get; set; }

    [DataMember]
    public PurgeStrategyItem ComputedScalarData { get; set; }

    [DataMember]
    public PurgeStrategyItem ComputedSpatialData { get; set; }

    [DataMember]
    public PurgeStrategyItem ModelScalarData { get; set; }

    [DataMember]
    public PurgeStrategyItem ModelSpatialData { get; set; }

    [DataMember]
    public Collection<PurgeCustomStrategyChildInformation> CustomStrategies { get; set; }
}
