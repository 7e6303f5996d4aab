/*
 * Looks up the rain time series held in one configuration version. Each public method opens its
 * own configuration repository for the given version id and disposes it on return. Scalar raw rain
 * series are found indirectly. Mappings tagged "Raw Rain" are loaded, those owned by one of the
 * requested rain areas give their attached series ids, and those ids are read in a single query.
 * Spatial rain series are instead selected by entity tag and expanded with their embedded objects.
 */
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Spatial;
using Lordetro.Em2s.Application.Entities;

namespace FendaVia.Influx.OfflineSimulation
{
	internal static class OfflineRawRainHelper
	{
		/// <summary>
		/// Gets the raw rain time series for the given rain area.
		/// </summary>
		public static ScalarTimeSeries? GetRawRainTimeSeries(OfflineSimulationContext context, RainArea area, int versionId)
		{
			using var repository = context.CreateConfigurationRepository(versionId);

			// The area is reloaded by id from this version's repository, so its mappings are
			// resolved against versionId rather than against the object passed in.
			var versionArea = repository.GetEntity<RainArea>(area.Id, context.ModelMetadata);

			// SingleOrDefault gives null when no series is attached to the area, and throws when
			// more than one is.
			return GetRawRainTimeSeries(repository, [versionArea]).SingleOrDefault();
		}

		/// <summary>
		/// Gets the spatial rain time series.
		/// </summary>
		public static SpatialTimeSeries[] GetSpatialRainTimeSeries(OfflineSimulationContext context, int versionId)
		{
			using var repository = context.CreateConfigurationRepository(versionId);

			// Make sure spatial grids and projection systems are loaded
			_ = repository.GetEntities<SpatialGrid>(context.ModelMetadata);
			_ = repository.GetEntities<ProjectionSystem>(context.ModelMetadata);

			// Local function to get the transitive closure (including embedded objects)
			// of series objects
			static IEnumerable<FendaVia.Em2s.IObjectBase> getTransitiveClosure(IEnumerable<FendaVia.Em2s.IObjectBase> seriesObjects)
				=> ObjectHelper.FlattenEmbeddedEntities(seriesObjects, ConfigurationPersistableObjectVisitorContext.Instance);

			var spatialSeries = repository
				.GetEntities<SpatialTimeSeries>(context.ModelMetadata)
				.Where(series => series.HasEntityTag(Influx.Consts.SpatialRainSeriesTag))
				.ToArray();

			// Flattening can yield embedded objects of other types as well as the series
			// themselves.
			var spatialSeriesInTransitiveClosure = getTransitiveClosure(spatialSeries);

			// OfType keeps only the spatial series, whether top-level or embedded.
			return [.. spatialSeriesInTransitiveClosure.OfType<SpatialTimeSeries>()];
		}

		/// <summary>
		/// Gets all raw rain time series.
		/// </summary>
		public static ScalarTimeSeries[] GetRawRainTimeSeries(OfflineSimulationContext context, int versionId)
		{
			using var repository = context.CreateConfigurationRepository(versionId);

			var rainAreas = repository.GetEntities<RainArea>(context.ModelMetadata);
			return GetRawRainTimeSeries(repository, rainAreas);
		}

		/// <summary>
		/// Only mappings with both an attached id and an owner among the given areas count. Ids are
		/// taken in mapping order and are not de-duplicated.
		/// </summary>
		private static ScalarTimeSeries[] GetRawRainTimeSeries(IConfigurationRepository repository, RainArea[] areas)
		{
			var mappings = GetRawRainAttachedScalarTimeSeriesMappings(repository);
			var rainAreaIds = areas.Select(area => area.Id).ToList();

			var seriesIdsToRead = mappings
				.Where(mapping => mapping.AttachedEntityId.HasValue && mapping.OwnerEntity != null && rainAreaIds.Contains(mapping.OwnerEntity.Id))
				.SelectNonNull(mapping => mapping.AttachedEntityId!.Value)
				.ToList();

			// When no mapping matches, for example when areas is empty, this returns before any
			// series query is built.
			if (seriesIdsToRead.Count == 0)
				return [];

			var criteria = new ObjectCriteria();
			criteria.ObjectIds.AddRange(seriesIdsToRead);
			return [.. repository.Get(criteria).OfType<ScalarTimeSeries>()];
		}

		/// <summary>
		/// Mappings are matched on an exact Tag value of "Raw Rain". Mappings with any other tag
		/// are ignored.
		/// </summary>
		private static AttachedScalarTimeSeriesMapping[] GetRawRainAttachedScalarTimeSeriesMappings(IConfigurationRepository repository)
		{
			var mappingsCriteria = new ObjectCriteria
			{
				Types = { typeof(AttachedScalarTimeSeriesMapping) },
				Properties =
				{
					new ObjectPropertyCriteria(nameof(AttachedScalarTimeSeriesMapping.Tag), "Raw Rain")
				}
			};

			return [.. repository.Get(mappingsCriteria).OfType<AttachedScalarTimeSeriesMapping>()];
		}
	}
}
