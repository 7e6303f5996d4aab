/*
 * Registers one shared local-file provider as the IApplicationConfigurationProvider
 * implementation, returning the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Influx.WebApi;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class SettingsControllerInjection
    {
        public static IServiceCollection AddInfluxApplicationSettingsService(this IServiceCollection services)
        {
            return services.AddSingleton<IApplicationConfigurationProvider, LocalFileApplicationConfigurationProvider>();
        }
    }
}
