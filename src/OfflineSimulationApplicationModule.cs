/*
 * Registers the offline simulation application as an Influx module that depends on
 * OfflineSimulationModule. It adds the assembly holding WebApi.SettingsController to MVC so that
 * controllers in that assembly are discovered.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s.Core;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.Core.Sql;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Em2s.Modularity;
using FendaVia.Em2s.Simulation;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.Sql;
using FendaVia.Influx.OfflineSimulation.Hosting;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Modularity;
using IServiceProvider = FendaVia.Em2s.IServiceProvider;

namespace FendaVia.Influx.OfflineSimulation
{
  [IgnoreLicenseCheck]
  [ExcludeFromCodeCoverage]
  [ModuleDependency(typeof(OfflineSimulationModule))]
  public class OfflineSimulationApplicationModule : InfluxModule
  {
    /// <summary>
    /// The base MVC configuration runs first, and the extra application part is then added on top
    /// of it.
    /// </summary>
    protected override void OnConfigureMvc(IMvcBuilder builder)
    {
      base.OnConfigureMvc(builder);
      builder.AddApplicationPart(typeof(WebApi.SettingsController).Assembly);
    }
  }
}
