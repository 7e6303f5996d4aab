/*
 * Adds a template id to the shared offline action fields.
 */
namespace FendaVia.Influx.OfflineSimulation.Controllers;

public class DuplicationQuery : OfflineActionQueryBase
{
    public Guid TemplateId { get; set; }
}
