/*
 * Reads and writes offline simulations held in an EF Core context and joins each row with its
 * configuration version and simulation template, both taken from the Em2s services. Every database
 * method opens its own short-lived context through CreateDataContext. That context comes from a
 * type registered with RegisterObjectRepository when one is set, and from the named connection
 * string otherwise. Version lookups all go through GetConfigurationVersionsWithoutCache under
 * versionsLock, so reads never depend on the version manager's cache. Template names are found by
 * querying SimulationTemplateManager for the simulation's version and matching the stored template
 * id. Rainfalls, hydraulic event definitions, areas and edit forms come from a configuration
 * repository created for that version.
 */
namespace FendaVia.Influx.OfflineSimulation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Transactions;
    using Em2s;
    using Em2s.Configuration;
    using Em2s.Execution;
    using Em2s.Metadata;
    using Entities.HydraulicEvent;
    using Entities.Rain;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Configuration;

    /// <summary>
    ///     Class in charge of retrieving and updating Offline Simulation information.
    /// </summary>
    public class OfflineSimulationRepository : IOfflineSimulationRepository
    {
        /// <summary>
        /// Connection string name given to the default context; it is only used when no context
        /// type has been registered.
        /// </summary>
        private const string ConnectionStringName = "DefaultEm2sRepository";

        /// <summary>
        /// Static, so one registration applies to every instance in the process. CreateDataContext
        /// builds this type with Activator.CreateInstance, so it needs a public parameterless
        /// constructor.
        /// </summary>
        private static Type innerRepositoryType;

        private readonly Em2s.Execution.IExecutionRepositoriesFactory executionRepositoriesFactory;
        private readonly IConfigurationVersionManager configurationVersionManager;
        private readonly IConfiguration configuration;
        private readonly ISimulationManager simulationManager;
        private readonly IModelMetadata modelMetadata;
        private readonly SimulationTemplateManager simulationTemplateManager;
        /// <summary>
        /// Held for the whole toggle-query-restore sequence in
        /// GetConfigurationVersionsWithoutCache, so version queries made through this instance do
        /// not interleave.
        /// </summary>
        private readonly object versionsLock;

        /// <summary>
        ///     Initializes a new instance of the <see cref="OfflineSimulationRepository" /> class.
        /// </summary>
        /// <param name="executionRepositoriesFactory">The service to instantiate repositories.</param>
        /// <param name="configurationVersionManager">The configuration version manager.</param>
        /// <param name="configuration">The EM2S configuration.</param>
        /// <param name="simulationManager">The service to manage simulations.</param>
        /// <param name="modelMetadata">Allows to collect model metadata.</param>
        public OfflineSimulationRepository(
            Em2s.Execution.IExecutionRepositoriesFactory executionRepositoriesFactory,
            IConfigurationVersionManager configurationVersionManager,
            IConfiguration configuration,
            ISimulationManager simulationManager,
            IModelMetadata modelMetadata)
        {
            this.executionRepositoriesFactory = executionRepositoriesFactory;
            this.configurationVersionManager = configurationVersionManager;
            this.configuration = configuration;
            this.simulationManager = simulationManager;
            this.modelMetadata = modelMetadata;
            versionsLock = new object();
            // Built from the same factory that creates configuration repositories, so template
            // queries and entity queries read the same version data.
            simulationTemplateManager = new SimulationTemplateManager(this.executionRepositoriesFactory);
        }

        /// <summary>
        /// Replaces the context type used by every later CreateDataContext call. Register it before
        /// the repository is used if the default connection-string context is not wanted.
        /// </summary>
        public static void RegisterObjectRepository<T>() where T : IOfflineSimulationRepositoryContext
        {
            innerRepositoryType = typeof(T);
        }

        /// <inheritdoc />
        public IEnumerable<OfflineSimulation> GetAllSimulations()
        {
            using IOfflineSimulationRepositoryContext repository = CreateDataContext();
            // Include brings in the base Simulation row, which holds the name and version id.
            // Because this is an iterator, the query runs only on first enumeration, and the
            // context stays open until enumeration ends or the enumerator is disposed.
            List<InfluxOfflineSimulationDatabase> simulations = repository.InfluxOfflineSimulation
                .Include(x => x.Simulation).ToList();
            // All versions are loaded once per enumeration and indexed by id, so each row costs a
            // dictionary lookup rather than a version query.
            IEnumerable<ConfigurationVersion> versions = GetVersions();
            var configurationVersionCache = new ConfigurationVersionCache(versions);
            foreach (InfluxOfflineSimulationDatabase simulation in simulations)
            {
                int configurationVersionId = simulation.Simulation.ConfigurationVersionId;
                ConfigurationVersion configurationVersion = configurationVersionCache.Get(configurationVersionId);
                // A simulation whose version id is unknown is still returned, with a null version
                // name.
                OfflineSimulation offlineSimulation = ConvertSimulation(simulation, configurationVersion?.Name);
                // A template lookup happens only when both the template id and the version are
                // known, and it issues one template query per such row. Otherwise
                // SimulationTemplateName keeps its default.
                if (simulation.TemplateId != null && configurationVersion != null)
                {
                    SimulationTemplate simulationTemplate = simulationTemplateManager
                        .Get(new SimulationTemplateCriteria(configurationVersion))
                        .SingleOrDefault(template => template.Id == simulation.TemplateId);
                    offlineSimulation.SimulationTemplateName = simulationTemplate?.Name;
                }

                yield return offlineSimulation;
            }
        }

        /// <inheritdoc />
        public string? GetTemplateName(int versionId, Guid? templateId)
        {
            // Returns before any context is opened or any version is queried.
            if (templateId == null)
            {
                return null;
            }

            using IOfflineSimulationRepositoryContext _ = CreateDataContext();
            var cache = new ConfigurationVersionCache(GetVersions());
            // Loads all versions and picks this id from them; an unknown id gives a null version.
            ConfigurationVersion configurationVersion = cache.Get(versionId);
            SimulationTemplate? simulationTemplate = simulationTemplateManager
                .Get(new SimulationTemplateCriteria(configurationVersion))
                .SingleOrDefault(template => template.Id == templateId);
            return simulationTemplate?.Name;
        }

        /// <inheritdoc />
        public OfflineSimulation GetSimulation(int id)
        {
            using IOfflineSimulationRepositoryContext repository = CreateDataContext();
            // Matched on SimulationId, the key shared with the base Simulation row; no match gives
            // null.
            InfluxOfflineSimulationDatabase simulation = repository.InfluxOfflineSimulation
                .Include(e => e.Simulation)
                .SingleOrDefault(s => s.SimulationId == id);
            if (simulation == null)
            {
                return null;
            }

            // Queries only this one version by id, rather than loading every version as
            // GetAllSimulations does.
            ConfigurationVersion configurationVersion = GetVersion(simulation.Simulation.ConfigurationVersionId);
            OfflineSimulation? offlineSimulation = ConvertSimulation(simulation, configurationVersion?.Name);
            if (simulation.TemplateId != null)
            {
                var criteria = new SimulationTemplateCriteria(configurationVersion);
                // The criteria are narrowed to this single template id, and the SingleOrDefault
                // below still checks the id again.
                criteria.Ids.Add(simulation.TemplateId.Value);
                SimulationTemplate? simulationTemplate = simulationTemplateManager
                    .Get(criteria)
                    .SingleOrDefault(e => e.Id == simulation.TemplateId.Value);
                offlineSimulation.SimulationTemplateName = simulationTemplate?.Name;
            }

            return offlineSimulation;
        }

        /// <inheritdoc />
        public bool IsDuplicateSimulationName(string name)
        {
            using IOfflineSimulationRepositoryContext repository = CreateDataContext();
            // Only simulations that have an offline row are searched, because the query starts
            // from InfluxOfflineSimulation; the name is compared on the base Simulation row.
            return repository.InfluxOfflineSimulation
                       .Include(e => e.Simulation)
                       .FirstOrDefault(s => s.Simulation.Name == name) != null;
        }

        /// <summary>
        /// Wraps the default simulation from simulationManager. Only the id, name and version id
        /// and name are filled in; every other field keeps its default.
        /// </summary>
        public OfflineSimulation GetOnlineSimulation()
        {
            Simulation simulation = simulationManager.GetDefault();
            return ConvertSimulation(simulation);
        }

        public OfflineSimulation? DuplicateSimulation(DuplicateSimulationParameters parameters)
        {
            using IOfflineSimulationRepositoryContext repository = CreateDataContext();
            // Returns null when the source simulation id does not exist, before any transaction is
            // opened.
            SimulationDatabase? existingSimulation = repository.Simulation.SingleOrDefault(item =>
                item.Id == parameters.Id);
            if (existingSimulation == null)
            {
                return null;
            }

            // The source's offline row is used only to carry over its CreationDate. If it has
            // none, the copy gets the current time in seconds.
            InfluxOfflineSimulationDatabase? existingOfflineSimulation =
                repository.InfluxOfflineSimulation.SingleOrDefault(item => item.SimulationId == parameters.Id);
            // Opened after the reads. If anything below throws, including the missing-template
            // check, the scope is disposed without Complete and the insert is rolled back.
            using var transaction = new TransactionScope();
            // The base row and its offline row are added together through the navigation property.
            // The copy starts unlocked and keeps the source's configuration version.
            var simulationDb = new SimulationDatabase
            {
                Name = parameters.Name,
                ConfigurationVersionId = existingSimulation.ConfigurationVersionId,
                InfluxOfflineSimulation = new InfluxOfflineSimulationDatabase
                {
                    IsLocked = false,
                    StartDate = parameters.StartTime,
                    EndDate = parameters.EndTime,
                    Description = parameters.Description,
                    ReferenceRainfall = parameters.ReferenceRainfall,
                    SimulationType = parameters.SimulationType,
                    HydraulicEventId = parameters.HydraulicEventId,
                    CreationDate = existingOfflineSimulation == null
                        ? DateTimeHelper.UtcNowInSeconds
                        : existingOfflineSimulation.CreationDate
                }
            };
            // A copy of the online (default) simulation is marked archived and simulated and needs
            // no template. Copying any other simulation requires a TemplateId, and that copy
            // starts uninitialized.
            if (GetOnlineSimulation().Id == existingSimulation.Id)
            {
                simulationDb.InfluxOfflineSimulation.IsArchived = true;
                simulationDb.InfluxOfflineSimulation.IsSimulated = true;
            }
            else
            {
                if (parameters.TemplateId is null)
                {
                    // Thrown before Add, so nothing reaches the database.
                    throw new InvalidOperationException(OfflineSimulationResource.TemplateRequired);
                }

                simulationDb.InfluxOfflineSimulation.IsArchived = false;
                simulationDb.InfluxOfflineSimulation.IsInitialized = false;
                simulationDb.InfluxOfflineSimulation.TemplateId = parameters.TemplateId;
            }

            repository.Simulation.Add(simulationDb);
            // After SaveChanges the new rows carry the keys the database assigned, so the returned
            // OfflineSimulation has the new id.
            repository.SaveChanges();
            ConfigurationVersion configurationVersion = GetVersion(existingSimulation.ConfigurationVersionId);
            var simulation = ConvertSimulation(simulationDb.InfluxOfflineSimulation, configurationVersion?.Name);
            // Completed only after conversion succeeds, so a failure there also rolls back the
            // insert.
            transaction.Complete();
            return simulation;
        }

        /// <inheritdoc />
        public OfflineSimulation SaveSimulation(OfflineSimulation simulation)
        {
            using IOfflineSimulationRepositoryContext repository = CreateDataContext();
            // No row for simulation.Id means the insert branch runs; the new row gets the id the
            // database assigns, not simulation.Id.
            InfluxOfflineSimulationDatabase? simulationDb = repository.InfluxOfflineSimulation
                .Include(e => e.Simulation)
                .SingleOrDefault(s => s.SimulationId == simulation.Id);

            if (simulationDb == null)
            {
                var simpleSimulationDb = new SimulationDatabase
                {
                    Name = simulation.Name,
                    ConfigurationVersionId = simulation.ConfigurationVersionId
                };
                // End.Value throws InvalidOperationException when End is null, so callers must set
                // End before saving. CreationDate is always the current time here and is never
                // taken from the input.
                simulationDb = new InfluxOfflineSimulationDatabase
                {
                    IsArchived = simulation.IsArchived,
                    IsLocked = simulation.IsLocked,
                    Deleted = simulation.Deleted,
                    IsInitialized = simulation.IsInitialized,
                    IsInError = simulation.IsInError,
                    IsSimulated = simulation.IsSimulated,
                    TemplateId = simulation.SimulationTemplateId,
                    StartDate = simulation.Start,
                    EndDate = simulation.End.Value,
                    CreationDate = DateTimeHelper.UtcNowInSeconds,
                    Description = simulation.Description,
                    ReferenceRainfall = simulation.ReferenceRainfall,
                    SimulationType = simulation.SimulationType,
                    HydraulicEventId = simulation.HydraulicEventId,
                    Rainfalls = new SimulationRainfallCollection(simulation.Rainfalls)
                };
                simpleSimulationDb.InfluxOfflineSimulation = simulationDb;
                repository.Simulation.Add(simpleSimulationDb);
            }
            else
            {
                // The update branch overwrites every field except CreationDate, SimulationType,
                // HydraulicEventId and ErrorMessage, which keep their stored values.
                simulationDb.Simulation.Name = simulation.Name;
                simulationDb.Simulation.ConfigurationVersionId = simulation.ConfigurationVersionId;
                simulationDb.IsArchived = simulation.IsArchived;
                simulationDb.IsLocked = simulation.IsLocked;
                simulationDb.Deleted = simulation.Deleted;
                simulationDb.IsInitialized = simulation.IsInitialized;
                simulationDb.IsInError = simulation.IsInError;
                simulationDb.IsSimulated = simulation.IsSimulated;
                simulationDb.TemplateId = simulation.SimulationTemplateId;
                simulationDb.StartDate = simulation.Start;
                simulationDb.EndDate = simulation.End.Value;
                simulationDb.Description = simulation.Description;
                simulationDb.ReferenceRainfall = simulation.ReferenceRainfall;
                // The rainfall list is replaced as a whole with a new collection built from the
                // supplied rainfalls.
                simulationDb.Rainfalls = new SimulationRainfallCollection(simulation.Rainfalls);
            }

            repository.SaveChanges();
            // The version is resolved from the incoming id, which is the value just written in
            // either branch.
            ConfigurationVersion? configurationVersion = GetVersion(simulation.ConfigurationVersionId);
            return ConvertSimulation(simulationDb, configurationVersion?.Name);
        }

        /// <inheritdoc />
        public OfflineSimulation LockSimulation(int id)
        {
            // Shares SetLock with UnlockSimulation; a missing id throws instead of returning null.
            return SetLock(id, true);
        }

        /// <inheritdoc />
        public OfflineSimulation UnlockSimulation(int id)
        {
            return SetLock(id, false);
        }

        /// <inheritdoc />
        public void PersistSimulationState(OfflineSimulation simulation)
        {
            using IOfflineSimulationRepositoryContext repository = CreateDataContext();
            // Only the state flags and the error message are persisted. A simulation with no
            // offline row is silently ignored.
            InfluxOfflineSimulationDatabase? offlineSimulation = repository.InfluxOfflineSimulation
                .Include(e => e.Simulation)
                .SingleOrDefault(offline => offline.SimulationId == simulation.Id);
            if (offlineSimulation == null)
            {
                return;
            }

            offlineSimulation.IsInitialized = simulation.IsInitialized;
            offlineSimulation.IsInError = simulation.IsInError;
            offlineSimulation.ErrorMessage = simulation.ErrorMessage;
            offlineSimulation.IsSimulated = simulation.IsSimulated;
            repository.SaveChanges();
        }

        /// <inheritdoc />
        public IEnumerable<ConfigurationVersion> GetVersions()
        {
            // Returns a freshly queried array of all versions.
            lock (versionsLock)
            {
                return GetConfigurationVersionsWithoutCache(configurationVersionManager,
                    new ConfigurationVersionCriteria());
            }
        }

        /// <inheritdoc />
        public ConfigurationVersion GetVersion(int versionId)
        {
            var criteria = new ConfigurationVersionCriteria
            {
                VersionId = versionId
            };
            lock (versionsLock)
            {
                // FirstOrDefault gives null for an unknown id, and callers throughout this class
                // check for that null.
                return GetConfigurationVersionsWithoutCache(configurationVersionManager, criteria).FirstOrDefault();
            }
        }

        /// <inheritdoc />
        public List<EntityInfo> GetSimulationTemplates(int versionId)
        {
            ConfigurationVersion configurationVersion = GetVersion(versionId);
            // An unknown version gives an empty list, not null.
            if (configurationVersion == null)
            {
                return new List<EntityInfo>();
            }

            var criteria = new SimulationTemplateCriteria(configurationVersion);
            // Each template is wrapped together with the model metadata for display.
            return simulationTemplateManager.Get(criteria)
                .Select(entity => new EntityInfo(entity, modelMetadata)).ToList();
        }

        /// <inheritdoc />
        public SimulationTemplate GetSimulationTemplate(int versionId, Guid id)
        {
            ConfigurationVersion configurationVersion = GetVersion(versionId);
            // Null when the version is unknown or when no template has this id.
            return configurationVersion != null ? GetSimulationTemplate(id, configurationVersion) : null;
        }

        /// <summary>
        /// Matches by id within the version's templates and throws if more than one template has
        /// the id.
        /// </summary>
        private SimulationTemplate GetSimulationTemplate(Guid id, ConfigurationVersion configurationVersion)
        {
            var criteria = new SimulationTemplateCriteria(configurationVersion);
            return simulationTemplateManager.Get(criteria).SingleOrDefault(template => template.Id == id);
        }

        /// <inheritdoc />
        public InfluxSimulationCreationInformations GetCreationInformations(int versionId)
        {
            // When the version is unknown, Version is null and Templates is an empty list.
            var infos = new InfluxSimulationCreationInformations();
            ConfigurationVersion configurationVersion = GetVersion(versionId);
            infos.Version = configurationVersion;
            infos.Templates = GetSimulationTemplates(versionId);

            return infos;
        }

        public IReadOnlyCollection<Rainfall> GetProjectRainfalls(int versionId)
        {
            // Rain projects come back sorted by Name from GetEntities; each id is turned into a
            // string and tagged as a Project rainfall.
            return this.GetEntities<RainProject>(versionId)
                .Select(rp => new Rainfall
                {
                    Name = rp.Name,
                    Id = rp.Id.ToString(),
                    Type = RainfallType.Project
                }).ToArray();
        }

        /// <inheritdoc />
        public IReadOnlyCollection<HydraulicEventDefinitionBase> GetAllDefinitions(
            ConfigurationVersion configurationVersion)
        {
            // A null version gives an empty array instead of a repository lookup.
            if (configurationVersion is null)
            {
                return Array.Empty<HydraulicEventDefinitionBase>();
            }

            // ToArray materializes the entities into the returned array.
            return GetEntitiesWithMetadata<HydraulicEventDefinitionBase>(configurationVersion.Id).ToArray();
        }

        /// <summary>
        /// Same pattern as GetAllDefinitions, applied to areas.
        /// </summary>
        public IReadOnlyCollection<Entities.Area> GetAreas(ConfigurationVersion configurationVersion)
        {
            if (configurationVersion is null)
            {
                return Array.Empty<Entities.Area>();
            }

            return GetEntitiesWithMetadata<Entities.Area>(configurationVersion.Id).ToArray();
        }

        /// <inheritdoc />
        public IEnumerable<DataEditForm> GetDataEditForms(int simulationId)
        {
            // As an iterator, this method runs the simulation and template lookups only when
            // enumeration starts. A missing simulation or one without a template yields nothing.
            OfflineSimulation? simulation = GetSimulation(simulationId);
            if (simulation?.SimulationTemplateId == null)
            {
                yield break;
            }

            using IConfigurationRepository configurationRepository = GetConfigurationRepository(simulation.ConfigurationVersionId);
            SimulationTemplate? template =
                configurationRepository?.Get<SimulationTemplate>(simulation.SimulationTemplateId.Value);
            // The template's references are loaded before the null check; the null-conditional
            // call skips this when the template or the repository is null.
            template?.LoadEntityReferencesFromRepository(configurationRepository);
            if (template == null)
            {
                yield break;
            }

            foreach (DataEditForm dataEditForm in template.OfflineEditForms)
            {
                // Each form's references are loaded from the same repository just before it is
                // yielded.
                dataEditForm.LoadEntityReferencesFromRepository(configurationRepository);
                yield return dataEditForm;
            }
        }

        /// <summary>
        /// When the manager is the concrete ConfigurationVersionManager, its non-public static
        /// DisableCache property is set to true around the query. For any other implementation the
        /// property stays null and the query runs unchanged.
        /// </summary>
        private static ConfigurationVersion[] GetConfigurationVersionsWithoutCache(
            IConfigurationVersionManager configurationVersionManager, ConfigurationVersionCriteria criteria)
        {
            PropertyInfo disableCacheProperty = null;
            if (configurationVersionManager is ConfigurationVersionManager)
            {
                disableCacheProperty =
                    typeof(ConfigurationVersionManager).GetProperty("DisableCache",
                        BindingFlags.NonPublic | BindingFlags.Static);
            }

            // The property is static, so the target passed to SetValue is ignored. After the query
            // the flag is set to false whatever its earlier value was.
            disableCacheProperty?.SetValue(configurationVersionManager, true);
            ConfigurationVersion[]? versions = configurationVersionManager.Get(criteria);
            disableCacheProperty?.SetValue(configurationVersionManager, false);
            return versions;
        }

        private IOfflineSimulationRepositoryContext CreateDataContext()
        {
            // A registered context type takes precedence over the connection-string context.
            if (innerRepositoryType != null)
            {
                return (IOfflineSimulationRepositoryContext)Activator.CreateInstance(innerRepositoryType);
            }

            return new OfflineSimulationRepositoryContext(ConnectionStringName, configuration);
        }

        private IEnumerable<TEntityType> GetEntitiesWithMetadata<TEntityType>(int versionId)
            where TEntityType : IEntityBase
        {
            using IConfigurationRepository configurationRepository = GetConfigurationRepository(versionId);
            // An unknown version yields an empty sequence instead of a repository query.
            return configurationRepository == null
                ? Enumerable.Empty<TEntityType>()
                : configurationRepository.GetEntities<TEntityType>(modelMetadata);
        }

        private IEnumerable<T> GetEntities<T>(int versionId) where T : IEntityBase
        {
            using IConfigurationRepository configurationRepository = GetConfigurationRepository(versionId);
            if (configurationRepository == null)
            {
                return new List<T>();
            }

            // The criteria restrict the query to objects of type T, and the results are cast and
            // sorted by Name.
            var criteria = new ObjectCriteria();
            criteria.Types.Add(typeof(T));
            return configurationRepository.Get(criteria).Cast<T>().OrderBy(entity => entity.Name);
        }

        /// <summary>
        /// Returns null for an unknown version, and every caller treats that null as "no results".
        /// </summary>
        private IConfigurationRepository GetConfigurationRepository(int versionId)
        {
            ConfigurationVersion configurationVersion = GetVersion(versionId);
            if (configurationVersion == null)
            {
                return null;
            }

            return executionRepositoriesFactory.CreateConfigurationRepository(configurationVersion);
        }

        private OfflineSimulation SetLock(int id, bool isLocked)
        {
            using IOfflineSimulationRepositoryContext repository = CreateDataContext();
            // Single throws when no row has this id, unlike GetSimulation, which returns null.
            InfluxOfflineSimulationDatabase simulation = repository.InfluxOfflineSimulation
                .Include(e => e.Simulation)
                .Single(item => item.SimulationId == id);
            simulation.IsLocked = isLocked;
            repository.SaveChanges();
            ConfigurationVersion? configurationVersion = GetVersion(simulation.Simulation.ConfigurationVersionId);
            return ConvertSimulation(simulation, configurationVersion?.Name);
        }

        /// <summary>
        /// Returns null for null input. Dates are only tagged as UTC with SpecifyKind, not
        /// converted, so stored values are taken to be UTC already. Null rainfalls become an empty
        /// array.
        /// </summary>
        private OfflineSimulation ConvertSimulation(InfluxOfflineSimulationDatabase simulationDb,
            string? configurationVersionName)
        {
            if (simulationDb == null)
            {
                return null;
            }

            var offlineSimulation = new OfflineSimulation
            {
                ConfigurationVersionId = simulationDb.Simulation.ConfigurationVersionId,
                ConfigurationVersionName = configurationVersionName,
                Start = DateTime.SpecifyKind(simulationDb.StartDate, DateTimeKind.Utc),
                End = DateTime.SpecifyKind(simulationDb.EndDate, DateTimeKind.Utc),
                CreationDate = DateTime.SpecifyKind(simulationDb.CreationDate, DateTimeKind.Utc),
                Id = simulationDb.SimulationId,
                Name = simulationDb.Simulation.Name,
                IsArchived = simulationDb.IsArchived,
                IsLocked = simulationDb.IsLocked,
                IsInitialized = simulationDb.IsInitialized,
                IsInError = simulationDb.IsInError,
                ErrorMessage = simulationDb.ErrorMessage,
                IsSimulated = simulationDb.IsSimulated,
                SimulationTemplateId = simulationDb.TemplateId,
                Deleted = simulationDb.Deleted,
                Description = simulationDb.Description,
                SimulationType = simulationDb.SimulationType,
                HydraulicEventId = simulationDb.HydraulicEventId,
                ReferenceRainfall = simulationDb.ReferenceRainfall,
                Rainfalls = simulationDb.Rainfalls?.ToArray() ?? Array.Empty<SimulationRainfall>()
            };

            return offlineSimulation;
        }

        /// <summary>
        /// GetVersion(...).Name is read without a null check, so the simulation's version must
        /// exist.
        /// </summary>
        private OfflineSimulation ConvertSimulation(Simulation simulation)
        {
            return new OfflineSimulation
            {
                ConfigurationVersionId = simulation.VersionId,
                ConfigurationVersionName = GetVersion(simulation.VersionId).Name,
                Id = simulation.Id,
                Name = simulation.Name,
            };
        }

        /// <summary>
        /// Indexes versions by id for repeated lookups within one GetAllSimulations enumeration.
        /// </summary>
        private class ConfigurationVersionCache
        {
            private readonly Dictionary<int, ConfigurationVersion> cache = new Dictionary<int, ConfigurationVersion>();

            public ConfigurationVersionCache(IEnumerable<ConfigurationVersion> configurationVersions)
            {
                foreach (ConfigurationVersion configurationVersion in configurationVersions)
                {
                    // TryAdd keeps the first version seen for a duplicated id and skips later ones
                    // without throwing.
                    cache.TryAdd(configurationVersion.Id, configurationVersion);
                }
            }

            public ConfigurationVersion? Get(int configurationVersionId)
            {
                // An id not in the cache gives null instead of throwing.
                if (cache.TryGetValue(configurationVersionId, out ConfigurationVersion configurationVersion))
                {
                    return configurationVersion;
                }

                return null;
            }
        }
    }
}
