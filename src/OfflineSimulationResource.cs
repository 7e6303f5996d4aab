/*
 * Gives typed access to localized strings. Each property reads the resource whose key equals its
 * own name, looked up at every access for the current UI culture. A culture change on the thread
 * therefore affects the next read, since this class keeps no string. A key absent from every
 * culture in the fallback chain gives null rather than an exception.
 */
using System.Globalization;
using System.Resources;

namespace FendaVia.Influx.OfflineSimulation
{
    internal static class OfflineSimulationResource
    {
        /// <summary>
        /// Built from the type, so the resources are looked up in its assembly under the type's
        /// full name, FendaVia.Influx.OfflineSimulation.OfflineSimulationResource. Renaming or
        /// moving the class changes that name.
        /// </summary>
        private static readonly ResourceManager ResourceManager = new ResourceManager(typeof(OfflineSimulationResource));

        /// <summary>
        /// nameof ties each key to its property name. Renaming a property changes which resource it
        /// reads, so the resource key must be renamed along with it.
        /// </summary>
        internal static string AddTimeSeries => GetString(nameof(AddTimeSeries));

        internal static string Area => GetString(nameof(Area));

        internal static string ComputingDependencies => GetString(nameof(ComputingDependencies));

        internal static string ComputingFormDependencies => GetString(nameof(ComputingFormDependencies));

        internal static string ComputingRainfallData => GetString(nameof(ComputingRainfallData));

        internal static string CreateSimulation => GetString(nameof(CreateSimulation));

        internal static string DuplicateSimulationArchiveName => GetString(nameof(DuplicateSimulationArchiveName));

        internal static string DuplicateSimulationInvalidPeriod => GetString(nameof(DuplicateSimulationInvalidPeriod));

        internal static string Duplication => GetString(nameof(Duplication));

        internal static string EndDate => GetString(nameof(EndDate));

        internal static string Identifier => GetString(nameof(Identifier));

        internal static string InProgress => GetString(nameof(InProgress));

        internal static string InvalidPeriod => GetString(nameof(InvalidPeriod));

        internal static string LoadingSimulation => GetString(nameof(LoadingSimulation));

        internal static string MaxSimulationInMemoryReached => GetString(nameof(MaxSimulationInMemoryReached));

        internal static string NoPortAvailable => GetString(nameof(NoPortAvailable));

        internal static string SavingScalar => GetString(nameof(SavingScalar));

        internal static string SavingSpatial => GetString(nameof(SavingSpatial));

        internal static string SimulatedDaysExceedLimit => GetString(nameof(SimulatedDaysExceedLimit));

        internal static string SimulatingStep => GetString(nameof(SimulatingStep));

        internal static string Simulation => GetString(nameof(Simulation));

        internal static string SimulationCancelErrorMessage => GetString(nameof(SimulationCancelErrorMessage));

        internal static string SimulationCancelSuccessMessage => GetString(nameof(SimulationCancelSuccessMessage));

        internal static string SimulationRunNotInitializedMessage => GetString(nameof(SimulationRunNotInitializedMessage));

        internal static string SimulationRunPendingMessage => GetString(nameof(SimulationRunPendingMessage));

        internal static string SimulationRunSuccessMessage => GetString(nameof(SimulationRunSuccessMessage));

        internal static string StartDate => GetString(nameof(StartDate));

        internal static string StartingSimulation => GetString(nameof(StartingSimulation));

        internal static string TemplateNotFound => GetString(nameof(TemplateNotFound));

        internal static string TemplateRequired => GetString(nameof(TemplateRequired));

        internal static string TypeNotSupported => GetString(nameof(TypeNotSupported));

        internal static string UnloadingSimulation => GetString(nameof(UnloadingSimulation));

        /// <summary>
        /// ResourceManager falls back from the requested culture to its parent cultures and then to
        /// the neutral resources before giving null.
        /// </summary>
        private static string GetString(string name) => ResourceManager.GetString(name, CultureInfo.CurrentUICulture);
    }
}
