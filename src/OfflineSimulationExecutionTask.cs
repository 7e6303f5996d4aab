/*
 * Offline simulation task that runs the simulation through a Runner with the context's
 * cancellation token and progress reporter, then marks the simulation as simulated and saves it
 * through the context's repository.
 */
using Microsoft.Extensions.Logging;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.BuildingBlocks;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace FendaVia.Influx.OfflineSimulation
{
   [ExcludeFromCodeCoverage]
   public class OfflineSimulationExecutionTask : OfflineSimulationTask
   {
      public OfflineSimulationExecutionTask(OfflineSimulation simulation) : base(simulation)
      {
      }

      public override bool IsCancellable => true;

      public override string Name
      {
         get
         {
            return OfflineSimulationResource.Simulation;
         }
      }

      public override void Execute(OfflineSimulationTaskContext context)
      {
         context.Logger.LogInformation("Executing the simulation {simulation}", this.Simulation);

         Runner runner = new Runner(context.Logger, this.Simulation, context.ReverseProxyService);
         runner.Execute(new RunnerContext(context.CancellationToken, context.Progress), context);

         // Reached only when the runner returns normally. If it throws, the flag stays unset and
         // nothing is saved.
         this.Simulation.IsSimulated = true;

         context.Repository.SaveSimulation(this.Simulation);

         context.Logger.LogInformation("Simulation {simulation} executed successfully", this.Simulation);
      }
   }
}
