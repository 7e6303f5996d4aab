/*
 * Carries the time window and forecast-copy flag for an offline archive creation request.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation.Controllers
{
    public class ArchiveCreationQuery : OfflineActionQueryBase
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool CopyForecastDataSamples {get; set;}
    }
}
