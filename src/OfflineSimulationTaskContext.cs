/*
 * Extends the offline simulation context with the cancellation token and progress reporter a
 * running task uses. Both are fixed at construction.
 */
using System.Threading;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation
{
   public class OfflineSimulationTaskContext : OfflineSimulationContext
   {
      public OfflineSimulationTaskContext(CancellationToken token, TaskProgress progress, FendaVia.Em2s.IServiceProvider serviceProvider)
         : base(serviceProvider)
      {
         CancellationToken = token;
         Progress = progress;
      }

      public CancellationToken CancellationToken { get; }

      public TaskProgress Progress { get; }
   }
}
