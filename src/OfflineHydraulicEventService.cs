/*
 * Produces the rows and the column layout of a grid of offline hydraulic events. Rows start from
 * the archives returned by the simulation service and receive visualization URLs from the
 * currently loaded simulations. They are then joined with the stored hydraulic events, their
 * areas, and a value dictionary keyed by every definition's value identifiers. Columns are four
 * general ones followed by numeric columns whose field is "Values." plus a value key, which
 * matches a row's dictionary keys. Both paths read definitions and areas for the configuration
 * version chosen by GetConfigurationVersion.
 */
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.HydraulicEvent.Entities;
using FendaVia.Influx.OfflineSimulation.Controllers;
using FendaVia.Influx.OfflineSimulation.Controllers.HydraulicEvents;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Service for managing offline and visualization hydraulic events.
    /// </summary>
    public class OfflineHydraulicEventService : IOfflineHydraulicEventService
    {
        private readonly IOfflineSimulationRepository offlineSimulationRepository;
        private readonly IOfflineSimulationService offlineSimulationService;
        private readonly IVisualizationManager visualizationManager;
        private readonly IHydraulicEventRepository hydraulicEventRepository;
        /// <summary>
        /// Instantiates a new <see cref="OfflineHydraulicEventService" /> instance.
        /// </summary>
        /// <param name="offlineSimulationRepository">Instance of <see cref="IOfflineSimulationRepository" /> who provides access to the local offline simulation database.</param>
        /// <param name="offlineSimulationService">Instance of <see cref="IOfflineSimulationService" /> who handles offline simulation: imports, exports, creation and deletion.</param>
        /// <param name="visualizationManager">Instance of <see cref="IVisualizationManager" /> who handles visualizations.</param>
        /// <param name="hydraulicEventRepository">Instance of <see cref="IHydraulicEventRepository" /> who provides access to local hydraulic events.</param>
        public OfflineHydraulicEventService(IOfflineSimulationRepository offlineSimulationRepository, IOfflineSimulationService offlineSimulationService, IVisualizationManager visualizationManager, IHydraulicEventRepository hydraulicEventRepository)
        {
            this.offlineSimulationRepository = offlineSimulationRepository;
            this.offlineSimulationService = offlineSimulationService;
            this.visualizationManager = visualizationManager;
            this.hydraulicEventRepository = hydraulicEventRepository;
        }

        /// <inheritdoc />
        public IEnumerable<ClientOfflineHydraulicEvent> GetHydraulicEvents(HydraulicEventArchivesRequest request)
        {
            var result = new List<ClientOfflineHydraulicEvent>();
            // ToArray evaluates the query once, so the URL mapping and the loop below work on the
            // same array.
            var hydraulicEvents = offlineSimulationService.GetHydraulicEventArchives(new HydraulicEventArchivesQuery(request)).ToArray();
            VisualizationUrlMapper.MapVisualizationUrl(hydraulicEvents, this.visualizationManager.GetLoadedSimulations());

            // Archives without a HydraulicEventId are left out of the lookup, but they still
            // produce a row further down.
            var hydraulicEventIds = hydraulicEvents.Where(x => x.HydraulicEventId.HasValue).Select(x => x.HydraulicEventId!.Value).ToList();
            var allHydraulicEvents = this.hydraulicEventRepository.GetHydraulicEvents(hydraulicEventIds);
            // Definitions and areas are loaded once for all archives, not once per row.
            var version = this.GetConfigurationVersion();
            var allDefinitions = this.offlineSimulationRepository.GetAllDefinitions(version);
            var allAreas = this.offlineSimulationRepository.GetAreas(version);
            foreach (var hydraulicEventArchive in hydraulicEvents)
            {
                var hydraulicEvent = allHydraulicEvents.FirstOrDefault(x => x.Id == hydraulicEventArchive.HydraulicEventId);
                // An archive whose event is not found still yields a row, with null values and a
                // null area.
                if (hydraulicEvent == null)
                {
                    result.Add(new ClientOfflineHydraulicEvent(hydraulicEventArchive, null, null));
                }
                else
                {
                    // The area is null when none of the loaded areas has the event's AreaId.
                    var relatedArea = allAreas.FirstOrDefault(x => x.Id == hydraulicEvent.AreaId);
                    var values = CreateClientFormattedDoubleValues(hydraulicEvent, allDefinitions);
                    result.Add(new ClientOfflineHydraulicEvent(hydraulicEventArchive, values, relatedArea));
                }
            }

            return result;
        }

        /// <inheritdoc />
        public DataTable GetDataTable()
        {
            var offlineSimulationDataTable = new DataTable();
            var version = this.GetConfigurationVersion();
            var allDefinitions = this.offlineSimulationRepository.GetAllDefinitions(version).ToList();
            AddGeneralHeaderToTable(offlineSimulationDataTable);
            // When there are no definitions, the table holds only the four general columns.
            if (allDefinitions is { Count: > 0 })
            {
                // The order of these three calls fixes the column order: predefined values first,
                // then rain values, then configurable values.
                AddPredefinedDefinitionValuesHeaderToTable(offlineSimulationDataTable, allDefinitions.OfType<PredefinedHydraulicEventDefinition>());
                AddRainDefinitionValuesHeaderToTable(offlineSimulationDataTable, allDefinitions.OfType<HydraulicEventRainDefinition>());
                AddConfigurableDefinitionValuesHeaderToTable(offlineSimulationDataTable, allDefinitions.OfType<ConfigurableDefinition>());
            }

            return offlineSimulationDataTable;
        }

        private static void AddGeneralHeaderToTable(DataTable table)
        {
            table.Columns.Add(new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField(nameof(OfflineSimulationInfo.Id))
                .WithHeaderName(OfflineSimulationResource.Identifier));
            table.Columns.Add(new DatatableColumn()
                .WithType(DatatableColumnType.Text)
                .WithField(nameof(ClientOfflineHydraulicEvent.AreaName))
                .WithHeaderName(OfflineSimulationResource.Area)
                .WithTooltipField(nameof(ClientOfflineHydraulicEvent.AreaFullName)));
            table.Columns.Add(new DatatableColumn()
                .WithType(DatatableColumnType.Date)
                .WithField(nameof(OfflineSimulationInfo.Start))
                .WithHeaderName(OfflineSimulationResource.StartDate));
            table.Columns.Add(new DatatableColumn()
                .WithType(DatatableColumnType.Date)
                .WithField(nameof(OfflineSimulationInfo.End))
                .WithHeaderName(OfflineSimulationResource.EndDate));
        }

        private static void AddPredefinedDefinitionValuesHeaderToTable(DataTable table, IEnumerable<PredefinedHydraulicEventDefinition> predefinedHydraulicEventDefinitions)
        {
            // Predefined definitions are added from the highest Order to the lowest. For example,
            // Orders 1, 3 and 2 give the columns of 3, then 2, then 1.
            foreach (var definition in predefinedHydraulicEventDefinitions.OrderByDescending(d => d.Order))
            {
                AddDefinitionValuesToTable(definition, table);
            }
        }

        private static void AddRainDefinitionValuesHeaderToTable(DataTable table, IEnumerable<HydraulicEventRainDefinition> hydraulicEventRainDefinitions)
        {
            // Only the first rain definition contributes columns, and when there is none no rain
            // column is added.
            var rainDefinition = hydraulicEventRainDefinitions.FirstOrDefault();
            if (rainDefinition is null)
            {
                return;
            }

            AddDefinitionValuesToTable(rainDefinition, table);
        }

        private static void AddConfigurableDefinitionValuesHeaderToTable(DataTable table, IEnumerable<ConfigurableDefinition> configurableDefinitions)
        {
            // Value definitions from all configurable definitions are pooled and sorted by their
            // header text, so columns are not grouped by definition.
            var allValueDefinitions = configurableDefinitions.SelectMany(d => d.GetValueDefinitions()).OrderBy(v => v.Value);
            foreach (var valueKeyItem in allValueDefinitions)
            {
                AddDefinitionValueColumn(table, valueKeyItem);
            }
        }

        private static void AddDefinitionValuesToTable(HydraulicEventDefinitionBase definition, DataTable table)
        {
            foreach (var valueKeyItem in definition.GetValueDefinitions())
            {
                AddDefinitionValueColumn(table, valueKeyItem);
            }
        }

        private static void AddDefinitionValueColumn(DataTable table, KeyValuePair<string, string> valueKeyItem)
        {
            // The field path binds the column to the entry with the same key in a row's Values
            // dictionary. For example, key "Flow" gives field "Values.Flow".
            table.Columns.Add(new DatatableColumn()
                .WithType(DatatableColumnType.Numeric)
                .WithField("Values." + valueKeyItem.Key)
                .WithHeaderName(valueKeyItem.Value));
        }

        private ConfigurationVersion GetConfigurationVersion()
        {
            // This takes the last version in the returned sequence that has an EndDate. If no
            // version has one, the result is null.
            return this.offlineSimulationRepository.GetVersions().LastOrDefault(v => v.EndDate.HasValue);
        }

        private static Dictionary<string, ClientFormattedDoubleValue> CreateClientFormattedDoubleValues(HydraulicEvent hydraulicEvent, IEnumerable<HydraulicEventDefinitionBase> allDefinitions)
        {
            // Every value key of every definition starts with an empty value, so each column has
            // an entry even when the event has no reference value for it.
            var values = new Dictionary<string, ClientFormattedDoubleValue>();
            foreach (var definition in allDefinitions)
            {
                foreach (var valueKeyItem in definition.GetValueDefinitions())
                {
                    // Dictionary.Add throws ArgumentException if two definitions declare the same
                    // key.
                    values.Add(valueKeyItem.Key, ClientFormattedDoubleValue.CreateEmpty());
                }

                // Only reference values that belong to the current definition are applied here,
                // which keeps each definition's values next to the keys it declared.
                var refValues = hydraulicEvent.ReferenceValues.Where(v => v.DefinitionId == definition.Id).ToList();
                foreach (var refValue in refValues)
                {
                    // A reference value overwrites the empty placeholder for its identifier, or
                    // adds a new entry if the definition did not declare that identifier. The
                    // display value fills both formatted arguments.
                    values[refValue.ValueIdentifier] = new ClientFormattedDoubleValue(refValue.ReferenceValue, refValue.ReferenceDisplayValue, refValue.ReferenceDisplayValue);
                }
            }

            return values;
        }
    }
}
