/*
 * Pairs a quantity id with a .NET numeric format string for displaying its values. The string is
 * chosen by checking, in order, for a missing quantity, a percentage mnemonic, and a display
 * configuration.
 */
namespace FendaVia.Influx.WebApi;

using System.Globalization;
using FendaVia.Em2s;

public class QuantityFormat
{
    public QuantityFormat(Guid quantityId, string format)
    {
        this.QuantityId = quantityId;
        this.Format = format;
    }

    public Guid QuantityId { get; set; }

    public string Format { get; set; }

    public static QuantityFormat GetQuantityFormat(Quantity quantity)
    {
        var format = GetFormat(quantity);
        return new QuantityFormat(quantity.Id, format);
    }

    /// <summary>
    /// A null quantity and one without display configuration both fall back to "0.00". The
    /// percentage mnemonic is matched case-insensitively and takes priority over display
    /// configuration.
    /// </summary>
    private static string GetFormat(Quantity quantity)
    {
        if (quantity == null)
        {
            return "0.00";
        }
        else if (
            string.Equals(
                quantity.Mnemonic,
                StandardQuantities.Percentage.ToString(),
                StringComparison.OrdinalIgnoreCase))
        {
            return GetPercentFormat(quantity);
        }
        else if (quantity.DisplayConfiguration != null)
        {
            // Formats zero with the N specifier to produce a pattern with the configured number of
            // decimals. For example, DecimalPlaces 3 gives "0.000" and DecimalPlaces 0 gives "0".
            return 0.ToString(
                $"N{quantity.DisplayConfiguration.DecimalPlaces}",
                CultureInfo.InvariantCulture);
        }
        else
        {
            return "0.00";
        }
    }

    /// <summary>
    /// DecimalPlaces 2 yields "P2". Zero decimals or a missing configuration both yield plain "P",
    /// which leaves the decimal count to the formatting culture's default.
    /// </summary>
    private static string GetPercentFormat(Quantity quantity)
    {
        if (quantity.DisplayConfiguration == null)
        {
            return "P";
        }
        else if (quantity.DisplayConfiguration.DecimalPlaces != 0)
        {
            return $"P{quantity.DisplayConfiguration.DecimalPlaces}";
        }
        else
        {
            return "P";
        }
    }
}
