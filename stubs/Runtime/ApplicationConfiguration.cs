// Stand-in for the Influx application configuration (the "Influx" configuration section).
namespace FendaVia.Influx.ApplicationConfiguration
{
    public class InfluxApplicationConfiguration
    {
        public InfluxApplicationInstanceConfiguration Instance { get; set; } = new InfluxApplicationInstanceConfiguration();
    }

    public class InfluxApplicationInstanceConfiguration
    {
        public bool EnableChartWindow { get; set; }
    }
}
