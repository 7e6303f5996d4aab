/*
 * Runs the output computation of an offline simulation inside a locally hosted EM2S application
 * and blocks the caller until it finishes. Start builds the application in initialization mode and
 * loads it. It waits for the execution manager to report started, then has the compute manager
 * compute the template's computed scalar series one day at a time, from the
 * initialization-corrected start to the end. Progress goes from 50 through the daily slices to 90,
 * and ReportEnd runs whether the run succeeds or fails. A failure is logged, the application is
 * unloaded, and the exception raised inside the task reaches the caller of Start.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation
{
   public sealed class InfluxSimulationComputationWrapper : MarshalByRefObject, IDisposable
   {
      private readonly IOfflineSimulationRepository offlineSimulationRepository;
      private readonly ISimulationManager simulationManager;
      private readonly ILogger logger;

      /// <summary>
      /// Its token is checked while waiting for the application to start and once after the daily
      /// loop. It is not passed to the compute calls.
      /// </summary>
      private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
      private readonly TaskProgress progress = new TaskProgress();

      public InfluxSimulationComputationWrapper(IOfflineSimulationRepository offlineSimulationRepository, ISimulationManager simulationManager, ILogger logger)
      {
         this.offlineSimulationRepository = offlineSimulationRepository;
         this.simulationManager = simulationManager;
         this.logger = logger;
      }

      public void Dispose()
      {
         cancellationTokenSource?.Dispose();
      }

      internal void Start(OfflineSimulationComputationOption opt)
      {
         var task = Task.Factory.StartNew(() =>
         {
            var application = new OfflineEm2sApplication(new OfflineEm2sApplicationOptions(opt.SimulationId, opt.VersionId, opt.TcpPort, OfflineEm2sApplicationMode.Initialization));
            try
            {
               var offlineSimulation = offlineSimulationRepository.GetSimulation(opt.SimulationId);
               var criteria = new SimulationCriteria
               {
                  SimulationId = opt.SimulationId,
                  VersionId = opt.VersionId
               };
               var current = simulationManager.Get(criteria).SingleOrDefault(simu => simu.Id == opt.SimulationId && simu.VersionId == opt.VersionId);

               var template = offlineSimulationRepository.GetSimulationTemplate(opt.VersionId, opt.TemplateId);

               // Subtracting Initialization makes the computation also cover the template's
               // initialization period. For a start at day 10 with a two-day initialization, the
               // slices begin at day 8.
               var correctedStart = opt.Start - template.Initialization;

               var offlineTimeSeries = template.OfflineEditForms.SelectMany(e => e.Groups).SelectMany(e => e.Items).Where(e => e is DataEditFormTimeSeriesItem item && item.TimeSeries != null)
                 .Select(e => (e as DataEditFormTimeSeriesItem).TimeSeries as ScalarTimeSeries).Where(e => e != null && (e.ComputeMethod != null || e.IsCodedComputeMethod))
                 .ToArray();

               var start = correctedStart;

               int i = 0;
               // Used only for progress. It is held at one or more, which keeps the divisor in the
               // progress formula away from zero.
               var days = (opt.End - correctedStart).TotalDays;
               if(days < 1)
               {
                  days = 1;
               }

               logger.LogInformation($"Starting EM2S application for the simulation {opt.SimulationId}");

               application.Load();
               
               var executionManager = application.ServiceProvider.GetRequiredService<IExecutionManager>();
               while (!executionManager.IsStarted)
               {
                  cancellationTokenSource.Token.ThrowIfCancellationRequested();
                  System.Threading.Thread.Sleep(1000);
               }

               var computeManager = application.ServiceProvider.GetRequiredService<IComputeManager>();

               logger.LogInformation($"Split computation in {days} days");
               while (start < opt.End)
               {
                  // days is a double, so the steps can be fractional. For a 4-day range the slices
                  // report 50, 60, 70 and 80, and 90 is reported after the loop.
                  progress.ReportProgress(50 + i * 40 / days);
                  // Each slice covers at most one day, and the last one is clipped to opt.End, so
                  // a 2.5-day range gives slices of 1, 1 and 0.5 days.
                  var end = start.Add(TimeSpan.FromDays(1));
                  if (end > opt.End)
                  {
                     end = opt.End;
                  }

                  var compute = new OutputTimeSeriesComputeOptions(end)
                  {
                     StartTime = start,
                  };
                  compute.TimeSeries.AddRange(offlineTimeSeries);
                  computeManager.Compute(compute);
                  start = end;
                  ++i;
               }

               progress.ReportProgress(90);
               cancellationTokenSource.Token.ThrowIfCancellationRequested();

               application.Unload();
            }
            catch (Exception ex)
            {
               logger.LogError(ex, $"Simulation {opt.SimulationId} - Computation");
               application?.Unload();
               throw;
            }
            finally
            {
               progress.ReportEnd();
            }
         }
         );

         try
         {
            // Task.Wait wraps a failure in an AggregateException. Its inner exception is rethrown,
            // so callers see the exception type raised inside the task.
            task.Wait();
         }
         catch(Exception ex)
         {
            throw ex.InnerException;
         }
      }
   }

   public class OfflineSimulationComputationOption
   {
      /// <summary>
      /// SimulationTemplateId and End are read through Value, so the simulation must have both set.
      /// If either is null, InvalidOperationException is thrown here.
      /// </summary>
      public OfflineSimulationComputationOption(OfflineSimulation simulation, int tcpPort)
      {
         this.SimulationId = simulation.Id;
         this.VersionId = simulation.ConfigurationVersionId;
         this.TemplateId = simulation.SimulationTemplateId.Value;
         this.Start = simulation.Start;
         this.End = simulation.End.Value;

         this.TcpPort = tcpPort;
      }

      public int SimulationId { get; }
      public int VersionId { get; }
      public Guid TemplateId { get; }
      public DateTime Start { get; }
      public DateTime End { get; }

      public int TcpPort { get; }
   }
}
