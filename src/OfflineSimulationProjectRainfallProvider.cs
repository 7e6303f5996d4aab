/*
 * Turns a rain project stored in the simulation's configuration into rainfall series for an
 * offline simulation. GetRainfallDataAsync parses the rainfall id as a GUID, loads the RainProject
 * through a configuration repository, and converts the project's manual elements into samples
 * placed at minute offsets from the rainfall start. That one sample sequence is then copied
 * unchanged into every raw rain series, and as a uniform grid into every spatial rain series, of
 * the simulation's configuration version. All work is synchronous, and the results are wrapped in
 * completed tasks.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities.Rain;

namespace FendaVia.Influx.OfflineSimulation;

/// <summary>
/// Represents a provider that supplies rainfall data for offline simulations based on project-defined rainfall.
/// </summary>
internal class OfflineSimulationProjectRainfallProvider : OfflineSimulationRainfallProviderBase
{
    /// <inheritdoc/>
    public override RainfallType HandledType => RainfallType.Project;




    /// <inheritdoc/>
    protected override Task<IReadOnlyCollection<ITimeSeriesDataSamples>> GetRainfallDataAsync(
        OfflineSimulationContext context,
        OfflineSimulation simulation,
        SimulationRainfall simulationRainfall)
    {
        // The id must be a GUID string. A non-GUID id fails here, before any repository is opened.
        if (!Guid.TryParse(simulationRainfall.Rainfall.Id, out Guid rainProjectId))
        {
            throw new ArgumentException($"Bad rain project identifier format ('{simulationRainfall.Rainfall.Id}'), GUID expected");
        }

#pragma warning disable CS8629 // Nullable value type may be null.
        var rainProject = GetProjectRain(context, simulation, rainProjectId);
        if (rainProject is null)
        {
            // A null entity from the repository becomes an ArgumentException, the same exception
            // type used for a bad id format.
            throw new ArgumentException($"Rain project ({rainProjectId}) not found");
        }

        // The returned sequence is lazy, so Any and each builder below evaluate the filters again
        // over the project elements.
        var rainSamples = BuildSamplesFromRainProject(simulationRainfall.Start, simulationRainfall.End, rainProject);
        // With no samples, the raw and spatial series are never looked up and an empty collection
        // is returned.
        if (!rainSamples.Any())
        {
            return Task.FromResult<IReadOnlyCollection<ITimeSeriesDataSamples>>(Array.Empty<ITimeSeriesDataSamples>());
        }

        var rainTimeSeriesDataSamples = new List<ITimeSeriesDataSamples>();
        // Raw series are added before spatial series, and both use the same sample sequence.
        rainTimeSeriesDataSamples.AddRange(BuildRawRainTimeSeriesDataSamples(context, simulation, rainSamples));
        rainTimeSeriesDataSamples.AddRange(BuildSpatialTimeSeriesDataSamples(context, simulation, rainSamples));
        return Task.FromResult<IReadOnlyCollection<ITimeSeriesDataSamples>>(rainTimeSeriesDataSamples.ToReadOnlyCollection());
#pragma warning restore CS8629 // Nullable value type may be null.
    }




    private static IEnumerable<ITimeSeriesDataSamples> BuildRawRainTimeSeriesDataSamples(
        OfflineSimulationContext context,
        OfflineSimulation simulation,
        IEnumerable<DataSample<double>> samples)
    {
        // Every raw rain series of the configuration gets identical samples, so all raw series
        // carry the same project rainfall.
        var rawRainTimeSeriesList = OfflineRawRainHelper.GetRawRainTimeSeries(context, simulation.ConfigurationVersionId);
        foreach (var rawRainTimeSeries in rawRainTimeSeriesList)
        {
            yield return new TimeSeriesDataSamples<double>(rawRainTimeSeries, samples);
        }
    }

    private static IEnumerable<ITimeSeriesDataSamples> BuildSpatialTimeSeriesDataSamples(
        OfflineSimulationContext context,
        OfflineSimulation simulation,
        IEnumerable<DataSample<double>> samples)
    {
        var spatialTimeSeriesList = OfflineRawRainHelper.GetSpatialRainTimeSeries(context, simulation.ConfigurationVersionId);
        foreach (var spatialRainfallTimeserie in spatialTimeSeriesList)
        {
            // Only a SpatialGridInflux supplies the dimensions and cells needed below. Any other
            // grid throws while AddRange enumerates, so no partial result is returned.
            if (spatialRainfallTimeserie.SpatialGrid is not Influx.Spatial.SpatialGridInflux influxGrid)
            {
                throw new NotSupportedException($"the grid associated with {spatialRainfallTimeserie.Id} is not properly defined");
            }

            var spatialSamples = new List<DataSample<SpatialField>>();

            // Invalid or missing samples are dropped for spatial fields only; the raw series keep
            // them.
            var sourceSamples = samples.Where(sample => sample.IsValidAndNotMissing());
            foreach (var sample in sourceSamples)
            {
                // A new field is built for each sample. Only the grid's listed cells receive the
                // value; any other position keeps the field's initial value.
                var spatialData = new SpatialField(influxGrid.Columns, influxGrid.Rows);
                foreach (var cell in influxGrid.Cells)
                {
                    spatialData[cell.Column, cell.Row] = sample.Value;
                }

                var timeSample = DataSampleHelper.CreateRaw(sample.Time, spatialData, true);
                spatialSamples.Add(timeSample);
            }

            yield return new TimeSeriesDataSamples<SpatialField>(spatialRainfallTimeserie, spatialSamples);
        }
    }

    /// <summary>
    /// Builds a collection of <see cref="DataSample{T}"/> from the rainfall configuration of a rain project.
    /// </summary>
    /// <param name="startTime">The simulation start time.</param>
    /// <param name="endTime">The simulation end time.</param>
    /// <param name="rainProject">The <see cref="RainProject"/> containing rainfall configuration.</param>
    /// <returns>An <see cref="IEnumerable{DataSample}"/> representing the rainfall data during the simulation period.</returns>
    private static IEnumerable<DataSample<double>> BuildSamplesFromRainProject(
        DateTime startTime,
        DateTime? endTime,
        RainProject rainProject)
    {
        // DurationMinutes is used as an offset from the start, not as a length. For example, start
        // 10:00 with an element of 30 minutes at 5 mm/h gives a sample at 10:30 with value 5.
        // Negative offsets are dropped.
        var rainElements = rainProject.ManualProjectEntityRainfall.ManualProjectEntityRainfallElements
            .Where(element => element.DurationMinutes >= 0);

        // A null end leaves no upper bound. With start 10:00 and end 11:00, the period is 60
        // minutes, so an offset of 60 is kept (inclusive) and 90 is dropped.
        if (endTime is not null)
        {
            var simulationPeriod = endTime.Value - startTime;
            rainElements = rainElements.Where(element => element.DurationMinutes <= simulationPeriod.TotalMinutes);
        }

        return rainElements.Select(e =>
            DataSampleHelper.CreateRaw(startTime.AddMinutes(e.DurationMinutes), e.ValueMillimetersPerHour));
    }

    /// <summary>
    /// Gets a rain project from the configuration version of the simulation.
    /// </summary>
    /// <param name="context">The simulation context.</param>
    /// <param name="simulation">The simulation whose configuration holds the rain project.</param>
    /// <param name="rainProjectId">The identifier of the rain project.</param>
    /// <returns>The <see cref="RainProject"/>, or <c>null</c> if it is not found.</returns>

    private RainProject? GetProjectRain(OfflineSimulationContext context, OfflineSimulation simulation, Guid rainProjectId)
    {
        // The repository is disposed as soon as this method returns, after the entity has been
        // fetched.
        using var repository = context.CreateConfigurationRepository(simulation.ConfigurationVersionId);
        return repository.GetEntity<RainProject>(rainProjectId, context.ModelMetadata);
    }
}
