/*
 * Builds map settings from the entity store. There is one fixed OSM background layer, the layers
 * configured in DefaultMapSettings, and the ids of those layers as additionally displayed layers.
 * Pushpin types are derived from model metadata: every concrete type assignable to IMappable
 * becomes one pushpin type, labelled from its LocalizableDisplayNameAttribute. An empty store
 * yields an instance whose arrays are all null.
 */
namespace FendaVia.Influx.WebApi;

using System.Reflection;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Metadata;
using FendaVia.Influx.Client;

public class MapConfiguration
{
    public MapConfiguration()
    {
    }

    [DataMember]
    public MapLayerConfiguration[] BackgroundLayers { get; set; }

    [DataMember]
    public MapLayerConfiguration[] Layers { get; set; }

    [DataMember]
    public Guid[] AdditionalDisplayedLayers { get; set; }

    [DataMember]
    public MapPushpinEntityType[] PushpinTypes { get; set; }

    [DataMember]
    public bool ShowBackgroundLayerSelector { get; set; }

    [DataMember]
    public bool EnableUserSelection { get; set; }

    public static MapConfiguration CreateFromCurrent(IEntityStore entityStore)
    {
        if (entityStore.Entities.Count == 0)
        {
            return new MapConfiguration();
        }

        var defaultMapSettings = entityStore.GetSingleton<DefaultMapSettings>();
        var modelMetadata = entityStore.GetService<ModelMetadata>();

        // The background layer list is hard-coded to a single OSM entry, whatever the settings
        // say.
        var backgroundLayers = new[]
        {
            new MapLayerConfiguration
            {
                LayerType = "OSM",
                Id = "OSM",
                Name = "OSM",
            },
        };

        var layers = defaultMapSettings.Layers
            .Select(l => new MapLayerConfiguration(l))
            .ToArray();

        // If the ModelMetadata service or its Types is null, PushpinTypes stays null rather than
        // becoming empty. Abstract types are excluded. The display name is read only from an
        // attribute declared on the type itself, because inherit is false.
        var pushPinTypes = modelMetadata?.Types?
            .Where(t => typeof(IMappable).IsAssignableFrom(t.ClrType) && !t.ClrType.IsAbstract)
            .Select(l => new MapPushpinEntityType
            {
                TypeName = l.Name,
                DisplayName = l.ClrType.GetCustomAttribute<LocalizableDisplayNameAttribute>(false).DisplayName,
            })
            ?.ToArray();

        return new MapConfiguration
        {
            BackgroundLayers = backgroundLayers,
            Layers = layers,
            AdditionalDisplayedLayers = defaultMapSettings.Layers.Select(l => l.Id).ToArray(),
            ShowBackgroundLayerSelector = defaultMapSettings.EnableBackgroundSelector,
            PushpinTypes = pushPinTypes,
        };
    }
}
