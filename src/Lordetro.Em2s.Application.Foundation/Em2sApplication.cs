/*
 * Boots an offline EM2S web host. It prints a banner, sets a default thread principal, and builds
 * a generic host with Serilog, Windows-service support, EM2S_ environment variables and short
 * command-line switches. It then either runs the host until shutdown or only starts it. The
 * startup class comes from TStartup. Runtime options are registered as a singleton delegate that
 * forces offline mode and points both time-series repositories at one connection string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.Runtime.Configuration;
using FendaVia.Influx.Users;
using Serilog;
using Lordetro.Em2s.Application.Foundation.Hosting;
using Lordetro.Em2s.Application.Foundation.Modularity;

namespace Lordetro.Em2s.Application.Foundation
{
    public static class Em2sApplication
    {
        /// <summary>
        /// The returned host is already running when only StartAsync is used. With
        /// BlockUntilApplicationShutDown set it has already stopped, because RunAsync returns only
        /// after shutdown.
        /// </summary>
        public static async Task<IHost> StartAsync<TStartup>(
            ApplicationStartOptions options)
            where TStartup : class
        {
            PrintEm2sInfo();
            
            // The default principal is set only when none is present, so an existing principal is
            // kept.
            if (Thread.CurrentPrincipal == null)
            {
                AppDomain.CurrentDomain.SetThreadPrincipal(BuiltinUsers.Em2sSystem);
            }

            try
            {
                // Changed before the host is built, so relative file paths used afterwards resolve
                // from the given starting directory.
                System.IO.Directory.SetCurrentDirectory(options.StartingDirectory);

                var host = ConfigureAndGetWebHost<TStartup>(options);
                
                // The title is set only for interactive sessions; a Windows service has no
                // console.
                if (Environment.UserInteractive)
                {
                    SetConsoleTitle(host);
                }

                if (options.BlockUntilApplicationShutDown)
                {
                    await host.RunAsync();
                }
                else
                {
                    await host.StartAsync();
                }

                return host;
            }
            catch (Exception ex)
            {
                // Any failure while configuring, starting or running is logged as fatal through
                // Serilog's static logger and then rethrown unchanged.
                Log.Fatal(ex, "Host terminated unexpectedly");
                throw;
            }
        }
        private static IHost ConfigureAndGetWebHost<TStartup>(
            ApplicationStartOptions options)
            where TStartup : class
        {
            var builder = CreateHostBuilder<TStartup>(options);
            // This has effect only when the process really runs as a Windows service; otherwise
            // the host behaves as a console application.
            builder.UseWindowsService();
            
            // The caller hook runs after the defaults, so it can override any of them before
            // Build.
            options.ExtraHostConfiguration?.Invoke(builder);
            
            return builder.Build();
        }


        private static IHostBuilder CreateHostBuilder<TStartup>(
            ApplicationStartOptions options)
            where TStartup : class
        {
            // CreateDefaultBuilder already loads appsettings files, environment variables and
            // arguments. The EM2S_ variables and mapped command line are added later, so they
            // override those sources.
            return Host.CreateDefaultBuilder(options.Args)
                .ConfigureAppConfiguration(builder =>
                {
                    builder.AddEnvironmentVariables("EM2S_");
                    // Maps short switches to configuration paths; for example, --mode Offline sets
                    // the key Em2s:Mode to Offline.
                    builder.AddCommandLine(options.Args, ApplicationSwitchMappings);
                })
                .UseSerilog()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(webBuilder =>
                    webBuilder.ConfigureServices(services =>
                {
                    services.AddModularityInfrastructure();

                    // Registers a delegate rather than options. The configuration below runs only
                    // when something resolves this delegate and calls it with the runtime options.
                    services.AddSingleton<Action<Em2sRuntimeOptions>>(runtime =>
                    {
                        // Read once and shared by all four repository registrations below.
                        var connectionString = runtime.Configuration.GetConnectionString(runtime.ConnectionStringName);
                        runtime.EnableLicenseCheck();
                        
                        runtime.UseFormattedDataSampleConverter<UDFormattedDataSampleConverter>();
                        
                        runtime.ConfigureRuntime(c =>
                        {
                            c.Mode = RuntimeMode.Offline;
                            c.ExecutionOptions.DisableScheduledTasks = true;
                            
                            // The repository setup is nested in the ConfigureRuntime callback, so
                            // it happens only when that callback runs.
                            runtime.ConfigureTimeSeriesRepository(o =>
                            {
                                o.UseInfluxSqlTimeSeriesRepositoryManager(opt =>
                                {
                                    opt.ConnectionString = connectionString;
                                }).UseSqlTimeSeriesDataContainerRepository(opt =>
                                {
                                    opt.ConnectionString = connectionString;
                                });
                            }).ConfigureForecastTimeSeriesRepository(o =>
                            {
                                o.UseInfluxTimeSeriesForecastDataRepositoryManager(opt =>
                                {
                                    opt.ConnectionString = connectionString;
                                }).UseSqlTimeSeriesDataContainerRepository(opt =>
                                {
                                    opt.ConnectionString = connectionString;
                                });
                            });
                        });
                    });
                }).UseStartup<TStartup>());
        }

        private static void PrintEm2sInfo()
        {
            Console.WriteLine
                (@$"
  ______  __  __  ___  _____
 |  ____||  \/  ||_  )/ ____|
 | |__   | \  / | / /| (___
 |  __|  | |\/| |/___|\___ \
 | |____ | |  | |     ____) |
 |______||_|  |_|    |_____/   v{ApplicationVersionInfo.ProductVersionWithoutCommitId}
 .net {Environment.Version}
            ");
        }

        /// <summary>
        /// Throws if Em2sRuntimeConfiguration is not registered. A missing urls key yields null,
        /// which leaves an empty address in the title.
        /// </summary>
        private static void SetConsoleTitle(IHost host)
        {
            var options = host.Services.GetRequiredService<Em2sRuntimeConfiguration>();
            var urls = host.Services.GetService<IConfiguration>().GetValue<string>("urls");
            Console.Title = $"{options.ApplicationName} @ {urls} | v{ApplicationVersionInfo.ProductVersionWithoutCommitId}";
        }

      
        private static readonly Guid ApplicationSessionId = Guid.NewGuid();

        /// <summary>
        /// Keys are command-line switches and values are configuration paths. AddCommandLine
        /// requires each switch to start with - or -- and to be unique ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> ApplicationSwitchMappings = new()
        {
            { "--modules-locations", "Modularity:ModulesLocations"},
            { "--modules", "Modularity:EnabledModules"},
            { "--maintenance", "Em2s:EnableMaintenanceState"},
            { "--mode", "Em2s:Mode"}
        };
    }
}
