/*
 * Builds the time-navigation and display settings sent to a client, either from the loaded entity
 * model and simulation or as a bare default. CreateFromCurrent reads the GuiSettings singleton,
 * asks the offline simulation configuration service for its URL, and takes the chart window flag
 * from the instance configuration. It then branches on whether the simulation is online. Online,
 * the time window opens five years before now and has no end. Offline, the window, name and
 * current time all come from the simulation. CreateDefault needs no store and gives a one-second
 * window ending at the current time.
 */
namespace FendaVia.Influx.WebApi
{
    using System.Runtime.Serialization;
    using FendaVia.Em2s;
    using FendaVia.Em2s.Execution;
    using FendaVia.Influx.ApplicationConfiguration;
    using FendaVia.Influx.Execution;
    using FendaVia.Influx.OfflineSimulation;
    using FendaVia.Influx.WebApi;

    public class ApplicationExecutionConfiguration
    {
        [DataMember]
        public bool IsOfflineSimulation { get; set; }

        [DataMember]
        public DateTime SimulationStartTime { get; set; }

        [DataMember]
        public DateTime? SimulationEndTime { get; set; }

        [DataMember]
        public string? SimulationName { get; set; }

        [DataMember]
        public DateTime CurrentTime { get; set; }

        [DataMember]
        public TimeSpan NavigationFutureMaximumOffset { get; set; }

        [DataMember]
        public TimeSpan TimeSliderSmallChange { get; set; }

        [DataMember]
        public TimeSpan TimeSliderLargeChange { get; set; }

        [DataMember]
        public TimeSpan TimeSliderHugeChange { get; set; }

        [DataMember]
        public bool DisplayAsClosingPercentage { get; set; }

        [DataMember]
        public bool DisplayPositionDataOnValveScheme { get; set; }

        [DataMember]
        public bool EnableChartWindow { get; set; }

        [DataMember]
        public string? OperatingModeColorScaleIdentifier { get; set; }

        [DataMember]
        public bool DisplayCurrentValueInLegend { get; set; }

        [DataMember]
        public string? OfflineSimulationUrl { get; set; }

        [DataMember]
        public string? TimeZone { get; set; }

        public static ApplicationExecutionConfiguration CreateFromCurrent(
            IEntityStore entityStore,
            InfluxExecutionSimulation simulation,
            InfluxApplicationInstanceConfiguration influxApplicationInstanceConfiguration)
        {
            // With no entities or no simulation, an instance with every property at its type
            // default is returned: false flags, DateTime.MinValue times, zero spans and null
            // strings. No store service is touched.
            if (entityStore.Entities.Count == 0 || simulation == null)
            {
                return new ApplicationExecutionConfiguration();
            }

            var result = new ApplicationExecutionConfiguration();
            // Read once, so the rounded CurrentTime and the online start time are derived from the
            // same instant.
            var now = DateTimeHelper.UtcNowInSeconds;
            var guiSettings = entityStore.GetSingleton<GuiSettings>();

            result.TimeSliderHugeChange = guiSettings.TimeSliderHugeChange;
            result.TimeSliderLargeChange = guiSettings.TimeSliderLargeChange;
            result.TimeSliderSmallChange = guiSettings.TimeSliderSmallChange;
            // This depends on TimeSliderSmallChange having been assigned just above. Moving this
            // line before that assignment would pass a zero span to DateTimeHelper.Round.
            result.CurrentTime = DateTimeHelper.Round(now, result.TimeSliderSmallChange);
            result.NavigationFutureMaximumOffset = guiSettings.NavigationFutureMaximumOffset;
            result.DisplayAsClosingPercentage = guiSettings.DisplayAsClosingPercentage;

            // When no operating mode color scale is configured, the identifier stays null instead
            // of throwing.
            result.OperatingModeColorScaleIdentifier = guiSettings.OperatingModeColorScale?.ColorIdentifier;

            result.DisplayPositionDataOnValveScheme = guiSettings.DisplayPositionDataOnValveScheme;
            
            var offlineSimulationConfigurationManager = entityStore.GetService<IOfflineSimulationConfigurationManager>();
            result.OfflineSimulationUrl = offlineSimulationConfigurationManager.GetOfflineSimulationUrl();
            result.EnableChartWindow = influxApplicationInstanceConfiguration.EnableChartWindow;
            result.DisplayCurrentValueInLegend = guiSettings.DisplayCurrentValueInLegend;

            // In the online case SimulationEndTime stays null and CurrentTime keeps the rounded
            // value of now.
            if (simulation.IsOnline)
            {
                result.IsOfflineSimulation = false;
                result.SimulationStartTime = now.AddYears(-5);
            }
            else
            {
                result.IsOfflineSimulation = true;
                result.SimulationStartTime = simulation.StartTime;
                result.SimulationEndTime = simulation.EndTime;
                result.SimulationName = simulation.Name;
                // Replaces the rounded now set earlier, so an offline client opens at the
                // simulation's last instant.
                result.CurrentTime = simulation.EndTime;
            }

            return result;
        }

        /// <summary>
        /// The start is one second before the current time and the end is the current time, which
        /// gives a minimal non-empty window for the online case.
        /// </summary>
        public static ApplicationExecutionConfiguration CreateDefault()
        {
            return new ApplicationExecutionConfiguration()
            {
                CurrentTime = DateTimeHelper.UtcNowInSeconds,
                SimulationStartTime = DateTimeHelper.UtcNowInSeconds.AddSeconds(-1),
                SimulationEndTime = DateTimeHelper.UtcNowInSeconds,
                IsOfflineSimulation = false,
            };
        }
    }
}
