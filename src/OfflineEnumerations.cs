/*
 * Holds the enumerations shared by the offline simulation code: visualization state, application
 * mode, rainfall source and simulation type. Only VisualizationSimulationState carries a converter
 * attribute.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// With Newtonsoft's StringEnumConverter, values are written as their names, for example
    /// "Loading", not as numbers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum VisualizationSimulationState
    {
        Loading,
        Loaded,
        Unloading
    }
    
    public enum OfflineEm2sApplicationMode
    {
        Visualization,
        SimulationRun,
        Initialization
    }

    public enum RainfallType
    {
        Project,
        Real
    }

    public enum SimulationType
    {
        Manual,
        HydraulicEvent
    }
}
