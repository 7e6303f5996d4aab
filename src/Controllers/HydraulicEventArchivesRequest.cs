/*
 * Holds three optional values, a start date, an end date and an id, each null when not given.
 */
using System;

namespace FendaVia.Influx.OfflineSimulation.Controllers
{
    public class HydraulicEventArchivesRequest
    {
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? Id { get; set; }
    }
}
