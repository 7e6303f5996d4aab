/*
 * Copies rainfall samples for an offline simulation into that simulation's own data container, and
 * clears rain data from it. Providers are indexed by the rainfall type they handle. Each rainfall
 * of the simulation goes to its provider, and the returned samples are grouped by time series id
 * and then saved series by series. Clearing gathers the raw scalar and spatial rain series of the
 * simulation's configuration version and deletes all their samples over the whole time range. Both
 * paths find the container by a name derived from the simulation id.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.Spatial;

namespace FendaVia.Influx.OfflineSimulation
{
	internal class OfflineSimulationRainfallService : IOfflineSimulationRainfallService
	{
		private readonly ITimeSeriesDataContainerManager dataContainerManager;
		private readonly Dictionary<RainfallType, IOfflineSimulationRainfallProvider> rainfallProvidersByType;

		public OfflineSimulationRainfallService(
			ITimeSeriesDataContainerManager dataContainerManager,
			IEnumerable<IOfflineSimulationRainfallProvider> rainfallProviders)
		{
			var rainfallProvidersToUse = rainfallProviders.ToList();

			// Checking for duplicates first replaces the ArgumentException that ToDictionary would
			// throw on a repeated HandledType with a NotSupportedException naming the cause.
			if (rainfallProvidersToUse.GroupBy(p => p.HandledType).Any(g => g.Count() > 1))
			{
				throw new NotSupportedException("Multiple rainfall providers handling the same rainfall type");
			}

			rainfallProvidersByType = rainfallProvidersToUse.ToDictionary(p => p.HandledType);
			this.dataContainerManager = dataContainerManager;
		}

		/// <summary>
		/// All samples are gathered before any save. A provider that throws therefore stops the
		/// copy before anything is written by this call.
		/// </summary>
		public async Task CopyRainfallDataAsync(OfflineSimulationContext context, OfflineSimulation simulation)
		{
			var timeSeriesDataSamples = await GetTimeSeriesDataSamplesToCopyAsync(context, simulation);

			await SaveRainfallDataAsync(context, simulation, timeSeriesDataSamples);
		}

		public async Task ClearRainfallDataAsync(OfflineSimulationContext context, OfflineSimulation simulation)
		{
			context.Logger.LogInformation("Clearing raw rain time series...");

			var rainTimeSeries = new List<TimeSeriesBase>();
			rainTimeSeries.AddRange(OfflineRawRainHelper.GetRawRainTimeSeries(context, simulation.ConfigurationVersionId));
			// Clear also spatial series if any
			rainTimeSeries.AddRange(OfflineRawRainHelper.GetSpatialRainTimeSeries(context, simulation.ConfigurationVersionId));

			if (rainTimeSeries.Count > 0)
			{
				var dataContainerName = SimulationConfiguration.GetDataContainerName(simulation.Id);
				var dataContainer = await dataContainerManager.GetAsync(dataContainerName);

				// Spanning the minimum to maximum UTC seconds deletes every sample of each series,
				// whatever its timestamps.
				var deletionCriteria = new DataSamplesDeletionCriteria(
					start: DateTimeHelper.UtcMinValueInSeconds,
					end: DateTimeHelper.UtcMaxValueInSeconds);

				foreach (var timeSeries in rainTimeSeries)
				{
					// Deletion runs one series at a time, and each result reports its own count
					// for the log.
					var result = await timeSeries.DeleteDataSamplesAsync(deletionCriteria, dataContainer);

					context.Logger.LogInformation($"Cleared {result.Count} sample(s) on time series '{result.TimeSeries.Name}' ({result.TimeSeries.Id})");
				}

				context.Logger.LogInformation("Raw rain time series cleared");
			}
			else
			{
				context.Logger.LogInformation("No raw rain time series to clear data from");
			}
		}

		private async Task<IReadOnlyList<ITimeSeriesDataSamples>> GetTimeSeriesDataSamplesToCopyAsync(
			OfflineSimulationContext context,
			OfflineSimulation simulation)
		{
			// Grouping by series id keeps samples for the same series together. For example, if
			// rainfalls A and B both return data for series 1, both entries land in series 1's
			// list in that order.
			var allDataSamples = new Dictionary<Guid, List<ITimeSeriesDataSamples>>();
			foreach (var rainfall in simulation.Rainfalls)
			{
				// The indexer throws KeyNotFoundException when no registered provider handles the
				// rainfall's type.
				var rainfallDataSamples = await rainfallProvidersByType[rainfall.Rainfall.Type].ProvideAsync(context, simulation, rainfall);
				rainfallDataSamples.ForEach(d =>
				{
					if (!allDataSamples.ContainsKey(d.TimeSeries.Id))
					{
						allDataSamples.Add(d.TimeSeries.Id, []);
					}
					allDataSamples[d.TimeSeries.Id].Add(d);
				});
			}

			// Entries are flattened but not merged, so each provider result is saved in its own
			// call.
			return allDataSamples.Values.SelectMany(v => v).ToReadOnlyCollection();
		}

		private async Task SaveRainfallDataAsync(
			OfflineSimulationContext context,
			OfflineSimulation simulation,
			IReadOnlyList<ITimeSeriesDataSamples> timeSeriesDataSamples)
		{
			context.Logger.LogInformation("Saving raw rain samples...");

			// Since it is within a simulation scenario
			var dataContainerName = SimulationConfiguration.GetDataContainerName(simulation.Id);
			var targetDataContainer = await dataContainerManager.GetAsync(dataContainerName);

			foreach (var timeSeriesSamples in timeSeriesDataSamples)
			{
				var timeSeries = timeSeriesSamples.TimeSeries;
				// Dispatch depends on both the series type and the sample type. A scalar series
				// carrying spatial samples, or the reverse, falls through to the exception, and
				// series saved earlier in the loop stay saved.
				if (timeSeries is ScalarTimeSeries scalarTimeSeries
					&& timeSeriesSamples.DataSamples is IReadOnlyList<DataSample<double>> scalarDataSamples)
				{
					await scalarTimeSeries.SaveDataSamplesAsync(scalarDataSamples, targetDataContainer);
				}
				else if (
					timeSeries is SpatialTimeSeries spatialTimeSeries
					&& timeSeriesSamples.DataSamples is IReadOnlyList<DataSample<SpatialField>> spatialDataSamples)
				{
					await spatialTimeSeries.SaveDataSamplesAsync(spatialDataSamples, targetDataContainer);
				}
				else
				{
					throw new NotSupportedException($"Series or sample type is not supported for {timeSeries.Id}");
				}

				// The count logged is that of this entry only, so a series fed by several
				// rainfalls is logged once per entry.
				context.Logger.LogInformation($"{timeSeriesSamples.DataSamples.Count} data sample(s) saved for time series '{timeSeries.Name}' ({timeSeries.Id})");
			}

			context.Logger.LogInformation("Raw rain samples saved");
		}
	}
}
