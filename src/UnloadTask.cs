/*
 * Unloads one simulation instance in a fixed order: it marks the visualization state Unloading,
 * unloads the Em2s application, removes its reverse proxy endpoint, and removes the instance from
 * the caller's list. If a step throws, the later steps are skipped, and the error is logged and
 * rethrown. Progress end is always reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
    [ExcludeFromCodeCoverage]
    public class UnloadTask : OfflineSimulationTask
    {
        private readonly SimulationInstance instanceToUnload;
        /// <summary>
        /// The caller's own list, changed in place, so the removal is visible wherever that list is
        /// shared.
        /// </summary>
        private readonly List<SimulationInstance> instances;
        private readonly IReverseProxyService reverseProxyService;

        public UnloadTask(SimulationInstance instance, List<SimulationInstance> instances, IReverseProxyService reverseProxyService) : base(instance.Simulation)
        {
            ValidationHelper.IsNotNull(instance);
            ValidationHelper.IsNotNull(instances);
            ValidationHelper.IsNotNull(reverseProxyService);

            this.instanceToUnload = instance;
            this.instances = instances;
            this.reverseProxyService = reverseProxyService;
        }

        public override string Name => OfflineSimulationResource.UnloadingSimulation;
        public override bool IsCancellable => false;

        public override void Execute(OfflineSimulationTaskContext context)
        {
            ValidationHelper.IsNotNull(context);

            context.Logger.LogTrace($"Unloading simulation {instanceToUnload.Name} - {instanceToUnload.Id}...");
            context.Progress.ReportOperation($"Unloading simulation {instanceToUnload.Name} - {instanceToUnload.Id}...");

            try
            {
                instanceToUnload.VisualizationSimulation.State = VisualizationSimulationState.Unloading;
                instanceToUnload.Em2sApplication.Unload();
                reverseProxyService.RemoveReverseProxyEndPoint(instanceToUnload.ReverseProxy);
                // List.Remove does nothing and returns false if the instance is not in the list.
                instances.Remove(instanceToUnload);
            }
            catch (Exception ex)
            {
                context.Logger.LogError(ex, $"Unloading simulation {instanceToUnload.Name} - {instanceToUnload.Id}...");
                throw;
            }
            finally
            {
                context.Progress.ReportEnd();
            }
        }
    }
}
