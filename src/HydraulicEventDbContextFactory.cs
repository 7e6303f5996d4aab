/*
 * Hands out a new HydraulicEventRepositoryContext on every call, built from the injected
 * configuration, so each caller gets its own context to dispose.
 */
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    public class HydraulicEventDbContextFactory : IHydraulicEventDbContextFactory
    {
        private readonly IConfiguration configuration;

        public HydraulicEventDbContextFactory(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public IHydraulicEventRepositoryContext CreateDbContext()
        {
            return new HydraulicEventRepositoryContext(configuration);
        }
    }
}
