/*
 * Runs one offline simulation from start to finish. Execute first opens a reverse proxy endpoint
 * and hands its TCP port to an EM2S application. It waits for that application to start, computes
 * dependency samples for four data types and, when the simulation has its own rainfalls, replaces
 * the rainfall data. ExecuteSimulation then prepares the influx context and runs each template
 * loop in one of three modes: per time step, per bounded interval, or as a single pass. The
 * timeSeriesOfflineSimulationProvider field links ExecuteSimulation and the time-step mode. The
 * finally block in Execute removes the endpoint and clears the static time series options on both
 * success and failure.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Entities.Models;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Model.Hydraulic;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.OfflineSimulation;
[ExcludeFromCodeCoverage]
public class Runner
{
    private readonly ILogger logger;
    private readonly OfflineSimulation simulation;
    /// <summary>
    /// Assigned in ExecuteSimulation only when the template has series options, so it stays null
    /// otherwise and the time-step mode then skips moving its time; it is not readonly for that
    /// reason and is never reset.
    /// </summary>
    private TimeSeriesOfflineSimulationProvider timeSeriesOfflineSimulationProvider;
    private readonly IReverseProxyService reverseProxyService;

    /// <summary>
    /// Only stores the dependencies; no endpoint, application or simulation work happens until
    /// Execute is called.
    /// </summary>
    public Runner(ILogger logger, OfflineSimulation simulation, IReverseProxyService reverseProxyService)
    {
        this.logger = logger;
       
        this.simulation = simulation;
        this.reverseProxyService = reverseProxyService;
    }

    /// <summary>
    /// Executes the simulation
    /// </summary>
    /// <param name="context">Context of the task containing the Cancellation token and the progression of the main task</param>
    /// <param name="offlineSimulationTaskContext">Context of the offline simulation</param>
    public void Execute(RunnerContext context, OfflineSimulationTaskContext offlineSimulationTaskContext)
    {
        // The endpoint name comes from the simulation id, and the TcpPort returned for it is the
        // port passed to the EM2S application options below.
        var simulationEndpointName = OfflineSimulationHelper.GetSimulationEndpointName(simulation.Id);
        var reverseProxyOption = reverseProxyService.AddReverseProxyEndPoint(simulationEndpointName);
        logger.LogTrace("Added reverse proxy URL:/{Url}/ -> local:{port} for simulation execution {simulation}", reverseProxyOption.PublicEndpoint, reverseProxyOption.TcpPort, simulation);
        var em2sApplication = new OfflineEm2sApplication(new OfflineEm2sApplicationOptions(simulation.Id, simulation.ConfigurationVersionId, reverseProxyOption.TcpPort, OfflineEm2sApplicationMode.SimulationRun));
        // The root progress is split into two sub tasks created with 1 and 5 as their second
        // argument; computeProgress is moved to 20, 40, 60 and 80 during the dependency phase,
        // then ended.
        var computeProgress = context.Progress.CreateSubTask("Initialization", 1);
        var progress = context.Progress.CreateSubTask("Execution", 5);
        try
        {
            logger.LogInformation("Starting EM2S application for the simulation {simulation}", simulation);
            em2sApplication.Load();
            // A cancellation here or at any later check throws, so the catch block still unloads
            // the application.
            context.CancellationToken.ThrowIfCancellationRequested();

            var executionManager = em2sApplication.ServiceProvider.GetService<IExecutionManager>();
            var em2sRuntime = em2sApplication.ServiceProvider.GetService<IEm2sRuntime>();
            // Polls once per second until the execution manager reports started; the
            // Failed/Stopped check turns a runtime that will never start into an exception instead
            // of an endless loop.
            while (!executionManager.IsStarted)
            {
                if (em2sRuntime.Status == RuntimeStatus.Failed || em2sRuntime.Status == RuntimeStatus.Stopped)
                {
                    logger.LogError("Em2s did not start properly, state : {state}", em2sRuntime.Status);
                    throw new InvalidOperationException($"Em2s did not start properly, state : {em2sRuntime.Status}");
                }
                context.Progress.ReportOperation(OfflineSimulationResource.InProgress);
                context.CancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(1000);
            }
            // The runtime may still report Starting after the execution manager is started, so
            // this waits in 100 ms steps until it leaves that state.
            while (em2sRuntime.Status == RuntimeStatus.Starting)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(100);
            }

            var entityStore = em2sApplication.ServiceProvider.GetRequiredService<IExecutionEntityStore>();
            var computeDispatcherFactory = em2sApplication.ServiceProvider.GetRequiredService<IComputeDispatcherFactory>();
            var timeSeriesDataContainerManager = em2sApplication.ServiceProvider.GetRequiredService<ITimeSeriesDataContainerManager>();

            // The container fetched under the key "empty" is the single root container used by all
            // four ComputeDependencies calls below.
            var rootContainer = AsyncHelper.RunSynchronously(() => timeSeriesDataContainerManager.GetAsync("empty"));

            #region Compute dependencies
            this.logger.LogInformation("Computing scalar data samples...");
            context.Progress.ReportOperation(string.Format(OfflineSimulationResource.ComputingDependencies, typeof(double).Name));
            // Dependencies are computed per sample type in the order double, SpatialField,
            // SpatialVector2DField, TableField, with a progress report and cancellation check
            // after each.
            OfflineSimulationExecutionHelper.ComputeDependencies<double>(entityStore, computeDispatcherFactory, rootContainer, this.simulation, logger);
            computeProgress.ReportProgress(20);
            context.CancellationToken.ThrowIfCancellationRequested();

            this.logger.LogInformation("Computing spatial data samples...");
            context.Progress.ReportOperation(string.Format(OfflineSimulationResource.ComputingDependencies, typeof(SpatialField).Name));
            OfflineSimulationExecutionHelper.ComputeDependencies<SpatialField>(entityStore, computeDispatcherFactory, rootContainer, this.simulation, logger);
            computeProgress.ReportProgress(40);
            context.CancellationToken.ThrowIfCancellationRequested();

            this.logger.LogInformation("Computing spatial vector data samples...");
            context.Progress.ReportOperation(string.Format(OfflineSimulationResource.ComputingDependencies, typeof(SpatialVector2DField).Name));
            OfflineSimulationExecutionHelper.ComputeDependencies<SpatialVector2DField>(entityStore, computeDispatcherFactory, rootContainer, this.simulation, logger);
            computeProgress.ReportProgress(60);
            context.CancellationToken.ThrowIfCancellationRequested();

            this.logger.LogInformation("Computing table data samples...");
            context.Progress.ReportOperation(string.Format(OfflineSimulationResource.ComputingDependencies, typeof(TableField).Name));
            OfflineSimulationExecutionHelper.ComputeDependencies<TableField>(entityStore, computeDispatcherFactory, rootContainer, this.simulation, logger);
            computeProgress.ReportProgress(80);
            context.CancellationToken.ThrowIfCancellationRequested();


            #endregion
            // Runs only when the simulation carries its own rainfalls; existing data is cleared
            // before the copy. BuildNamedOfflineSimulationTasks drops the rainfall models under
            // the same condition, so the copied data is not overwritten by them.
            if (this.simulation.Rainfalls?.Any() == true)
            {
                #region Rainfall
                context.Progress.ReportOperation(OfflineSimulationResource.ComputingRainfallData);
                var rainfallService = em2sApplication.ServiceProvider.GetService<IOfflineSimulationRainfallService>();
                AsyncHelper.RunSynchronously(() => rainfallService.ClearRainfallDataAsync(offlineSimulationTaskContext, this.simulation));
                AsyncHelper.RunSynchronously(() => rainfallService.CopyRainfallDataAsync(offlineSimulationTaskContext, this.simulation));
                #endregion
            }

            computeProgress.ReportEnd();

            this.logger.LogInformation("End of compute");

            context.Progress.ReportOperation(OfflineSimulationResource.StartingSimulation);
            // The root progress receives the operation text for each step, while the execution sub
            // task receives the percentages.
            this.ExecuteSimulation(entityStore, context.CancellationToken, context.Progress, progress);

            // Unloaded here on success; the catch path ends both sub tasks, unloads the
            // application and rethrows with the original stack.
            em2sApplication.Unload();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Simulation {simulation}", simulation);
            computeProgress.ReportEnd();
            progress.ReportEnd();
            em2sApplication.Unload();
            throw;

        }
        finally
        {
            // Runs on every exit path, so the proxy endpoint and the static time series options
            // set in ExecuteSimulation never outlive this run.
            this.reverseProxyService.RemoveReverseProxyEndPoint(reverseProxyOption);
            TimeSeriesOfflineSimulationContext.ClearOfflineSimulationOptions();
            context.Progress.ReportEnd();
        }
    }

    private void ExecuteSimulation(IExecutionEntityStore entityStore, CancellationToken token, TaskProgress rootProgress, TaskProgress progress)
    {
        // The simulation id is set inside the scope opened by Capture, and that scope is disposed
        // when the method returns or throws.
        using (InfluxAsyncQueryOptions.Capture())
        {
            InfluxAsyncQueryOptions.SetSimulation(this.simulation.Id);
            this.logger.LogInformation("Executing the simulation...");
            // SimulationTemplateId and End are nullable and read with .Value, so the simulation
            // must have both set; a template missing from the store is reported as an
            // ArgumentNullException.
            var template = entityStore.GetEntity<SimulationTemplate>(this.simulation.SimulationTemplateId.Value);

            if (template == null)
            {
                throw new ArgumentNullException(nameof(template), "The template for the simulation '{0}' was not found".FormatCurrentCulture(this.simulation.Name));
            }
            var simulationManager = entityStore.TryGetService<ISimulationManager>();
            SimulationCriteria criteria = new SimulationCriteria { SimulationId = this.simulation.Id };
            // SingleOrDefault throws if more than one execution simulation matches the id, and
            // yields null if none matches.
            var execSimulation = simulationManager.Get(criteria).SingleOrDefault();
            var influxExecutionSimulation = InfluxExecutionSimulation.CreateOffline(execSimulation, this.simulation.Start, this.simulation.End.Value);
            
            var taskManager = entityStore.TryGetService<ITaskManager>();
            // The service is cast to the concrete InfluxContext, so any other IInfluxContext
            // implementation causes an InvalidCastException here.
            var context = (InfluxContext)entityStore.TryGetService<IInfluxContext>();

            var executionManager = entityStore.TryGetService<IExecutionManager>();
            // Initialisation du contexte influx
            context.InitializesBeforeRun(influxExecutionSimulation, taskManager, executionManager.Application);
            var repository = entityStore.TryGetService<IModelExecutionRepository>();
            // Execution history is deleted before any loop runs, so the results hold only this
            // run.
            repository.DeleteAllHistory();
            if (template.SeriesOptions != null)
            {
                // The provider starts at the simulation end time. Only the time-step mode moves it
                // afterwards, so the other modes see the end time throughout.
                timeSeriesOfflineSimulationProvider = new TimeSeriesOfflineSimulationProvider(new TimeSeriesOfflineSimulationProviderOptions(template.SeriesOptions));
                timeSeriesOfflineSimulationProvider.SetSimulationTime(this.simulation.End.Value);
                TimeSeriesOfflineSimulationContext.SetOfflineSimulationOptions(timeSeriesOfflineSimulationProvider);
            }

            // Each loop gets its own unnamed sub task of weight 1. UseTimeStep takes precedence
            // over UseRunExecutionMaxDuration, and a loop with neither flag runs once over the
            // whole period.
            foreach (var (loop, currentLoopProgress) in template.Loops.Select(loop => (loop, progress: progress.CreateSubTask(string.Empty, 1))))
            {
                token.ThrowIfCancellationRequested();

                if (loop.UseTimeStep)
                {
                    this.ExecuteTaskWithTimeStep(entityStore, template, loop, token, rootProgress, currentLoopProgress);
                }
                else if (loop.UseRunExecutionMaxDuration)
                {
                    this.ExecuteTaskWithMaxExecutionTime(entityStore, template, loop, token, rootProgress, currentLoopProgress);
                }
                else
                {

                    this.ExecuteTask(entityStore, template, loop, token, rootProgress, currentLoopProgress);
                }
                currentLoopProgress.ReportEnd();
            }
            this.logger.LogInformation("Simulation executed !");
        }
    }

    private void ExecuteTaskWithTimeStep(IExecutionEntityStore entityStore, SimulationTemplate template, SimulationTemplateLoop loop, CancellationToken token, TaskProgress rootProgress, TaskProgress loopProgress)
    {
        // Start and end are rounded against the loop's time step before the per-step dates are
        // generated, so the steps follow the time step.
        var roundStart = this.simulation.Start.RoundDate(loop.TimeStep);
        var roundEnd = this.simulation.End.Value.RoundDateToUpper(loop.TimeStep);
        // In this mode every step shares the same initialization start: the rounded start minus
        // the template's initialization duration.
        var initializationStart = roundStart - template.Initialization;
        var dateTimePeriod = roundStart.GetIntervals(roundEnd, loop.TimeStep);
        // The total is the number of step dates times the count of loop.Tasks, e.g. 24 dates and 3
        // tasks give 72, so each executed task adds 100/72 ≈ 1.39 %.
        var executionStepLength = dateTimePeriod.Length * loop.Tasks.Count;
        var offlineSimulationTasks = this.BuildNamedOfflineSimulationTasks(loop);
        // firstStep is true only for the first date and is passed into each context.
        var firstStep = true;
        var countProgress = 0;
        foreach (var timeStepDate in dateTimePeriod)
        {
            rootProgress.ReportOperation(OfflineSimulationResource.SimulatingStep.FormatCurrentCulture(timeStepDate));
            this.logger.LogInformation("{Simulation} : Executing time step {time}", simulation, timeStepDate);
            if (timeSeriesOfflineSimulationProvider != null)
            {
                timeSeriesOfflineSimulationProvider.SetSimulationTime(timeStepDate);
            }
            // One context per time step, shared by every task of that step, with a fresh
            // TaskProgress that is not linked to loopProgress.
            var context = new OfflineSimulationTaskExecutionContext(entityStore, token, firstStep, new TaskProgress(), timeStepDate, initializationStart, loop.TimeStep);
            // countProgress is passed by ref so the running count carries over from one time step
            // to the next.
            this.ExecuteOfflineSimulationTaskWithTimeStep(context, offlineSimulationTasks, loopProgress, token, executionStepLength, ref countProgress);
            firstStep = false;
        }
    }
    private void ExecuteOfflineSimulationTaskWithTimeStep(OfflineSimulationTaskExecutionContext context, IEnumerable<NamedOfflineSimulationTask> namedOfflineSimulationTasks, TaskProgress loopProgress, CancellationToken token, int executionStepLength, ref int countProgress)
    {
        foreach (var offlineSimulationTask in namedOfflineSimulationTasks)
        {
            token.ThrowIfCancellationRequested();
            offlineSimulationTask.Task.ExecuteOffline(context);
            // The counter is pre-incremented before dividing, and the 100.0 literal makes the
            // division floating point, e.g. the 36th of 72 tasks reports 50.
            var percentage = (++countProgress) * 100.0 / executionStepLength;
            loopProgress.ReportProgress(percentage);
        }
    }

    private void ExecuteTaskWithMaxExecutionTime(IExecutionEntityStore entityStore, SimulationTemplate template, SimulationTemplateLoop loop, CancellationToken token, TaskProgress rootProgress, TaskProgress loopProgress)
    {
        var roundStart = this.simulation.Start.RoundDate(loop.TimeStep);
        var roundEnd = this.simulation.End.Value.RoundDateToUpper(loop.TimeStep);
        var initializationStart = roundStart - template.Initialization;
        // Gets the intervals from the date time where we use the Run execution max duration value to get them 
        var dateTimePeriod = roundStart.GetIntervalsWithLast(roundEnd, loop.RunExecutionMaxDuration).GetIntervalsFromDateTimes();
        var loopCounter = 0;
        var firstStep = true;
        var offlineSimulationTasks = this.BuildNamedOfflineSimulationTasks(loop);

        foreach (var timeStepDate in dateTimePeriod)
        {
            rootProgress.ReportOperation(OfflineSimulationResource.SimulatingStep.FormatCurrentCulture(timeStepDate.Start));
            this.logger.LogInformation("{Simulation} : Executing time step {time}-{endTime}", simulation, timeStepDate.Start, timeStepDate.End);
            var namedOfflineSimulationTasksCount = offlineSimulationTasks.Count;
            foreach (var offlineSimulationTask in offlineSimulationTasks)
            {
                token.ThrowIfCancellationRequested();
                // Unlike the time-step mode, each task gets its own context carrying the
                // initialization start and the current interval's start and end.
                var context = new OfflineSimulationTaskExecutionContext(entityStore, token, firstStep, new TaskProgress(), initializationStart, timeStepDate.Start.Value, timeStepDate.End.Value);
                offlineSimulationTask.Task.ExecuteOffline(context);
                // E.g. 4 intervals and 2 tasks make a denominator of 8, so each executed task adds
                // 12.5 %.
                var percentage = (++loopCounter) * 100.0 / (dateTimePeriod.Length * namedOfflineSimulationTasksCount);
                loopProgress.ReportProgress(percentage);
            }
            // Later intervals use the end of the previous interval as their initialization start;
            // only the first one uses the template's initialization duration.
            initializationStart = timeStepDate.End.Value;
            firstStep = false;
        }
    }
    private void ExecuteTask(IExecutionEntityStore entityStore, SimulationTemplate template, SimulationTemplateLoop loop, CancellationToken token, TaskProgress rootProgress, TaskProgress loopProgress)
    {
        // Single-pass mode: every task runs once over the whole simulation period.
        var offlineSimulationTasks = this.BuildNamedOfflineSimulationTasks(loop);
        this.ExecuteOfflineTasks(offlineSimulationTasks, entityStore, template, token, rootProgress, loopProgress);

    }
    private void ExecuteOfflineTasks(IEnumerable<NamedOfflineSimulationTask> offlineSimulationTasks, IExecutionEntityStore entityStore, SimulationTemplate template, CancellationToken token, TaskProgress rootProgress, TaskProgress loopProgress)
    {
        foreach (var offlineSimulationTask in offlineSimulationTasks)
        {
            rootProgress.ReportOperation(OfflineSimulationResource.SimulatingStep.FormatCurrentCulture(offlineSimulationTask.Name));
            token.ThrowIfCancellationRequested();

            // Each task gets its own weight-1 sub task named after it, ended once the task
            // returns.
            TaskProgress currentProgress = loopProgress.CreateSubTask(offlineSimulationTask.Name, 1);

            // Every task is treated as a first step, and the dates are the unrounded simulation
            // start and end, with initialization starting at start minus the template's
            // initialization duration.
            var context = new OfflineSimulationTaskExecutionContext(entityStore, token, true, new TaskProgress(), simulation.Start - template.Initialization, simulation.Start, simulation.End.Value);
            offlineSimulationTask.Task.ExecuteOffline(context);
            currentProgress.ReportEnd();
        }
    }



    /// <summary>
    /// Pairs a task with the display name used in progress operation texts and sub task names.
    /// </summary>
    private sealed class NamedOfflineSimulationTask
    {
        public NamedOfflineSimulationTask(string name, IOfflineSimulationTask task)
        {
            Name = name;
            Task = task;
        }

        public string Name { get; set; }

        public IOfflineSimulationTask Task { get; set; }
    }

    /// <summary>
    /// Builds a new list on each call, in loop order. Rainfall models are dropped when the
    /// simulation has its own rainfalls, IOfflineSimulationTask entities are used directly,
    /// RunConfiguration entities are wrapped through CreateAssociatedOfflineTask, and any other
    /// entity is skipped without notice.
    /// </summary>
    private List<NamedOfflineSimulationTask> BuildNamedOfflineSimulationTasks(SimulationTemplateLoop loop)
    {
        var result = new List<NamedOfflineSimulationTask>();

        foreach (var entityBase in loop.Tasks)
        {
            // Deactivate the rainfall model if the simulation has its own rainfalls
            if ((entityBase is InfluxRainfallModel || entityBase is OldRainfallModel) && simulation.Rainfalls?.Any() == true)
                continue;

            if (entityBase is IOfflineSimulationTask offlineSimulationTask)
            {
                result.Add(new NamedOfflineSimulationTask(entityBase.Name, offlineSimulationTask));
            }
            else if (entityBase is RunConfiguration runConfiguration)
            {
                var offlineTask = runConfiguration.CreateAssociatedOfflineTask();
                result.Add(new NamedOfflineSimulationTask(runConfiguration.Name, offlineTask));
            }
        }
        return result;
    }
}
