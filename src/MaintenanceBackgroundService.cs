/*
 * Removes offline simulations flagged as deleted, working on a background task. Start launches the
 * worker loop. Every ten seconds the loop loads all simulations and passes each deleted one to the
 * cleaner in turn. Stop cancels the shared token and blocks until the loop exits.
 */
using Microsoft.Extensions.Logging;
using FendaVia.Influx.OfflineSimulation.Tasks;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation;

public sealed class MaintenanceBackgroundService : IDisposable
{
   private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
   private readonly ILogger<MaintenanceBackgroundService> logger;
   private readonly IOfflineSimulationRepository offlineSimulationRepository;
   private readonly IOfflineSimulationCleaner offlineSimulationCleaner;
   private readonly int loopDelay = 10_000;
   private Task workerTask;

   public MaintenanceBackgroundService(IOfflineSimulationRepository offlineSimulationRepository, IOfflineSimulationCleaner offlineSimulationCleaner, ILogger<MaintenanceBackgroundService> logger)
   {
      this.logger = logger;
      this.offlineSimulationRepository = offlineSimulationRepository;        
      this.offlineSimulationCleaner = offlineSimulationCleaner;        
   }

   public void Dispose()
   {
      cancellationTokenSource?.Dispose();
   }

   public void Start()
   {
      workerTask = Task.Factory.StartNew(WorkerBackgroundTask);
   }

   public void Stop()
   {
      cancellationTokenSource.Cancel();
      workerTask.Wait();
   }

   internal async Task CleanupAsync()
   {
      var simulationsToClean = offlineSimulationRepository.GetAllSimulations().Where(s => s.Deleted).ToList();
      foreach (var sim in simulationsToClean)
      {
         await offlineSimulationCleaner.CleanupAsync(sim, cancellationTokenSource.Token).ConfigureAwait(false);
      }
   }

   private void WorkerBackgroundTask()
   {
      // WaitOne returns true as soon as the token is cancelled, which ends the loop. Otherwise it
      // times out after loopDelay milliseconds and another cleanup pass runs.
      while (!cancellationTokenSource.Token.WaitHandle.WaitOne(loopDelay))
      {
         try
         {
            CleanupAsync().GetAwaiter().GetResult();
         }
         catch (Exception ex)
         {
            // The failure is logged and the loop continues. Simulations skipped by an aborted pass
            // are loaded again on a later pass if they are still flagged.
            this.logger.LogCritical(ex, "Error when deleting a simulation");
         }
      }
   }
}
