/*
 * Creates a new hydraulic event context on each call. The context is disposable, so the caller
 * owns it.
 */
namespace FendaVia.Influx.OfflineSimulation
{
    public interface IHydraulicEventDbContextFactory
    {
        IHydraulicEventRepositoryContext CreateDbContext();
    }
}
