namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class HydraulicEventArchivesQuery
{
    public HydraulicEventArchivesQuery(HydraulicEventArchivesRequest query)
    {
        StartDate = query.StartDate;
        EndDate = query.EndDate;
        Id = query.Id;
    }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? Id { get; set; }
}
