/*
 * Copies the optional start date, end date and id filters from a hydraulic event archives request;
 * any of them may be null.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class HydraulicEventArchivesQuery
{
    public HydraulicEventArchivesQuery(HydraulicEventArchivesRequest request)
    {
        StartDate = request.StartDate;
        EndDate = request.EndDate;
        Id = request.Id;
    }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? Id { get; set; }
}
