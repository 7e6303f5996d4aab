/*
 * Base for offline simulation work items. Each instance gets a fresh TaskId when it is constructed
 * and holds the simulation it acts on, while subclasses supply the name, the cancellability and
 * the work itself.
 */
using FendaVia.Influx.Execution;
using System;
using System.Diagnostics;

namespace FendaVia.Influx.OfflineSimulation
{
   public abstract class OfflineSimulationTask
   {
      private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

      public OfflineSimulationTask(OfflineSimulation simulation)
      {
         this.TaskId = Guid.NewGuid();
         this.Simulation = simulation;
      }

      public abstract string Name { get; }

      public abstract bool IsCancellable { get; }

      public Guid TaskId { get; }

      public OfflineSimulation Simulation { get; }

      public bool IsRunning { get; set; } = false;

      public abstract void Execute(OfflineSimulationTaskContext context);
   }
}
