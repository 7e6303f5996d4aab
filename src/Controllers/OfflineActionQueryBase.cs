/*
 * Shared fields for offline action requests: id, name, description and the reference-rainfall
 * flag.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public abstract class OfflineActionQueryBase
{
    #region Public Properties

    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public bool UseAsReferenceRainfall { get; set; }

    #endregion
}
