/*
 * Defines a map pushpin filter: a property name and its allowed values, each with a localizable
 * label, starting as an empty list.
 */
using System.Collections.Generic;

namespace FendaVia.Influx.WebApi;

public class MapPushpinPropertyFilterValue
{
    public string Value { get; set; }

    public FendaVia.Em2s.LocalizableString Label { get; set; }
}

public class MapPushpinPropertyFilter
{
    public string PropertyName { get; set; }

    public IReadOnlyCollection<MapPushpinPropertyFilterValue> PropertyValues { get; set; } = new List<MapPushpinPropertyFilterValue>();
}
