/*
 * Execution context handed to offline simulation tasks, exposing the entity store, cancellation,
 * progress and the time settings of the run. The model execution repository, the compute
 * dispatcher factory and the current simulation are resolved from the entity store on each access
 * rather than stored.
 */
using System;
using System.Threading;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation
{
   public class OfflineSimulationTaskExecutionContext : IOfflineSimulationExecutionContext, IInfluxTaskExecutionContext
   {
      /// <summary>
      /// Step mode: keeps the given current time and time step and leaves SingleStepMode false.
      /// StartTime and EndTime stay at default(DateTime).
      /// </summary>
      public OfflineSimulationTaskExecutionContext(IExecutionEntityStore entityStore, CancellationToken cancellationToken, bool isStartupTask, TaskProgress progress, DateTime currentTime , DateTime initializationStartTime , TimeSpan timeStep)
      {
         this.EntityStore = entityStore;
         this.CancellationToken = cancellationToken;
         this.InitializationStartTime = initializationStartTime;
         this.Progress = progress;
         this.IsStartupTask = isStartupTask;
         this.CurrentTime = currentTime;
         this.SingleStepMode = false;
         this.TimeStep = timeStep;
      }

      /// <summary>
      /// Range mode: chains to the other constructor with endTime as the current time and a zero
      /// time step. It then sets StartTime and EndTime and switches SingleStepMode to true.
      /// </summary>
      public OfflineSimulationTaskExecutionContext(IExecutionEntityStore entityStore, CancellationToken cancellationToken, bool isStartupTask, TaskProgress progress, DateTime initializationStartTime, DateTime startTime , DateTime endTime)
         : this(entityStore, cancellationToken, isStartupTask, progress, endTime, initializationStartTime, TimeSpan.Zero)
      {
         this.StartTime = startTime;
         this.EndTime = endTime;
         this.SingleStepMode = true;
      }

      /// <inheritdoc />
      public IExecutionEntityStore EntityStore { get; }
      public System.TimeSpan TimeStep { get; }

      /// <inheritdoc />
      public CancellationToken CancellationToken { get; }

      public TaskProgress Progress { get; }

      #region ITaskExecutionContext
      /// <inheritdoc />
      public FendaVia.Em2s.IServiceProvider ServiceProvider
      {
         // The entity store also serves as the service provider, so every service lookup below
         // goes through it.
         get { return this.EntityStore; }
      }

      /// <inheritdoc />
      public IModelExecutionRepository ModelExecutionRepository
      {
         get { return this.ServiceProvider.GetService<IModelExecutionRepository>(); }
      }

      /// <inheritdoc />
      public IComputeDispatcherFactory ComputeDispatcherFactory
      {
         get { return this.ServiceProvider.GetService<IComputeDispatcherFactory>(); }
      }

      /// <inheritdoc />
      public object Parameters { get; }

      /// <inheritdoc />
      public bool IsStartupTask { get; }

      /// <inheritdoc />
      public bool IsUserCancelled { get; internal set; }
      #endregion

      #region IInfluxTaskExecutionContext
      public InfluxExecutionSimulation Simulation
      {
         // The explicit cast throws InvalidCastException if the registered context's simulation is
         // not an InfluxExecutionSimulation.
         get { return (InfluxExecutionSimulation)this.ServiceProvider.GetService<IInfluxContext>().Simulation; }
      }

      /// <inheritdoc />
      public ITaskTrigger[] Triggers { get; }

      /// <inheritdoc />
      public DateTime CurrentTime { get; }

      /// <inheritdoc />
      public bool SingleStepMode { get; }

      public DateTime InitializationStartTime { get; }
      /// <inheritdoc />
      public DateTime StartTime { get; }

      /// <inheritdoc />
      public DateTime EndTime { get; }
      #endregion
   }
}
