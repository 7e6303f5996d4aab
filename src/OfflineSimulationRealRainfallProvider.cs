using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation;

/// <summary>
/// Represents a provider for handling real rainfall scenarios in offline simulations.
/// </summary>
/// <remarks>
/// This provider is responsible for managing and retrieving rainfall data specifically for simulations involving real-world rainfall conditions.
/// It extends the base functionality provided by <see cref="OfflineSimulationRainfallProviderBase"/> to handle specific requirements of real rainfall scenarios.
/// </remarks>
internal class OfflineSimulationRealRainfallProvider : OfflineSimulationRainfallProviderBase
{
    /// <inheritdoc/>
    public override RainfallType HandledType => RainfallType.Real;

    /// <inheritdoc/>
    protected override async Task<IReadOnlyCollection<ITimeSeriesDataSamples>> GetRainfallDataAsync(
        OfflineSimulationContext context,
        OfflineSimulation simulation,
        SimulationRainfall simulationRainfall)
    {
        // Raw rain series are paired by rain area id between archive and simulation. Spatial
        // series are paired by series id. Raw results come first in the returned collection.
        ValidationHelper.IsNotNull(context);
        ValidationHelper.IsNotNull(simulationRainfall);

        var archive = GetRainfallArchive(context, simulationRainfall);

        var source = GetSimulationRainAreas(context, archive).ToList();
        var target = GetSimulationRainAreas(context, simulation).ToList();
        var matchingAreas = GetMatchingRainAreas(context, source, target);

        var results = new List<ITimeSeriesDataSamples>();
        results.AddRange(await GetRawRainTimeSeriesDataSamplesAsync(context, archive, simulation, matchingAreas, simulationRainfall).ConfigureAwait(false));
        results.AddRange(await GetSpatialTimeSeriesDataSamplesAsync(context, archive, simulation, simulationRainfall).ConfigureAwait(false));

        return results.ToReadOnlyCollection();
    }

    /// <summary>
    /// Retrieves a simulation configuration archive based on the provided rainfall data.
    /// </summary>
    /// <param name="context">The <see cref="OfflineSimulationContext"/> associated with the simulation.</param>
    /// <param name="simulationRainfall">The rainfall associated with an offline simulation, specifying the rain archive and related metadata.</param>
    /// <returns>A <see cref="OfflineSimulation" /> representing the simulation archive where the rainfall data is stored.</returns>
    /// <exception cref="NotSupportedException">Thrown when the simulation is not archived.</exception>
    /// <exception cref="NotFoundException">
    /// Thrown when the simulation archive and/or the simulation of the archive cannot be found.
    /// This typically indicates missing or invalid simulation data.
    /// </exception>
    /// <exception cref="ArgumentException">Thrown when the identifier is not a valid integer.</exception>
    private OfflineSimulation GetRainfallArchive(OfflineSimulationContext context, SimulationRainfall simulationRainfall)
    {
        // A real rainfall id holds the archive simulation id as text. For example, "42" loads
        // simulation 42, and a non-numeric id throws ArgumentException.
        var archiveId = simulationRainfall.Rainfall.Id;
        if (int.TryParse(archiveId, out var archiveIdInt))
        {
            var archive = context.Repository.GetSimulation(archiveIdInt)
                          ?? throw new NotFoundException($"Offline simulation archive ({archiveIdInt})");
            // Only a simulation flagged IsArchived can serve as a real rain source.
            if (archive is not { IsArchived: true })
                throw new NotSupportedException($"Offline simulation ({archiveIdInt}) is not an archive");

            return archive;
        }

        throw new ArgumentException($"Bad real rain identifier format ('{archiveId}'), integer expected");
    }

    /// <summary>
    /// Matches <see cref="RainArea"/> instances from a source collection with instances from a target collection based on their identifiers.
    /// </summary>
    /// <param name="context">The simulation context used for logging.</param>
    /// <param name="source">The collection of source rain areas to be matched.</param>
    /// <param name="target">The collection of target rain areas to match against the source.</param>
    /// <returns>A list of matched <see cref="RainArea"/> pairs.</returns>
    private IList<MatchingRainArea> GetMatchingRainAreas(OfflineSimulationContext context, IEnumerable<RainArea> source, IEnumerable<RainArea> target)
    {
        // ToDictionary throws ArgumentException if either side holds two areas with the same Id.
        var sourceById = source.ToDictionary(x => x.Id);
        var targetById = target.ToDictionary(x => x.Id);

        // Areas present on only one side are dropped without notice, apart from the log below.
        var matchingAreas = sourceById.Where(s => targetById.ContainsKey(s.Key))
            .Select(s => new MatchingRainArea(s.Value, targetById[s.Key])).ToList();

        if (matchingAreas.Count == 0)
        {
            context.Logger.LogInformation("No matching area found between archive and simulation");
        }
        else
        {
            context.Logger.LogInformation("Matching areas:");
            matchingAreas.ForEach(a => context.Logger.LogInformation($" - {a.Source.Name} ({a.Source.Id})"));
        }

        return matchingAreas;
    }

    private async Task<IReadOnlyCollection<ITimeSeriesDataSamples>> GetRawRainTimeSeriesDataSamplesAsync(
        OfflineSimulationContext context,
        OfflineSimulation archive,
        OfflineSimulation simulation,
        IEnumerable<MatchingRainArea> matchingAreas,
        SimulationRainfall simulationRainfall)
    {
        var timeSeriesDataSamples = new List<ITimeSeriesDataSamples>();
        foreach (var matchingRainArea in matchingAreas)
        {
            var sourceRawRainTimeSeries = OfflineRawRainHelper.GetRawRainTimeSeries(context, matchingRainArea.Source, archive.ConfigurationVersionId);
            var targetRawRainTimeSeries = OfflineRawRainHelper.GetRawRainTimeSeries(context, matchingRainArea.Target, simulation.ConfigurationVersionId);

            // An area is skipped when either the archive or the simulation has no raw rain series
            // for it.
            if (sourceRawRainTimeSeries is null || targetRawRainTimeSeries is null)
            {
                continue;
            }

            // Samples are read from the archive's container, not the simulation's. Neither the
            // container nor the query depends on the area, so both are the same on every pass.
            var containerName = SimulationConfiguration.GetDataContainerName(archive.Id);
            var timeSeriesDataContainer = await context.TimeSeriesDataContainerManager.GetAsync(containerName);

            var query = GetArchiveIntervalQuery(archive, simulationRainfall);
            var sourceSamples = await sourceRawRainTimeSeries.GetDataSamplesAsync(query, timeSeriesDataContainer);

            var rainSamples = this.TranslateSamplesToSimulation(sourceSamples, archive, simulationRainfall);

            // ToList forces the lazy translation here, so the stored list is already shifted and
            // filtered.
            timeSeriesDataSamples.Add(
                new TimeSeriesDataSamples<double>(targetRawRainTimeSeries, rainSamples.ToList()));

        }

        return timeSeriesDataSamples.ToReadOnlyCollection();
    }

    private async Task<IReadOnlyCollection<ITimeSeriesDataSamples>> GetSpatialTimeSeriesDataSamplesAsync(OfflineSimulationContext context,
        OfflineSimulation archive, OfflineSimulation simulation, SimulationRainfall simulationRainfall)
    {
        var timeSeriesDataSamples = new List<ITimeSeriesDataSamples>();

        var spatialTimeSeries = OfflineRawRainHelper.GetSpatialRainTimeSeries(context, archive.ConfigurationVersionId);
        var simulationSpatialTimeSeries = OfflineRawRainHelper.GetSpatialRainTimeSeries(context, simulation.ConfigurationVersionId);

        foreach (var archiveSpatialTimeSerie in spatialTimeSeries)
        {
            // SingleOrDefault throws if the simulation has two spatial series with the same id. An
            // archive series with no counterpart is skipped.
            var matchingSimulationSpatialSerie = simulationSpatialTimeSeries
                .SingleOrDefault(series => series.Id == archiveSpatialTimeSerie.Id);
            if (matchingSimulationSpatialSerie is null)
            {
                continue;
            }

            var containerName = SimulationConfiguration.GetDataContainerName(archive.Id);
            var timeSeriesDataContainer = await context.TimeSeriesDataContainerManager.GetAsync(containerName);

            var query = GetArchiveIntervalQuery(archive, simulationRainfall);
            var sourceSamples = await archiveSpatialTimeSerie.GetDataSamplesAsync(query, timeSeriesDataContainer);

            var targetSamples = this.TranslateSamplesToSimulation(sourceSamples, archive, simulationRainfall);

            timeSeriesDataSamples.Add(
                new TimeSeriesDataSamples<SpatialField>(matchingSimulationSpatialSerie, targetSamples));
        }

        return timeSeriesDataSamples.ToReadOnlyCollection();
    }

    private IntervalTimeSeriesQuery GetArchiveIntervalQuery(OfflineSimulation archive, SimulationRainfall simulationRainfall)
    {
        ValidationHelper.IsNotNull(archive);
        // The archive must have an end, since the query window is capped by it.
        ValidationHelper.IsNotNull(archive.End);

        // The window starts at the archive start and lasts as long as the rainfall. With an
        // archive from 10:00 to 14:00, a rainfall from 08:00 to 11:00 queries 10:00 to 13:00. A
        // rainfall from 08:00 to 14:00 would reach 16:00 and is capped at 14:00.
        var end = archive.Start + (simulationRainfall.End - simulationRainfall.Start);
        if (end > archive.End)
        {
            end = archive.End.Value;
        }

        return new IntervalTimeSeriesQuery(archive.Start, end);
    }

    /// <summary>
    /// Translate samples to the simulation time.
    /// </summary>
    /// <returns>The translated samples that fall within the simulation rainfall period.</returns>
    private IEnumerable<DataSample<TValue>> TranslateSamplesToSimulation<TValue>(
        IEnumerable<DataSample<TValue>> samples,
        OfflineSimulation archive,
        SimulationRainfall simulationRainfall)
    {
        foreach (var sample in samples)
        {
            // Each sample keeps its offset from the archive start. A sample at 10:30 in an archive
            // starting at 10:00 lands at 08:30 for a rainfall starting at 08:00.
            var relativeTime = sample.Time - archive.Start;
            var translatedTime = simulationRainfall.Start + relativeTime;

            // Both bounds are inclusive. Samples translated outside the rainfall period are
            // dropped.
            if (simulationRainfall.Start <= translatedTime && translatedTime <= simulationRainfall.End)
            {
                yield return sample.DuplicateWithTime(translatedTime);
            }
        }
    }

    private record MatchingRainArea(RainArea Source, RainArea Target);
}
