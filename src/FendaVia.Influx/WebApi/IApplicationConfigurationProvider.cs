/*
 * Supplies the application configuration through a single parameterless call.
 */
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.WebApi
{
    public interface IApplicationConfigurationProvider
    {
        ApplicationConfiguration GetApplicationConfiguration();
    }
}
