/*
 * Presents an offline simulation to clients as a flat, read-only object that also carries a table
 * of formatted values and an optional area. Nearly every property reads through to the wrapped
 * OfflineSimulationInfo each time it is read, so later changes to that object show up here. Values
 * is the only settable member. It holds the dictionary reference given to the constructor. The two
 * area properties use null-conditional access, so a null area gives null names rather than an
 * exception.
 */
using FendaVia.Influx.Client;
using FendaVia.Influx.Entities;
using System;
using System.Collections.Generic;

namespace FendaVia.Influx.OfflineSimulation.Controllers.HydraulicEvents
{
    public class ClientOfflineHydraulicEvent
    {
        private readonly OfflineSimulationInfo offlineSimulationInfo;
        private readonly Area area;

        /// <summary>
        /// No argument is checked. A null offlineSimulationInfo is accepted here, and the
        /// NullReferenceException only appears when one of the forwarding properties is read.
        /// </summary>
        public ClientOfflineHydraulicEvent(OfflineSimulationInfo offlineSimulationInfo,
            Dictionary<string, ClientFormattedDoubleValue> values,
            Area area)
        {
            this.offlineSimulationInfo = offlineSimulationInfo;
            Values = values;
            this.area = area;
        }

        public int Id => offlineSimulationInfo.Id;
        public string Name => offlineSimulationInfo.Name;
        public string Description => offlineSimulationInfo.Description;
        public DateTime Start => offlineSimulationInfo.Start;
        public DateTime? End => offlineSimulationInfo.End;
        public bool IsArchived => offlineSimulationInfo.IsArchived;
        public bool IsLocked => offlineSimulationInfo.IsLocked;
        public bool IsInError => offlineSimulationInfo.IsInError;
        public string ErrorMessage => offlineSimulationInfo.ErrorMessage;
        public string SimulationTemplateIdentifier => offlineSimulationInfo.SimulationTemplateIdentifier;
        public string SimulationTemplateName => offlineSimulationInfo.SimulationTemplateName;
        /// <summary>
        /// Reads IsSimulated, the same source as the IsSimulated property below, so the two values
        /// always agree.
        /// </summary>
        public bool CanBeLoadedForVisualization => offlineSimulationInfo.IsSimulated;
        public bool ReferenceRainfall => offlineSimulationInfo.ReferenceRainfall;
        public bool HasRunningOperations => offlineSimulationInfo.HasRunningOperations;
        public string RunningTaskName => offlineSimulationInfo.RunningTaskName;
        public string VisualizationUrl => offlineSimulationInfo.VisualizationUrl;
        public bool IsInitialized => offlineSimulationInfo.IsInitialized;
        public bool Deleted => offlineSimulationInfo.Deleted;
        public bool IsSimulated => offlineSimulationInfo.IsSimulated;
        public int ConfigurationVersionId => offlineSimulationInfo.ConfigurationVersionId;
        public string ConfigurationVersionName => offlineSimulationInfo.ConfigurationVersionName;
        /// <summary>
        /// Typed as IDictionary although the constructor takes a Dictionary, so a setter may later
        /// assign any dictionary implementation.
        /// </summary>
        public IDictionary<string, ClientFormattedDoubleValue> Values { get; set; }
        public string AreaName => area?.Name;
        /// <summary>
        /// GetFullName is only called when area is not null. Otherwise the result is null, the same
        /// as AreaName.
        /// </summary>
        public string AreaFullName => area?.GetFullName();
    }
}
