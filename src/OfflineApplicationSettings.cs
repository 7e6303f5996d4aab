namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Application settings for global offline simulation
    /// </summary>
    public class OfflineApplicationSettings
    {
        /// <summary>
        /// Gets or sets the base URL for communicating with the Influx API
        /// </summary>
        public string? InfluxBaseUrl { get; set; }

        /// <summary>
        /// Gets or sets the API key used to access the Influx API
        /// </summary>
        public string? InfluxApiKey { get; set; }

        /// <summary>
        /// Gets or sets the minimum TCP port from which to search for an available TCP port.
        /// </summary>
        public int TcpPortStartRange { get; set; } = 5010;

        /// <summary>
        /// Gets or sets the maximum TCP port from which to search for an available TCP port.
        /// </summary>
        public int TcpPortEndRange { get; set; } = 5050;

        /// <summary>
        /// Maximum of loaded simulations.
        /// </summary>
        public int MaximumLoadedSimulations { get; set; } = 10;

        /// <summary>
        /// Gets or sets the maximum authorized duration(in days) of simulations to be visualized
        /// </summary>
        public double MaximumNumberOfDaysAuthorized { get; set; } = 50;
    }
}
