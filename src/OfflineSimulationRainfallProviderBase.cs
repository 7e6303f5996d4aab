using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation;

/// <summary>
/// Provides base functionalities for handling rainfall data in offline simulations.
/// </summary>
internal abstract class OfflineSimulationRainfallProviderBase : IOfflineSimulationRainfallProvider
{
    /// <summary>
    /// Gets the type of rainfall handled by this provider.
    /// </summary>
    public abstract RainfallType HandledType { get; }

    /// <summary>
    /// Retrieves rainfall data asynchronously based on the simulation and rainfall configuration.
    /// </summary>
    /// <param name="context">The simulation context.</param>
    /// <param name="simulation">The simulation details.</param>
    /// <param name="simulationRainfall">The rainfall configuration for the simulation.</param>
    /// <returns>A collection of time series data samples representing the rainfall data.</returns>
    /// <exception cref="ArgumentException">Thrown when the rainfall identifier is invalid or the rainfall cannot be found.</exception>
    protected abstract Task<IReadOnlyCollection<ITimeSeriesDataSamples>> GetRainfallDataAsync(OfflineSimulationContext context, OfflineSimulation simulation, SimulationRainfall simulationRainfall);

    /// <summary>
    /// Provides rainfall data for a specific simulation based on the given context and configuration.
    /// </summary>
    /// <param name="context">The simulation context to which this rainfall is associated.</param>
    /// <param name="simulation">The simulation details.</param>
    /// <param name="simulationRainfall">The rainfall data for the simulation.</param>
    /// <returns>A task that returns a collection of time-series data samples for the simulation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="context"/> or <paramref name="simulationRainfall"/> is null.</exception>
    /// <exception cref="NotSupportedException">Thrown when the type of rainfall is not supported.</exception>
    public async Task<IReadOnlyCollection<ITimeSeriesDataSamples>> ProvideAsync(OfflineSimulationContext context,
        OfflineSimulation simulation, SimulationRainfall simulationRainfall)
    {
        // Only context and rainfall are checked; simulation is passed through unchecked.
        ValidationHelper.IsNotNull(context);
        ValidationHelper.IsNotNull(simulationRainfall);

        // Verify the rainfall type is supported
        if (simulationRainfall.Rainfall.Type != HandledType)
        {
            // A provider serves only the single rainfall type it declares in HandledType.
            throw new NotSupportedException($"Simulation rainfall ({simulationRainfall.Rainfall.Id}) is of type '{simulationRainfall.Rainfall.Type}'" +
                                            $" but is expected to be of type '{HandledType}'");
        }

        // Retrieve the rainfall data
        return await GetRainfallDataAsync(context, simulation, simulationRainfall);
    }

    /// <summary>
    /// The areas come back as an array, so they are fully read before the repository is disposed.
    /// </summary>
    protected IEnumerable<RainArea> GetSimulationRainAreas(OfflineSimulationContext context, OfflineSimulation simulation)
    {
        using var repository = context.CreateConfigurationRepository(simulation.ConfigurationVersionId);
        return repository.GetEntities<RainArea>(context.ModelMetadata);
    }
}
