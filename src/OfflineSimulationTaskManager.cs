/*
 * Keeps the queue in a list guarded by one lock and counts additions with a semaphore that the
 * worker waits on. The worker takes the head of the list, marks it as running with a fresh
 * cancellation source, runs it, then clears that state and notifies clients. Start must be called
 * before anything runs. Stop ends the loop, cancels the running task and waits a bounded time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FendaVia.Influx.Execution;
using Microsoft.Extensions.Logging;

namespace FendaVia.Influx.OfflineSimulation
{
    // Runs the queued offline simulation tasks one at a time on its own worker. The module registers
    // one instance as IDataManagementTaskManager and another one as ISimulationExecutionTaskManager.
    public class OfflineSimulationTaskManager : IDataManagementTaskManager, ISimulationExecutionTaskManager
    {
        private static readonly TimeSpan ProgressPeriod = TimeSpan.FromSeconds(1);

        private readonly FendaVia.Em2s.IServiceProvider serviceProvider;
        private readonly INotificationService notificationService;
        private readonly IOfflineSimulationRepository repository;
        private readonly ILogger<OfflineSimulationTaskManager> logger;
        private readonly object sync = new object();
        /// <summary>
        /// List order is run order, and index 0 runs next.
        /// </summary>
        private readonly List<SimulationTaskInfo> pending = new List<SimulationTaskInfo>();
        /// <summary>
        /// Released once per AddTask. CancelTask removes pending items without taking the count
        /// back, so the worker can wake to an empty list.
        /// </summary>
        private readonly SemaphoreSlim queued = new SemaphoreSlim(0);
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private SimulationTaskInfo running;
        /// <summary>
        /// Set and cleared together with running, always under sync, so CancelTask and Stop never
        /// see a disposed source.
        /// </summary>
        private CancellationTokenSource runningCancellation;
        private Task worker;

        public OfflineSimulationTaskManager(FendaVia.Em2s.IServiceProvider serviceProvider, INotificationService notificationService,
            IOfflineSimulationRepository repository, ILogger<OfflineSimulationTaskManager> logger)
        {
            this.serviceProvider = serviceProvider;
            this.notificationService = notificationService;
            this.repository = repository;
            this.logger = logger;
        }

        public void AddTask(OfflineSimulationTask task)
        {
            var info = new SimulationTaskInfo(task, new TaskProgress());
            lock (sync)
            {
                pending.Add(info);
            }

            logger.LogInformation("Task {task} queued for the simulation {simulation}", task.Name, task.Simulation);
            Notify(new TaskChangedNotification(info), new SimulationChangedNotification(info));
            // Released after the notification, so the queued notice goes out before the worker is
            // woken for this task.
            queued.Release();
        }

        public void CancelTask(Guid id)
        {
            SimulationTaskInfo dropped;
            lock (sync)
            {
                // A running task that is not cancellable is left alone and the call returns
                // quietly. A cancelled one is reported by the worker when it ends.
                if (running?.TaskId == id)
                {
                    if (running.Task.IsCancellable)
                    {
                        logger.LogInformation("Cancelling the running task {task} of {simulation}", running.Name, running.Simulation);
                        runningCancellation.Cancel();
                    }

                    return;
                }

                dropped = pending.FirstOrDefault(t => t.TaskId == id);
                if (dropped == null)
                {
                    return;
                }

                pending.Remove(dropped);
            }

            logger.LogInformation("Pending task {task} of {simulation} removed", dropped.Name, dropped.Simulation);
            Notify(new TaskChangedNotification(dropped), new SimulationsChangedNotification());
        }

        public SimulationTaskInfo[] GetTasks()
        {
            lock (sync)
            {
                // Snapshot copy: the running task first, then the pending ones in run order.
                return (running == null ? pending : pending.Prepend(running)).ToArray();
            }
        }

        public void MoveTask(Guid id, short step)
        {
            SimulationTaskInfo moved;
            lock (sync)
            {
                moved = pending.FirstOrDefault(t => t.TaskId == id);
                if (moved == null)
                {
                    return;
                }

                // The index is computed before removal and clamped, so a move past either end
                // stops there. With three pending tasks and the moved one at index 1, step 5 gives
                // Clamp(6, 0, 2) = 2 and the task becomes last, while step -5 gives 0. The running
                // task is not in the list and cannot be moved.
                int index = Math.Clamp(pending.IndexOf(moved) + step, 0, pending.Count - 1);
                pending.Remove(moved);
                pending.Insert(index, moved);
            }

            Notify(new TaskChangedNotification(moved));
        }

        public void Start()
        {
            // LongRunning asks for a dedicated thread, since Work blocks on the semaphore until
            // the manager stops.
            worker = Task.Factory.StartNew(Work, TaskCreationOptions.LongRunning);
        }

        public void Stop()
        {
            // Cancelling stopping makes the semaphore wait throw, which ends the loop. The running
            // task is also cancelled whatever its IsCancellable value.
            stopping.Cancel();
            lock (sync)
            {
                runningCancellation?.Cancel();
            }

            // Waits at most 30 seconds, and Stop returns after that even if the task ignores its
            // token.
            worker?.Wait(TimeSpan.FromSeconds(30));
        }

        private void Work()
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    queued.Wait(stopping.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                SimulationTaskInfo info;
                lock (sync)
                {
                    if (pending.Count == 0)
                    {
                        continue; // the task was removed by CancelTask
                    }

                    info = pending[0];
                    pending.RemoveAt(0);
                    running = info;
                    runningCancellation = new CancellationTokenSource();
                    info.Task.IsRunning = true;
                }

                try
                {
                    // Run handles task failures itself. This catch takes what escapes it, such as
                    // a failure while saving the error state, so the loop keeps going.
                    Run(info, runningCancellation.Token);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Task {task} of {simulation} could not be completed", info.Name, info.Simulation);
                }
                finally
                {
                    lock (sync)
                    {
                        running = null;
                        runningCancellation.Dispose();
                        runningCancellation = null;
                    }

                    info.Task.IsRunning = false;
                    Notify(new TaskChangedNotification(info), new SimulationsChangedNotification());
                }
            }
        }

        private void Run(SimulationTaskInfo info, CancellationToken token)
        {
            logger.LogInformation("Task {task} of {simulation} started", info.Name, info.Simulation);
            Notify(new TaskChangedNotification(info), new SimulationChangedNotification(info));
            try
            {
                using (var context = new OfflineSimulationTaskContext(token, info.Progress, serviceProvider))
                using (new Timer(_ => Notify(new TaskChangedNotification(info)), null, ProgressPeriod, ProgressPeriod))
                {
                    info.Task.Execute(context);
                }

                logger.LogInformation("Task {task} of {simulation} done", info.Name, info.Simulation);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                logger.LogInformation("Task {task} of {simulation} cancelled", info.Name, info.Simulation);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Task {task} of {simulation} failed", info.Name, info.Simulation);
                // A failed task marks its simulation in error with the exception message and saves
                // that state.
                info.Simulation.IsInError = true;
                info.Simulation.ErrorMessage = ex.Message;
                repository.PersistSimulationState(info.Simulation);
            }
        }

        private void Notify(params Notification[] notifications)
        {
            // Each notification is sent on its own, and a failure is logged and skipped, so the
            // rest are still sent and task processing goes on.
            foreach (Notification notification in notifications)
            {
                try
                {
                    notificationService.Notify(notification);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Notification {notification} not sent", notification.GetType().Name);
                }
            }
        }
    }
}
