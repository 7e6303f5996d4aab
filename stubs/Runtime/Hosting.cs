// Stand-in for the Em2s application foundation: start options, version info, the platform startup (MVC, SignalR,
// the modules' parts and endpoints, the platform stand-in services) and the offline (simulated) host context.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Modularity;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx;
using Lordetro.Em2s.Application.Web.API.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Lordetro.Em2s.Application.Foundation
{
    public class ApplicationStartOptions
    {
        public string[] Args { get; set; } = Array.Empty<string>();

        public string StartingDirectory { get; set; } = AppContext.BaseDirectory;

        public bool BlockUntilApplicationShutDown { get; set; }

        public Action<IHostBuilder> ExtraHostConfiguration { get; set; }

        public static ApplicationStartOptions Create(string[] args, string startingDirectory, Action<IHostBuilder> extraHostConfiguration)
        {
            return new ApplicationStartOptions
            {
                Args = args,
                StartingDirectory = startingDirectory ?? AppContext.BaseDirectory,
                ExtraHostConfiguration = extraHostConfiguration
            };
        }
    }

    public class Em2sStartup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            var catalog = ModuleCatalog.From(services);
            var mvc = services.AddControllers();
            foreach (var module in catalog.Modules)
            {
                module.OnConfigureMvc(mvc);
            }
            mvc.AddControllersAsServices();
            services.AddSignalR();
            services.AddUsersStandIn();
            services.AddExecutionStandIn();
            services.AddPlatformStandIns();
        }

        public void Configure(IApplicationBuilder app)
        {
            var catalog = app.ApplicationServices.GetRequiredService<ModuleCatalog>();
            // An unhandled error of a request is answered 500 with its message.
            app.UseExceptionHandler(error => error.Run(context =>
                context.Response.WriteAsync(context.Features.Get<IExceptionHandlerFeature>().Error.Message)));
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                foreach (var module in catalog.Modules)
                {
                    module.OnMapEndpoints(endpoints);
                }
            });
        }
    }
}

namespace Lordetro.Em2s.Application.Foundation.Hosting
{
    public static class ApplicationVersionInfo
    {
        public static string ProductVersionWithoutCommitId { get; } =
            (Assembly.GetEntryAssembly() ?? typeof(ApplicationVersionInfo).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
    }
}

namespace Lordetro.Em2s.Application.Web.API.Configuration
{
    public static class PlatformServiceCollectionExtensions
    {
        private static readonly Regex ServiceInterfaceName = new Regex("^I[A-Z].*(Manager|Repository|Factory|Service|Provider|Store|Checker|Metadata|Dispatcher|Context)$");

        // Every stubs class that is the only implementation of a stubs service interface is that service
        // (unless the application registered it already).
        public static IServiceCollection AddPlatformStandIns(this IServiceCollection services)
        {
            var assembly = typeof(PlatformServiceCollectionExtensions).Assembly;
            var implementations = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && t.GetConstructors().Length > 0)
                .SelectMany(t => t.GetInterfaces()
                    .Where(i => i.Assembly == assembly && !i.IsGenericType && ServiceInterfaceName.IsMatch(i.Name))
                    .Select(i => (Interface: i, Type: t)))
                .GroupBy(x => x.Interface)
                .Where(g => g.Count() == 1);
            foreach (var implementation in implementations.Select(g => g.Single()))
            {
                services.TryAddSingleton(implementation.Interface, implementation.Type);
            }
            return services;
        }
    }
}

namespace FendaVia.Em2s.Runtime.Services
{
    public static class SimulatedContextServiceCollectionExtensions
    {
        // An offline Em2s application: served under its base path, without the application's background
        // services, every request running with InfluxAsyncQueryOptions set to the loaded simulation.
        public static IServiceCollection SetContextAsSimulated(this IServiceCollection services, string basePath, DateTime? endTime)
        {
            foreach (var hostedService in ModuleCatalog.From(services).ApplicationHostedServices)
            {
                services.Remove(hostedService);
            }
            services.AddTransient<IStartupFilter>(_ => new SimulatedContextStartupFilter(basePath, endTime));
            return services;
        }

        private sealed class SimulatedContextStartupFilter : IStartupFilter
        {
            private readonly string basePath;
            private readonly DateTime? endTime;

            public SimulatedContextStartupFilter(string basePath, DateTime? endTime)
            {
                this.basePath = basePath;
                this.endTime = endTime;
            }

            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    if (!string.IsNullOrWhiteSpace(basePath))
                    {
                        app.UsePathBase("/" + basePath.Trim('/'));
                    }
                    // The async-local values set here do not flow back out of this async middleware.
                    app.Use(async (context, nextMiddleware) =>
                    {
                        var simulationId = (context.RequestServices.GetService<IExecutionManager>() as ILoadedSimulation)?.LoadedSimulationId;
                        if (simulationId != null)
                        {
                            InfluxAsyncQueryOptions.SetSimulation(simulationId.Value);
                        }
                        DateTimeHelper.SimulatedNow.Value = endTime;
                        await nextMiddleware();
                    });
                    next(app);
                };
            }
        }
    }
}

namespace FendaVia.Influx
{
    public static class InfluxAsyncQueryOptions
    {
        private static readonly AsyncLocal<int?> Simulation = new AsyncLocal<int?>();

        public static int? SimulationId => Simulation.Value;

        public static void SetSimulation(int simulationId)
        {
            Simulation.Value = simulationId;
        }

        // Restores the current simulation when disposed.
        public static IDisposable Capture()
        {
            return new Restore(Simulation.Value);
        }

        private sealed class Restore : IDisposable
        {
            private readonly int? previous;

            public Restore(int? previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                Simulation.Value = previous;
            }
        }
    }
}
