/*
 * Hosts an Em2s application in offline simulation mode. Load starts the host synchronously with
 * services specific to the simulation, and Unload stops and disposes it. The startup arguments are
 * a listening URL on the options' TCP port plus URL prefix, publication and Serilog settings taken
 * from the Influx configuration. The registered services add offline implementations for runtime
 * version management, time series container lookup, future fallback series and future time, as
 * well as rainfall services. ServiceProvider can be used only after Load has set the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FendaVia.Em2s;
using Lordetro.Em2s.Application.Foundation;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using FendaVia.Em2s.Runtime.Services;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.TimeSeries;
using FendaVia.Influx.Utils.FutureTime;
using IServiceProvider = System.IServiceProvider;

namespace FendaVia.Influx.OfflineSimulation
{
    [ExcludeFromCodeCoverage]
    public class OfflineEm2sApplication
    {
        private readonly OfflineEm2sApplicationOptions options;
        /// <summary>
        /// This stays null until StartSimulationAsync assigns it. Reading ServiceProvider before
        /// then throws a NullReferenceException.
        /// </summary>
        private IHost host;

        public OfflineEm2sApplication(OfflineEm2sApplicationOptions options)
        {
            this.options = options;
        }

        public IServiceProvider ServiceProvider => host.Services;

        public void Load()
        {
            AsyncHelper.RunSynchronously(() => StartSimulationAsync());
        }

        public void Unload()
        {
            // If Load never ran, host is null, so the stop falls back to a completed task and
            // Dispose is skipped.
            AsyncHelper.RunSynchronously(() => host?.StopAsync() ?? Task.CompletedTask);
            host?.Dispose();
        }

        private async Task StartSimulationAsync()
        {
            host = await Em2sApplication
                .StartAsync<Em2sStartup>(ApplicationStartOptions.Create(BuildArguments(), null, builder =>
                {
                    builder.ConfigureServices((_, services) =>
                    {
                        services.SetContextAsSimulated(options.BasePath, options.SimulationEndTime);

                        // The options instance is registered as a singleton so that the offline
                        // managers below can receive it through their constructors.
                        services.AddSingleton(options);
                        services.AddSingleton<IOfflineSimulationRepository, OfflineSimulationRepository>();
                        services.AddSingleton<IOfflineSimulationManager, OfflineSimulationManager>();
                        services.AddSingleton<IRuntimeVersionManager, OfflineEm2sRuntimeVersionManager>();
                        services.AddSingleton<ITimeSeriesDataContainerManager, OfflineEm2sTimeSeriesDataContainerManager>();
                        services.AddSingleton<IModelFutureFallbackTimeSeriesService, OfflineModelFutureFallbackTimeSeriesService>();
                        services.AddSingleton<IFutureTimeService, OfflineFutureTimeService>();
                        services.AddTransient<IOfflineSimulationRainfallService, OfflineSimulationRainfallService>();
                        // Both rainfall providers are registered under the same interface.
                        // Resolving an IEnumerable of that interface yields both, in this order,
                        // while a single resolve gets the last one registered.
                        services.AddTransient<IOfflineSimulationRainfallProvider, OfflineSimulationRealRainfallProvider>();
                        services.AddTransient<IOfflineSimulationRainfallProvider, OfflineSimulationProjectRainfallProvider>();
                    });
                }));
        }

        private string[] BuildArguments()
        {
            var configuration = InfluxConfigurationBuilder.Build();

            var urlPrefixOption = configuration.GetUrlPrefixOfflineApplicationConfiguration(options.BasePath);
            var serilogOption = configuration.GetSerilogOfflineApplicationConfiguration(options.SimulationId);
            var publicationOption = configuration.GetPublicationOfflineApplicationConfiguration();
            var tcpPortOption = $"urls=http://*:{options.TcpPort}";

            return new[] { tcpPortOption, urlPrefixOption, publicationOption, serilogOption }
                .SelectNonNull().ToArray();
        }
    }
}
