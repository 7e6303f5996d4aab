/*
 * Immutable settings for one offline run: simulation id, TCP port, mode, base path and an optional
 * end time. It also gives the data container name derived from the simulation id.
 */
using System;
using FendaVia.Em2s;

namespace FendaVia.Influx.OfflineSimulation
{
    public class OfflineEm2sApplicationOptions
    {
        /// <summary>
        /// This overload uses an empty base path and the current UTC time as the simulation end
        /// time.
        /// </summary>
        public OfflineEm2sApplicationOptions(int simulationId, int versionId, int tcpPort, OfflineEm2sApplicationMode mode) : this(simulationId, tcpPort, mode, 
            string.Empty, DateTime.UtcNow)
        {
        }

        public OfflineEm2sApplicationOptions(int simulationId, int tcpPort, OfflineEm2sApplicationMode mode, 
            string basePath, DateTime? simulationEndTime)
        {
            ValidationHelper.IsUtcDateTime(simulationEndTime);

            SimulationId = simulationId;
            TcpPort = tcpPort;
            Mode = mode;
            BasePath = basePath;
            SimulationEndTime = simulationEndTime;
        }

        public int SimulationId { get; }

        public int TcpPort { get; }
        
        public string BasePath { get; }

        public OfflineEm2sApplicationMode Mode { get; }

        public DateTime? SimulationEndTime { get; }

        /// <summary>
        /// For SimulationId 7 this gives OfflineSimulation_7.
        /// </summary>
        public string DataContainerName => SimulationHelper.BuildContainerName(SimulationId);
    }
}
