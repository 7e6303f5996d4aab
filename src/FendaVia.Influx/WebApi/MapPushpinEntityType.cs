/*
 * Describes one entity type that can appear as a map pushpin: its type name, a display label, an
 * optional list of types, and a property filter.
 */
namespace FendaVia.Influx.WebApi;

using System.Runtime.Serialization;

public class MapPushpinEntityType
{
    [DataMember]
    public string TypeName { get; set; }

    [DataMember]
    public string DisplayName { get; set; }

    [DataMember]
    public string?[] Types { get; set; }

    [DataMember]
    public MapPushpinPropertyFilter PropertyFilter { get; set; }
}
