/*
 * One point of a color scale, holding the numeric value and its color as a hex string.
 */
namespace FendaVia.Influx.WebApi;

using System.Globalization;
using System.Runtime.Serialization;

public class ColorScaleConfigurationItem
{
    public ColorScaleConfigurationItem(ColorScaleValue value)
    {
        this.Value = value.Value;
        var color = value.Color.Color;
        // Each channel is written as two lowercase hex digits and alpha is dropped. For example,
        // R=255, G=128, B=0 gives "#ff8000".
        this.Color = string.Format(
            CultureInfo.InvariantCulture,
            "#{0}{1}{2}",
            color.R.ToString("x2", CultureInfo.InvariantCulture),
            color.G.ToString("x2", CultureInfo.InvariantCulture),
            color.B.ToString("x2", CultureInfo.InvariantCulture));
    }

    [DataMember] 
    public double Value { get; set; }

    [DataMember]
    public string Color { get; set; }
}
