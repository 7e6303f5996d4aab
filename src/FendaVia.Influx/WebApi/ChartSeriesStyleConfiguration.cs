/*
 * Pairs a series name with the chart style used for it, as one element of
 * ChartConfiguration.SeriesStyles.
 */
namespace FendaVia.Influx.WebApi;

using System.Runtime.Serialization;
using FendaVia.Influx.Client;

public class ChartSeriesStyleConfiguration
{
    public ChartSeriesStyleConfiguration()
    {
    }

    [DataMember]
    public string Name { get; set; }

    [DataMember] 
    public ChartSerieStyle Style { get; set; }
}
