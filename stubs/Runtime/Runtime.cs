// Stand-in for the Em2s platform runtime: runtime options and configuration, the runtime itself (applies the
// registered Action<Em2sRuntimeOptions>, checks the licence, applies the latest closed configuration version)
// and the default runtime version manager.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Core;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Modularity;
using FendaVia.Em2s.Runtime.Configuration;
using FendaVia.Em2s.Runtime.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FendaVia.Em2s
{
    public interface IProgress
    {
        void Report(string message);
    }

    public class LoggerProgress : IProgress
    {
        private readonly ILogger logger;

        public LoggerProgress(ILogger logger)
        {
            this.logger = logger;
        }

        public void Report(string message) => logger.LogInformation("{Progress}", message);
    }

    public interface ISiteApplicationInstance
    {
        string ApplicationName { get; }
    }

    public class ConfigurationUser
    {
        public ConfigurationUser(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace FendaVia.Em2s.Runtime
{
    public enum RuntimeMode
    {
        Online,
        Offline
    }

    public enum RuntimeStatus
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        Failed,
        Error,
        ShutdownError
    }

    public class ExecutionOptions
    {
        public bool DisableScheduledTasks { get; set; }
    }

    public class Em2sRuntimeConfiguration : ISiteApplicationInstance
    {
        public string ApplicationName { get; set; }

        public RuntimeMode Mode { get; set; }

        public ExecutionOptions ExecutionOptions { get; } = new ExecutionOptions();
    }

    public interface IEm2sRuntime
    {
        RuntimeStatus Status { get; }
    }

    // Implemented by the execution manager: the simulation an offline host has loaded.
    public interface ILoadedSimulation
    {
        int? LoadedSimulationId { get; }
    }

    internal sealed class Em2sRuntime : IEm2sRuntime, IHostedService
    {
        private readonly System.IServiceProvider services;
        private readonly ModuleCatalog catalog;
        private readonly ILogger<Em2sRuntime> logger;

        public Em2sRuntime(System.IServiceProvider services, ModuleCatalog catalog, ILogger<Em2sRuntime> logger)
        {
            this.services = services;
            this.catalog = catalog;
            this.logger = logger;
        }

        public RuntimeStatus Status { get; private set; } = RuntimeStatus.Stopped;

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            Status = RuntimeStatus.Starting;
            try
            {
                var options = services.GetRequiredService<Em2sRuntimeOptions>();
                if (options.LicenseCheckEnabled)
                {
                    CheckLicense();
                }
                var results = await services.GetRequiredService<IRuntimeVersionManager>()
                    .ApplyLatestClosedVersionAsync(new LoggerProgress(logger));
                logger.LogInformation("Em2s runtime started ({Mode}), {Errors} validation error(s)",
                    options.Runtime.Mode, results.Errors.Length);
                Status = RuntimeStatus.Running;
            }
            catch (Exception ex)
            {
                Status = RuntimeStatus.Error;
                logger.LogCritical(ex, "Em2s runtime failed to start");
                throw;
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Status = RuntimeStatus.Stopping;
            try
            {
                var executionManager = services.GetService<IExecutionManager>();
                if (executionManager.IsStarted)
                {
                    executionManager.Stop();
                }
                Status = RuntimeStatus.Stopped;
            }
            catch (Exception ex)
            {
                Status = RuntimeStatus.ShutdownError;
                logger.LogError(ex, "Em2s runtime failed to stop");
            }
            return Task.CompletedTask;
        }

        private void CheckLicense()
        {
            var exempt = catalog.Modules
                .Where(m => m.GetType().IsDefined(typeof(IgnoreLicenseCheckAttribute), false))
                .SelectMany(catalog.WithDependencies)
                .ToHashSet();
            // The licence stand-in licenses no module: every module that is not exempt is refused.
            var refused = catalog.Modules.Where(m => !exempt.Contains(m)).ToList();
            if (refused.Count > 0)
            {
                throw new LicenseException("No valid licence for module(s): " + string.Join(", ", refused.Select(m => m.Name)));
            }
            logger.LogInformation("Licence check passed for {Count} module(s)", catalog.Modules.Count);
        }
    }
}

namespace FendaVia.Em2s.Core.Common
{
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }
}

namespace FendaVia.Em2s.Runtime.Services
{
    public class ObjectValidationResults
    {
    }

    public class ObjectValidationError
    {
    }

    public class ConfigurationVersionValidationResults
    {
        public ConfigurationVersionValidationResults(ObjectValidationResults[] objects, ObjectValidationError[] errors)
        {
            Objects = objects;
            Errors = errors;
        }

        public ObjectValidationResults[] Objects { get; }

        public ObjectValidationError[] Errors { get; }
    }

    public interface IRuntimeVersionManager
    {
        Task<ConfigurationVersionValidationResults> ApplyLatestClosedVersionAsync(IProgress progress = null, ConfigurationUser user = null);
    }

    // Main host: loads the online (default) simulation with the latest closed configuration version and starts it.
    internal sealed class RuntimeVersionManager : IRuntimeVersionManager
    {
        private readonly IConfigurationVersionManager versionManager;
        private readonly ISimulationManager simulationManager;
        private readonly IExecutionManager executionManager;
        private readonly ILogger<RuntimeVersionManager> logger;

        public RuntimeVersionManager(IConfigurationVersionManager versionManager, ISimulationManager simulationManager,
            IExecutionManager executionManager, ILogger<RuntimeVersionManager> logger)
        {
            this.versionManager = versionManager;
            this.simulationManager = simulationManager;
            this.executionManager = executionManager;
            this.logger = logger;
        }

        public Task<ConfigurationVersionValidationResults> ApplyLatestClosedVersionAsync(IProgress progress = null, ConfigurationUser user = null)
        {
            var results = new ConfigurationVersionValidationResults(Array.Empty<ObjectValidationResults>(), Array.Empty<ObjectValidationError>());
            var version = versionManager.Get(new ConfigurationVersionCriteria()).Where(v => v.EndDate != null).OrderBy(v => v.EndDate).LastOrDefault();
            var online = simulationManager.GetDefault();
            if (version == null || online == null)
            {
                logger.LogWarning("No closed configuration version or no online simulation: nothing to apply");
                return Task.FromResult(results);
            }

            var stopwatch = Stopwatch.StartNew();
            if (executionManager.IsStarted)
            {
                executionManager.Stop();
            }
            executionManager.LoadSimulation(new FendaVia.Em2s.Execution.Simulation(online.Id, version.Id, online.Name));
            executionManager.Start();
            progress?.Report($"Version {version.Id} ({version.Name}) applied by {user?.Name ?? "system"} in {stopwatch.ElapsedMilliseconds} ms");
            return Task.FromResult(results);
        }
    }
}
