/*
 * Immutable settings for DuplicationTask: the source simulation and whether forecast samples are
 * copied. The subclass adds a hydraulic event and the service that DuplicationTask uses to add the
 * event and record it as archived after duplication.
 */
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.OfflineSimulation
{
    public class DuplicationTaskOptions
    {
        public DuplicationTaskOptions(OfflineSimulation source, bool copyForecastDataSamples)
        {
            this.Source = source;
            this.CopyForecastDataSamples = copyForecastDataSamples;
        }

        public OfflineSimulation Source { get; }
        public bool CopyForecastDataSamples { get; }
}

    public class HydraulicEventDuplicationTaskOptions : DuplicationTaskOptions
    {
        public HydraulicEventDuplicationTaskOptions(OfflineSimulation source,
            bool copyForecastDataSamples,
            HydraulicEvent hydraulicEvent,
            IHydraulicEventService hydraulicEventService) : base(source, copyForecastDataSamples)
        {
            this.HydraulicEvent = hydraulicEvent;
            this.HydraulicEventService = hydraulicEventService;
        }

        public HydraulicEvent HydraulicEvent { get; }
        public IHydraulicEventService HydraulicEventService { get; }
    }
}
