/*
 * Supplies a fixed table of chart series styles keyed by series name. CreateFromCurrent takes no
 * input and returns the same three entries on every call.
 */
namespace FendaVia.Influx.WebApi;

using System.Runtime.Serialization;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Client;

public class ChartConfiguration
{
    public ChartConfiguration()
    {
    }

    [DataMember]
    public ChartSeriesStyleConfiguration[] SeriesStyles { get; set; }

    public static ChartConfiguration CreateFromCurrent()
    {
        // The entries are built in a fixed order. Boolean and Fault are drawn as markers, in green
        // and red, while Flow is drawn as purple stair steps. To support another series name, add
        // another entry here.
        var result = new List<ChartSeriesStyleConfiguration>();
        result.Add(new ChartSeriesStyleConfiguration
        {
            Name = "Boolean",
            Style = new ChartSerieStyle
            {
                Color = "Green",
                SeriesType = ChartSerieType.Marker,
            },
        });

        result.Add(new ChartSeriesStyleConfiguration
        {
            Name = "Fault",
            Style = new ChartSerieStyle
            {
                Color = "Red",
                SeriesType = ChartSerieType.Marker,
            },
        });

        result.Add(new ChartSeriesStyleConfiguration
        {
            Name = "Flow",
            Style = new ChartSerieStyle
            {
                Color = "Purple",
                SeriesType = ChartSerieType.Stair,
            },
        });

        return new ChartConfiguration
        {
            SeriesStyles = result.ToArray(),
        };
    }
}
