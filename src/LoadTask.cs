/*
 * Loads a simulation instance's Em2s application and waits until it runs. After Load, it polls
 * once a second until the execution manager reports started, and fails if the runtime is in an
 * error status. It then waits while the runtime is still Starting, and sets the visualization
 * state to Loaded. On any exception it unloads the application and rethrows; progress end is
 * always reported.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;

namespace FendaVia.Influx.OfflineSimulation
{
    [ExcludeFromCodeCoverage]
    public class LoadTask : OfflineSimulationTask
    {
        private readonly SimulationInstance instance;

        public LoadTask(SimulationInstance instance) : base(instance.Simulation)
        {
            ValidationHelper.IsNotNull(instance);
            this.instance = instance;
        }

        public override string Name => OfflineSimulationResource.LoadingSimulation;

        public override bool IsCancellable => false;

        public override void Execute(OfflineSimulationTaskContext context)
        {
            ValidationHelper.IsNotNull(context);

            context.Logger.LogTrace("Load the simulation {simulation} from {start} to {end}", this.Simulation, this.Simulation.Start, this.Simulation.End);
            context.Progress.ReportOperation(OfflineSimulationResource.LoadingSimulation);

            try
            {
                instance.Em2sApplication.Load();

                // Retrieve the execution manager and the runtime
                IExecutionManager executionManager = instance.Em2sApplication.ServiceProvider.GetRequiredService<IExecutionManager>();

                var runtime = instance.Em2sApplication.ServiceProvider.GetService<IEm2sRuntime>();

                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // This loop has no time limit. It ends when the manager starts, when the runtime
                // reports Error or ShutdownError, or when the token is cancelled.
                while (!executionManager.IsStarted)
                {
                    if (runtime.Status == RuntimeStatus.Error || runtime.Status == RuntimeStatus.ShutdownError)
                    {
                        context.Logger.LogError("Em2s did not start properly, state : {state}", runtime.Status);
                        throw new InvalidOperationException($"Em2s did not start properly, state : {runtime.Status}");
                    }
                    context.Progress.ReportOperation(OfflineSimulationResource.InProgress);
                    context.CancellationToken.ThrowIfCancellationRequested();

                    Thread.Sleep(1000);
                }

                stopwatch.Stop();
                context.Logger.LogInformation("Execution manager started in {stopwatch} with status {IsStarted}, em2SRuntime status is {em2sRuntime}", stopwatch.Elapsed, executionManager.IsStarted, runtime.Status);

                stopwatch.Restart();
                // This loop checks no cancellation token; it ends only when the runtime status
                // leaves Starting.
                while (runtime.Status == RuntimeStatus.Starting)
                {
                    Thread.Sleep(1000);
                }
                stopwatch.Stop();

                context.Logger.LogInformation("Em2s runtime is now running in {stopwatch} with status {em2SRuntime}", stopwatch.Elapsed, runtime.Status);

                context.Logger.LogInformation($"Simulation {instance.Name} - {this.Simulation.Id} loaded");
                // Set only after both wait loops have finished.
                instance.VisualizationSimulation.State = VisualizationSimulationState.Loaded;
            }
            catch (Exception ex)
            {
                context.Logger.LogError(ex, $"Simulation {this.Simulation.Name} - {this.Simulation.Id} - not loaded");
                // Unloads before rethrowing. The bare throw keeps the original exception and its
                // stack trace.
                instance.Em2sApplication?.Unload();
                throw;
            }
            finally
            {
                context.Progress.ReportEnd();
            }
        }
    }
}
