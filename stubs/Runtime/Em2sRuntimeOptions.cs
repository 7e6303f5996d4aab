// Stand-in for the Em2s runtime options (what an Action<Em2sRuntimeOptions> configures: runtime mode, licence check,
// formatted data sample converter, time series repositories) and the UD formatted data sample converter.
using System;
using System.Reflection;
using FendaVia.Em2s.Core.Sql;
using FendaVia.Em2s.Runtime;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Em2s.Runtime.Configuration
{
    public class Em2sRuntimeOptions
    {
        public Em2sRuntimeOptions(IConfiguration configuration)
        {
            Configuration = configuration;
            Runtime.ApplicationName = configuration["Em2s:ApplicationName"] ?? Assembly.GetEntryAssembly()?.GetName().Name;
        }

        public IConfiguration Configuration { get; }

        public string ConnectionStringName { get; set; } = Em2sConnectionStrings.DefaultRepositoryName;

        public bool LicenseCheckEnabled { get; private set; }

        public Em2sRuntimeConfiguration Runtime { get; } = new Em2sRuntimeConfiguration();

        public TimeSeriesRepositoryOptionsBuilder TimeSeriesRepository { get; } = new TimeSeriesRepositoryOptionsBuilder();

        public ForecastTimeSeriesRepositoryOptionsBuilder ForecastTimeSeriesRepository { get; } = new ForecastTimeSeriesRepositoryOptionsBuilder();

        public Em2sRuntimeOptions EnableLicenseCheck()
        {
            LicenseCheckEnabled = true;
            return this;
        }

        // No data sample is exchanged as formatted text here: the converter is only named.
        public Em2sRuntimeOptions UseFormattedDataSampleConverter<T>() where T : new()
        {
            return this;
        }

        public Em2sRuntimeOptions ConfigureRuntime(Action<Em2sRuntimeConfiguration> configure)
        {
            configure(Runtime);
            return this;
        }

        public Em2sRuntimeOptions ConfigureTimeSeriesRepository(Action<TimeSeriesRepositoryOptionsBuilder> configure)
        {
            configure(TimeSeriesRepository);
            return this;
        }

        public Em2sRuntimeOptions ConfigureForecastTimeSeriesRepository(Action<ForecastTimeSeriesRepositoryOptionsBuilder> configure)
        {
            configure(ForecastTimeSeriesRepository);
            return this;
        }
    }

    public class TimeSeriesRepositoryOptionsBuilder
    {
    }

    public class ForecastTimeSeriesRepositoryOptionsBuilder
    {
    }

    public class UDFormattedDataSampleConverter
    {
    }
}

namespace FendaVia.Em2s.Core.Sql
{
    public static class Em2sConnectionStrings
    {
        public const string DefaultRepositoryName = "DefaultEm2sRepository";
    }
}

namespace FendaVia.Em2s.Core.Sql.Json
{
    // Platform JSON conventions of the web API: dates are UTC.
    public static class Em2sJsonSettings
    {
        public static void Apply(Newtonsoft.Json.JsonSerializerSettings settings)
        {
            settings.DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc;
        }
    }
}
