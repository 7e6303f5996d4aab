using FendaVia.Em2s;
using FendaVia.Influx.EquipmentConstraint;
using FendaVia.Influx.OfflineSimulation.Controllers;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.TimeSeries.EM2S;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Service to manage the offline simulations.
    /// </summary>
    public class OfflineSimulationService : IOfflineSimulationService
    {
        private readonly IOfflineSimulationRepository offlineSimulationRepository;
        private readonly ISimulationExecutionTaskManager simulationExecutionTaskManager;
        private readonly IDataManagementTaskManager dataManagementTaskManager;
        private readonly INotificationService notificationService;
        private readonly IEquipmentConstraintManager equipmentConstraintManager;
        private readonly IDataEditService dataEditService;
        private readonly IHydraulicEventService hydraulicEventService;
        private readonly ISimulationManager simulationManager;
        private readonly OfflineApplicationSettings offlineApplicationSettings;
        private readonly ILogger<OfflineSimulationService> logger;

        /// <summary>
        /// Initializes a new instance of <see cref="OfflineSimulationService"/>.
        /// </summary>
        /// <param name="offlineSimulationRepository">The offline simulation repository.</param>
        /// <param name="simulationExecutionTaskManager">The simulation execution task manager.</param>
        /// <param name="dataManagementTaskManager">The data management task manager.</param>
        /// <param name="notificationService">The notification service.</param>
        /// <param name="equipmentConstraintManager">The equipment constraint manager.</param>
        /// <param name="dataEditService">The data edit service.</param>
        /// <param name="hydraulicEventService">The hydraulic event service.</param>
        /// <param name="simulationManager">The simulation manager.</param>
        /// <param name="offlineApplicationSettings">The offline application settings.</param>
        /// <param name="logger">A logger.</param>
        public OfflineSimulationService(IOfflineSimulationRepository offlineSimulationRepository, ISimulationExecutionTaskManager simulationExecutionTaskManager, IDataManagementTaskManager dataManagementTaskManager, INotificationService notificationService, IEquipmentConstraintManager equipmentConstraintManager, IDataEditService dataEditService, IHydraulicEventService hydraulicEventService, ISimulationManager simulationManager, IOptions<OfflineApplicationSettings> offlineApplicationSettings, ILogger<OfflineSimulationService> logger)
        {
            this.offlineSimulationRepository = offlineSimulationRepository;
            this.simulationExecutionTaskManager = simulationExecutionTaskManager;
            this.dataManagementTaskManager = dataManagementTaskManager;
            this.notificationService = notificationService;
            this.equipmentConstraintManager = equipmentConstraintManager;
            this.dataEditService = dataEditService;
            this.hydraulicEventService = hydraulicEventService;
            this.simulationManager = simulationManager;
            this.offlineApplicationSettings = offlineApplicationSettings.Value;
            this.logger = logger;
        }

        /// <summary>
        /// Gets all an archives or simulations .
        /// </summary>
        /// <param name="isArchived">True for archived only, otherwise false.</param>
        /// <returns>A collection of simulation or arhive.</returns>
        public IEnumerable<OfflineSimulationInfo> GetSimulations(bool isArchived)
        {
            // Only Manual simulations are listed here. Hydraulic event archives are returned by
            // GetHydraulicEventArchives instead.
            return GetOfflineSimulationInfos(s => s.IsArchived == isArchived && !s.Deleted && s.SimulationType == SimulationType.Manual);
        }

        /// <summary>
        /// Gets all the hydraulic event archives.
        /// </summary>
        /// <param name="query">The options for fetching the hydraulic event archives.</param>
        /// <returns>A collection of hydraulic event archives.</returns>
        public IEnumerable<OfflineSimulationInfo> GetHydraulicEventArchives(HydraulicEventArchivesQuery query)
        {
            // The three date filters cover disjoint cases (start only, end only, both), and each
            // returns true outside its case. With no dates, no date filter applies. A range
            // matches when it overlaps the archive: archive 1–5 Jan matches Start 3 Jan with End
            // 10 Jan.
            return GetOfflineSimulationInfos(s =>
                !s.Deleted && s.SimulationType == SimulationType.HydraulicEvent
                && StartOnlyQueryFilter(query, s)
                && EndOnlyQueryFilter(query, s)
                && StartAndEndQueryFilter(query, s)
                && (!query.Id.HasValue || query.Id.Value == s.Id));
        }

        /// <summary>
        /// Saves an offline simulation.
        /// </summary>
        /// <param name="simulation">The offline simulation to save.</param>
        public void SaveSimulation(OfflineSimulation simulation)
        {
            offlineSimulationRepository.SaveSimulation(simulation);
        }

        /// <summary>
        /// Updates a the general properties of a simulaiton.
        /// </summary>
        /// <param name="simulation">The simulation to update.</param>
        public void UpdateSimulationGeneral(OfflineSimulationGeneral simulation)
        {
            // Only Name and Description are copied. IsSimulated and the rainfalls keep their
            // stored values.
            var simu = offlineSimulationRepository.GetSimulation(simulation.Id);
            simu.Name = simulation.Name;
            simu.Description = simulation.Description;
            offlineSimulationRepository.SaveSimulation(simu);
        }

        /// <summary>
        /// Updates the rainfalls on a simulation.
        /// </summary>
        /// <param name="simulation">The simulation to update.</param>
        public void UpdateSimulationRainfalls(OfflineSimulationRainfall simulation)
        {
            var simu = offlineSimulationRepository.GetSimulation(simulation.Id);
            // New rainfalls make earlier results stale, so the simulation is marked not simulated.
            simu.Rainfalls = simulation.Rainfalls;
            simu.IsSimulated = false;
            offlineSimulationRepository.SaveSimulation(simu);
        }

        /// <summary>
        /// Unsimulates a simulation.
        /// </summary>
        /// <param name="simulationId">The id of the simulation to unsimulate.</param>
        public void UnsimulateSimulation(int simulationId)
        {
            var simulation = offlineSimulationRepository.GetSimulation(simulationId);
            // A simulation that is already unsimulated is not saved again.
            if (!simulation.IsSimulated)
            {
                return;
            }
            simulation.IsSimulated = false;
            offlineSimulationRepository.SaveSimulation(simulation);
        }
        /// <summary>
        /// Creates a simulation in database from the simulation creation query.
        /// </summary>
        /// <param name="query">The query to create.</param>
        public void CreateSimulation(SimulationCreationQuery query)
        {
            ValidationHelper.IsNotNull(query.Simulation.End); // should not happen since nullability is check by controller attributes

            // An empty period, where start equals end, is rejected too. The check runs before the
            // quota, so the quota never sees a negative span.
            if (query.Simulation.Start >= query.Simulation.End)
            {
                throw new InvalidOperationException(OfflineSimulationResource.InvalidPeriod);
            }
            CheckSimulationDuration(query.Simulation.Start, query.Simulation.End.Value);
            // The template name is set on the returned simulation after saving and travels with
            // the creation task. This method does not save it again.
            var simulation = offlineSimulationRepository.SaveSimulation(query.Simulation);

            simulation.SimulationTemplateName = offlineSimulationRepository.GetTemplateName(simulation.ConfigurationVersionId, simulation.SimulationTemplateId);
            dataManagementTaskManager.AddTask(new CreationTask(simulation));
        }

        /// <summary>
        /// Duplicate a simulation.
        /// </summary>
        /// <param name="options">Duplication options.</param>
        /// <exception cref="InvalidOperationException">Thrown if time period is invalid</exception>
        public void Duplicate(DuplicationQuery options)
        {
            var offlineSimulation = offlineSimulationRepository.GetSimulation(options.Id);

            // Stored dates are re-tagged as UTC, not converted. A source without an End uses
            // UtcMaxValueInSeconds.
            var startTime = DateTime.SpecifyKind(offlineSimulation.Start, DateTimeKind.Utc);
            var endTime = offlineSimulation.End.HasValue ? DateTime.SpecifyKind(offlineSimulation.End.Value, DateTimeKind.Utc) : DateTimeHelper.UtcMaxValueInSeconds;
            // Check simulation time parameters
            if (offlineSimulation.IsArchived)
            {
                // If source simulation is an archive (no init), get initialize parameter from selected template of source simulation
                var template = offlineSimulationRepository.GetSimulationTemplateUsingOnlineConfigurationVersionId(simulationManager, options.TemplateId);
                if (template is null)
                {
                    throw new InvalidOperationException($"No template found with id {options.TemplateId} in version {offlineSimulation.ConfigurationVersionId}");
                }
                // The template's Initialization span pushes the start forward. Start 1 Jan with 2
                // days of initialization becomes 3 Jan, and an end of 2 Jan is then rejected.
                // Non-archive sources are neither shifted nor checked here.
                startTime += template.Initialization;
                if (startTime >= endTime)
                {
                    throw new InvalidOperationException(OfflineSimulationResource.DuplicateSimulationInvalidPeriod);
                }
            }
            // The quota counts the shifted period, not the source's full span.
            CheckSimulationDuration(startTime, endTime);
            var simulationDuplication = offlineSimulationRepository.DuplicateSimulation(new DuplicateSimulationParameters
            {
                Id = offlineSimulation.Id,
                Name = options.Name,
                Description = options.Description,
                StartTime = startTime,
                EndTime = endTime,
                ReferenceRainfall = options.UseAsReferenceRainfall,
                TemplateId = options.TemplateId
            });

            dataManagementTaskManager.AddTask(new DuplicationTask(simulationDuplication, new DuplicationTaskOptions(offlineSimulation, true)));
        }

        /// <summary>
        /// Creates an archive from the current valid Online simulation.
        /// </summary>
        /// <param name="options">Options to create the archive.</param>
        public void CreateArchive(ArchiveCreationQuery options)
        {
            // Archives are always copied from the online simulation. The caller's dates are
            // re-tagged as UTC, not converted.
            var onlineSimulation = offlineSimulationRepository.GetOnlineSimulation();
            var startTime = DateTime.SpecifyKind(options.Start, DateTimeKind.Utc);
            var endTime = DateTime.SpecifyKind(options.End, DateTimeKind.Utc);
            if (startTime >= endTime)
            {
                throw new InvalidOperationException(OfflineSimulationResource.InvalidPeriod);
            }
            CheckSimulationDuration(startTime, endTime);
            var parameters = new DuplicateSimulationParameters
            {
                Id = onlineSimulation.Id,
                Name = options.Name,
                Description = options.Description,
                StartTime = startTime,
                EndTime = endTime,
                ReferenceRainfall = options.UseAsReferenceRainfall,
                TemplateId = null
            };
            // This must run before DuplicateSimulation so the archive is created with the
            // hydraulic event type and id. Plain queries leave the defaults.
            FillHydraulicEventProperties(parameters, options);
            var archive = offlineSimulationRepository.DuplicateSimulation(parameters);
            // Hydraulic event queries get task options that also carry the event and the hydraulic
            // event service.
            DuplicationTaskOptions taskOptions = options is HydraulicEventArchiveCreationQuery hydraulicEventArchiveCreationQuery
                ? new HydraulicEventDuplicationTaskOptions(onlineSimulation, options.CopyForecastDataSamples, hydraulicEventArchiveCreationQuery.HydraulicEvent, hydraulicEventService)
                : new DuplicationTaskOptions(onlineSimulation, options.CopyForecastDataSamples);
            dataManagementTaskManager.AddTask(new DuplicationTask(archive, taskOptions));
        }

        /// <summary>
        /// Delete many simulation or archives.
        /// </summary>
        /// <param name="ids">Id of simulation or archives to delete.</param>
        public void DeleteSimulations(IEnumerable<int> ids)
        {
            // Tasks are snapshotted once before the loop, so a task queued during the loop is not
            // seen.
            var tasks = dataManagementTaskManager.GetTasks().Union(simulationExecutionTaskManager.GetTasks()).ToList();
            ids.ForEach(id =>
            {
                // Throwing stops the loop. Ids processed before the blocked one stay deleted.
                if (tasks.Any(t => t.SimulationId == id))
                {
                    throw new InvalidOperationException("Cannot delete a simulation that has pending tasks");
                }

                var simu = offlineSimulationRepository.GetSimulation(id);
                // Unknown ids (null) and locked simulations are skipped without error.
                if (simu is { IsLocked: false })
                {
                    simu.Deleted = true;
                    // The deletion is soft. A fresh Guid suffix means the deleted row no longer
                    // carries its original name.
                    simu.Name += Guid.NewGuid();
                    offlineSimulationRepository.SaveSimulation(simu);
                    // The soft delete is saved before the hydraulic event and worksite data are
                    // removed. If either removal throws, the simulation remains marked deleted.
                    if (simu.HydraulicEventId.HasValue)
                    {
                        hydraulicEventService.DeleteHydraulicEvent(simu.HydraulicEventId.Value);
                    }
                    equipmentConstraintManager.DeleteWorksiteDataContainer(simu.Id);
                    logger.LogInformation("Successfully deleted simulation {0}", simu.Name);
                }
            });
        }

        /// <summary>
        /// Lock the simulation with the given id.
        /// </summary>
        /// <param name="id">The id of the simulation to lock.</param>
        public void LockSimulation(int id)
        {
            offlineSimulationRepository.LockSimulation(id);
        }

        /// <summary>
        /// unlock the simulation with the given id.
        /// </summary>
        /// <param name="id">The id of the simulation to unlock.</param>
        public void UnlockSimulation(int id)
        {
            offlineSimulationRepository.UnlockSimulation(id);
        }

        /// <summary>
        /// Run a simulation with a given id.
        /// </summary>
        /// <param name="id">The id of the simulation to run.</param>
        public SimulationActionResult RunSimulation(int id)
        {
            // A simulation with any queued or running task is refused before its initialization
            // state is checked.
            var simulationTasks = dataManagementTaskManager.GetTasks().Union(simulationExecutionTaskManager.GetTasks()).ToList();
            if (simulationTasks.Any(t => t.SimulationId == id))
            {
                return new SimulationActionResult(false, OfflineSimulationResource.SimulationRunPendingMessage);
            }

            var simulation = offlineSimulationRepository.GetSimulation(id);
            if (!simulation.IsInitialized)
            {
                return new SimulationActionResult(false, OfflineSimulationResource.SimulationRunNotInitializedMessage);
            }

            simulationExecutionTaskManager.AddTask(new OfflineSimulationExecutionTask(simulation));
            return new SimulationActionResult(true, OfflineSimulationResource.SimulationRunSuccessMessage);
        }

        /// <summary>
        /// Cancel a currently running simulation.
        /// </summary>
        /// <param name="id">The id of the simulation to cancel.</param>
        public SimulationActionResult CancelSimulation(int id)
        {
            // The short-circuit means a pending task is cancelled only when no running execution
            // task was cancelled.
            if (CancelRunningSimulation(id) || CancelPendingSimulation(id))
            {
                return new SimulationActionResult(true, OfflineSimulationResource.SimulationCancelSuccessMessage);
            }

            return new SimulationActionResult(false, OfflineSimulationResource.SimulationCancelErrorMessage);
        }

        /// <summary>
        /// Applies only when just StartDate is set. It keeps simulations ending on or after it.
        /// </summary>
        private bool StartOnlyQueryFilter(HydraulicEventArchivesQuery query, OfflineSimulationInfo offlineSimulationInfo)
        {
            return query.StartDate is { } && query.EndDate is null
                ? query.StartDate <= offlineSimulationInfo.End
                : true;
        }

        /// <summary>
        /// Applies only when just EndDate is set. It keeps simulations starting on or before it.
        /// </summary>
        private bool EndOnlyQueryFilter(HydraulicEventArchivesQuery query, OfflineSimulationInfo offlineSimulationInfo)
        {
            return query.StartDate is null && query.EndDate is not null
                ? query.EndDate >= offlineSimulationInfo.Start
                : true;
        }

        /// <summary>
        /// Applies only when both dates are set. It keeps simulations overlapping the closed range.
        /// </summary>
        private bool StartAndEndQueryFilter(HydraulicEventArchivesQuery query, OfflineSimulationInfo offlineSimulationInfo)
        {
            return query.StartDate is not null && query.EndDate is not null
                ? query.StartDate <= offlineSimulationInfo.End && query.EndDate >= offlineSimulationInfo.Start
                : true;
        }

        /// <summary>
        /// Task entries are concatenated after database entries, so Last lets a task's view of a
        /// simulation replace its stored row. The result is ordered by Start.
        /// </summary>
        private IEnumerable<OfflineSimulationInfo> GetOfflineSimulationInfos(Func<OfflineSimulationInfo, bool> predicate)
        {
            var simulationInfoFromDatabase = GetOfflineSimulationInfoFromDatabase(predicate);
            var simulationInfoFromTask = GetOfflineSimulationInfoFromTasks(predicate);
            return simulationInfoFromDatabase.Concat(simulationInfoFromTask)
                .GroupBy(e => e.Id)
                .ToDictionary(g => g.Key, g => g.Last()) // get the last task. potentially duplicated tasks
                .Values
                .OrderBy(s => s.Start).ToArray();
        }

        private List<OfflineSimulationInfo> GetOfflineSimulationInfoFromDatabase(Func<OfflineSimulationInfo, bool> predicate)
        {
            // Every simulation is loaded and the predicate is applied in memory.
            var simulations = offlineSimulationRepository.GetAllSimulations().Select(s => new OfflineSimulationInfo(s));

            return simulations.Where(s => predicate.Invoke(s)).ToList();
        }

        private List<OfflineSimulationInfo> GetOfflineSimulationInfoFromTasks(Func<OfflineSimulationInfo, bool> predicate)
        {
            var tasks = dataManagementTaskManager.GetTasks().Union(simulationExecutionTaskManager.GetTasks()).Select(t => new OfflineSimulationInfo(t));
            return tasks.Where(s => predicate.Invoke(s)).ToList();
        }

        private bool CancelRunningSimulation(int id)
        {
            var simulationExecutionTask = simulationExecutionTaskManager.GetTasks().FirstOrDefault(t => t.SimulationId == id);
            // Only the first execution task for the id is checked. If it is not an
            // OfflineSimulationExecutionTask, nothing is cancelled here and CancelSimulation falls
            // back to pending tasks.
            if (simulationExecutionTask?.Task is OfflineSimulationExecutionTask)
            {
                simulationExecutionTaskManager.CancelTask(simulationExecutionTask.TaskId);
                return true;
            }

            return false;
        }

        private bool CancelPendingSimulation(int id)
        {
            var dataManagementTask = dataManagementTaskManager.GetTasks().FirstOrDefault(t => t.SimulationId == id);
            if (dataManagementTask is not null)
            {
                dataManagementTaskManager.CancelTask(dataManagementTask.TaskId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the respective form that simulation appli.
        /// </summary>
        /// <returns>A detail of the verisons.</returns>
        public SimulationFormDetails GetSimulationFormDetails(int id)
        {
            var simulation = offlineSimulationRepository.GetSimulation(id);
            // An unknown id returns null instead of throwing.
            if (simulation == null)
            {
                return null;
            }
            var entityGroupsForms = dataEditService.GetEditForms(id);

            return new SimulationFormDetails
            {
                Forms = entityGroupsForms.Select(entityGroupsForm => new SimulationForm
                {
                    Id = entityGroupsForm.Id,
                    Name = entityGroupsForm.Name,
                }).ToArray(),
                TimeContext = new SimulationFormTimeContext
                {
                    StartTime = simulation.Start,
                    EndTime = simulation.End,
                },
            };
        }

        /// <summary>
        /// Gets the rainfalls o a simulation.
        /// </summary>
        /// <param name="versionId">The identifier of the simulation.</param>
        /// <returns>A collection of rainfalls.</returns>
        public IReadOnlyCollection<Rainfall> GetSimulationRainfalls(int versionId)
        {
            // A null project list is treated as empty. Reference archives are appended as Real
            // rainfalls, with the simulation id as a string Id. They come from
            // GetSimulations(true), so only non-deleted Manual archives count.
            IReadOnlyCollection<Rainfall> rainfalls = offlineSimulationRepository.GetProjectRainfalls(versionId) ?? Array.Empty<Rainfall>();
            var archiveReferenceRainfalls = GetSimulations(true).Where(s => s.ReferenceRainfall).Select(a => new Rainfall
            {
                Name = a.Name,
                Id = a.Id.ToString(),
                Type = RainfallType.Real
            });

            return rainfalls.Concat(archiveReferenceRainfalls).ToArray();
        }

        /// <summary>
        /// Check if a simulation name is already used on the current version.
        /// </summary>
        /// <param name="name">The name to check.</param>
        /// <returns>True if name is already used by an existing simulation on the version.</returns>
        public bool IsDuplicateSimulationName(string name)
        {
            // A name also counts as used when a queued or running task's simulation carries it.
            var isDuplicate = offlineSimulationRepository.IsDuplicateSimulationName(name);
            if (!isDuplicate)
                isDuplicate = dataManagementTaskManager
                    .GetTasks().Union(simulationExecutionTaskManager.GetTasks())
                    .FirstOrDefault(task => task.Simulation?.Name == name) != null;

            return isDuplicate;
        }

        /// <summary>
        /// Gets the simulated days amount.
        /// </summary>
        /// <returns>The simulated days amount.</returns>
        public double GetSimulatedDaysAmount()
        {
            // Open-ended simulations (no End) are left out of the sum. For example, 1–11 Jan adds
            // 10 days and a 12-hour run adds 0.5.
            return offlineSimulationRepository.GetSimulationsAndArchives()
                .SelectNonNull(s => s.End - s.Start)
                .Select(r => r.Value.TotalDays)
                .Sum();
        }

        /// <summary>
        /// The limit is inclusive: a total equal to MaximumNumberOfDaysAuthorized passes. With 25
        /// days used, adding 6 against a maximum of 30 gives 31 and throws.
        /// </summary>
        private void CheckSimulationDuration(DateTime startTime, DateTime endTime)
        {
            var simulatedDaysToAdd = (endTime - startTime).TotalDays;
            var simulatedDaysSum = GetSimulatedDaysAmount() + simulatedDaysToAdd;

            if (simulatedDaysSum > offlineApplicationSettings.MaximumNumberOfDaysAuthorized)
            {
                throw new InvalidOperationException(string.Format(OfflineSimulationResource.SimulatedDaysExceedLimit, simulatedDaysSum, offlineApplicationSettings.MaximumNumberOfDaysAuthorized));
            }
        }

        /// <summary>
        /// Only HydraulicEventArchiveCreationQuery changes the parameters. Any other query leaves
        /// them untouched.
        /// </summary>
        private static void FillHydraulicEventProperties(DuplicateSimulationParameters parameters, ArchiveCreationQuery options)
        {
            if (options is not HydraulicEventArchiveCreationQuery hydraulicEventArchiveCreationQuery)
            {
                return;
            }

            parameters.SimulationType = SimulationType.HydraulicEvent;
            parameters.HydraulicEventId = hydraulicEventArchiveCreationQuery.HydraulicEvent.Id;
        }
    }
}
