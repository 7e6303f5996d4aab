using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Represent the result of an action (ex: start calculation, populate).
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SimulationActionResult
    {
        /// <summary>
        /// Readonly fields behind getters make a result unchangeable after construction. A null
        /// message is allowed for both success and failure.
        /// </summary>
        private readonly bool success;
        private readonly string? message;

        /// <summary>
        /// Instantiates a new <see cref="SimulationActionResult"/>.
        /// </summary>
        public SimulationActionResult(bool success, string? message)
        {
            this.success = success;
            this.message = message;
        }

        /// <summary>
        /// Gets a value indicating whether the action is a success.
        /// </summary>
        public bool Success => this.success;

        /// <summary>
        /// Gets a message that represents the result.
        /// </summary>
        public string? Message => this.message;
    }
}
