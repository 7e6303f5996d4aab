/*
 * Converts a ColorScale into serializable form. It copies the identifier and name, and maps each
 * scale value to a ColorScaleConfigurationItem, keeping the source order.
 */
namespace FendaVia.Influx.WebApi;

using System.Runtime.Serialization;

public class ColorScaleConfiguration
{
    public ColorScaleConfiguration(ColorScale colorScale)
    {
        this.Identifier = colorScale.ColorIdentifier;
        this.Name = colorScale.Name;
        this.Values = colorScale.Values
            .Select(c => new ColorScaleConfigurationItem(c))
            .ToArray();
    }

    [DataMember]
    public string Identifier { get; set; }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public ColorScaleConfigurationItem[] Values { get; set; }
}
