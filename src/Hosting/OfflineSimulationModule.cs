/*
 * Registers the offline simulation services with dependency injection, switches MVC JSON to
 * Newtonsoft and maps the SignalR notification hub and the YARP reverse proxy endpoints. Most
 * services are singletons shared for the application's lifetime, while the simulation context and
 * the data edit, simulation and hydraulic event services are scoped. One in-memory proxy
 * configuration object backs both proxy interfaces.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Core.Sql.Json;
using FendaVia.Influx.Client;
using FendaVia.Influx.OfflineSimulation.Tasks;
using FendaVia.Influx.OfflineSimulation.TimeSeriesRepository;
using FendaVia.Influx.Simulation;
using Lordetro.Em2s.Application.Modularity;
using Yarp.ReverseProxy.Configuration;

namespace FendaVia.Influx.OfflineSimulation.Hosting
{
    // The offline simulation application's services, hub and reverse proxy.
    public class OfflineSimulationModule : InfluxModule
    {
        protected override void OnConfigureServices(IServiceCollection services)
        {
            // Binds the options to the configuration section named OfflineApplicationSettings.
            services.AddOptions<OfflineApplicationSettings>().BindConfiguration(nameof(OfflineApplicationSettings));

            services.AddSingleton<IOfflineSimulationRepository, OfflineSimulationRepository>();
            services.AddSingleton<IOfflineSimulationTimeSeriesRepository<double>, OfflineSimulationDoubleTimeSeriesRepository>();
            services.AddSingleton<IOfflineTimeseriesRepositoryFactories, OfflineTimeseriesRepositoryFactories>();
            services.AddSingleton<IOfflineTimeSeriesManager, OfflineTimeSeriesManager>();
            services.AddSingleton<IOfflineTimeSeriesForecastDataManager, OfflineTimeSeriesForecastDataManager>();
            services.AddSingleton<IOfflineFormTimeSeriesManager, OfflineFormTimeSeriesManager>();
            services.AddSingleton<IOfflineDataEditTimeSeriesManager, OfflineDataEditTimeSeriesManager>();
            services.AddSingleton<IHydraulicEventDbContextFactory, HydraulicEventDbContextFactory>();
            services.AddSingleton<IHydraulicEventRepository, HydraulicEventRepository>();
            services.AddSingleton<IHydraulicEventService, HydraulicEventService>();
            services.AddSingleton<IOfflineSimulationCleaner, OfflineSimulationCleaner>();
            services.AddSingleton<INotificationService, NotificationService>();

            services.AddSingleton<YarpInMemoryConfigProvider>();
            // Both proxy interfaces resolve the same YarpInMemoryConfigProvider singleton through
            // a factory. Registering the class directly for each interface would create separate
            // instances, so routes set through IYarpProxyConfigurationProvider would not reach the
            // provider YARP reads.
            services.AddSingleton<IProxyConfigProvider>(sp => sp.GetRequiredService<YarpInMemoryConfigProvider>());
            services.AddSingleton<IYarpProxyConfigurationProvider>(sp => sp.GetRequiredService<YarpInMemoryConfigProvider>());
            services.AddSingleton<IReverseProxyService, ReverseProxyService>();
            services.AddReverseProxy();

            services.AddSingleton<IDataManagementTaskManager, OfflineSimulationTaskManager>();
            services.AddSingleton<ISimulationExecutionTaskManager, OfflineSimulationTaskManager>();
            // ITaskManager resolves to the simulation execution instance, not to the data
            // management one.
            services.AddSingleton<ITaskManager>(sp => sp.GetRequiredService<ISimulationExecutionTaskManager>());
            services.AddSingleton<IVisualizationManager, VisualizationManager>();

            // Scoped services get one instance per scope, for example per HTTP request, so the
            // singletons above must not take them as dependencies.
            services.AddScoped<OfflineSimulationContext>();
            services.AddScoped<IDataEditService, DataEditService>();
            services.AddScoped<IOfflineSimulationService, OfflineSimulationService>();
            services.AddScoped<IOfflineHydraulicEventService, OfflineHydraulicEventService>();
            services.AddInfluxApplicationSettingsService();

            // The rainfall service and providers are registered by each offline Em2s application, where they are used.
            services.AddSingleton<MaintenanceBackgroundService>();
            // As a hosted service it is started and stopped with the host.
            services.AddHostedService<OfflineHostedApplication>();
        }

        protected override void OnConfigureMvc(IMvcBuilder builder)
        {
            // Controllers serialize with Newtonsoft.Json, using the settings applied by
            // Em2sJsonSettings.Apply.
            builder.AddNewtonsoftJson(options => Em2sJsonSettings.Apply(options.SerializerSettings));
        }

        protected override void OnMapEndpoints(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapHub<NotificationHub>(NotificationHub.Path);
            // The proxy endpoints take their routes from the in-memory provider registered above.
            endpoints.MapReverseProxy();
        }
    }
}
