/*
 * Gives an offline simulation run access to its services through one dependency injection scope,
 * created in the constructor and released by Dispose. Each service property resolves from that
 * scope on every read and caches nothing, so scoped services are shared within one context but not
 * across contexts. ServiceProvider and TryGetService use the outer provider given to the
 * constructor instead. CreateConfigurationRepository chains two of the scoped services to turn a
 * version id into a repository.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.OfflineSimulation.Hosting;
using IServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace FendaVia.Influx.OfflineSimulation
{
  [ExcludeFromCodeCoverage]
  public class OfflineSimulationContext : IDisposable, IServiceProvider
  {
    private readonly IServiceScope scope;

    public OfflineSimulationContext(IServiceProvider serviceProvider)
    {
      // The outer provider must be able to supply the framework System.IServiceProvider, because
      // the scope is created from it.
      this.scope = serviceProvider.GetService<System.IServiceProvider>().CreateScope();
      this.ServiceProvider = serviceProvider;
    }

    public IReverseProxyService ReverseProxyService => this.scope.ServiceProvider.GetService<IReverseProxyService>();

    public OfflineApplicationSettings OfflineApplicationSettings => this.scope.ServiceProvider.GetService<IOptions<OfflineApplicationSettings>>().Value;

    public ILogger Logger => this.scope.ServiceProvider.GetService<ILogger<OfflineSimulationContext>>();

    public IServiceProvider ServiceProvider { get; }

    public ITimeSeriesDataContainerManager TimeSeriesDataContainerManager => this.scope.ServiceProvider.GetService<ITimeSeriesDataContainerManager>();

    public ISimulationManager SimulationManager => this.scope.ServiceProvider.GetService<ISimulationManager>();

    public IModelMetadata ModelMetadata => this.scope.ServiceProvider.GetService<IModelMetadata>();

    public IConfigurationRepositoriesFactory ConfigurationRepositoriesFactory => this.scope.ServiceProvider.GetService<IConfigurationRepositoriesFactory>();

    public IConfigurationVersionManager ConfigurationVersionManager => this.scope.ServiceProvider.GetService<IConfigurationVersionManager>();

    public IOfflineSimulationRepository Repository => this.scope.ServiceProvider.GetService<IOfflineSimulationRepository>();

    public IOfflineTimeseriesRepositoryFactories OfflineTimeseriesRepositoryFactories => this.scope.ServiceProvider.GetService<IOfflineTimeseriesRepositoryFactories>();

    /// <summary>
    /// Resolves through the outer provider passed to the constructor, not through the scope.
    /// </summary>
    public object TryGetService(Type serviceType) => this.ServiceProvider.TryGetService(serviceType);

    /// <summary>
    /// Filters versions by id alone and takes the first match from the version manager. It then
    /// asks the repositories factory for a repository over that version.
    /// </summary>
    public IConfigurationRepository CreateConfigurationRepository(int versionId)
    {
      ConfigurationVersionCriteria filter = new ConfigurationVersionCriteria()
      {
        VersionId = versionId
      };
      ConfigurationVersion version = this.ConfigurationVersionManager.Get(filter).First();
      return this.ConfigurationRepositoriesFactory.CreateConfigurationRepository(version);
    }

    public void Dispose() => this.scope?.Dispose();
  }
}
