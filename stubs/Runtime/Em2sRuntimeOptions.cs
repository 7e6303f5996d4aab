// Stand-in for the Em2s runtime options (what an Action<Em2sRuntimeOptions> configures: runtime mode, licence check,
// formatted data sample converter, time series repositories) and the UD formatted data sample converter.
using System;
using System.Globalization;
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

        public IFormattedDataSampleConverter FormattedDataSampleConverter { get; private set; }

        public Em2sRuntimeConfiguration Runtime { get; } = new Em2sRuntimeConfiguration();

        public TimeSeriesRepositoryOptionsBuilder TimeSeriesRepository { get; } = new TimeSeriesRepositoryOptionsBuilder();

        public ForecastTimeSeriesRepositoryOptionsBuilder ForecastTimeSeriesRepository { get; } = new ForecastTimeSeriesRepositoryOptionsBuilder();

        public Em2sRuntimeOptions EnableLicenseCheck()
        {
            LicenseCheckEnabled = true;
            return this;
        }

        public Em2sRuntimeOptions UseFormattedDataSampleConverter<T>() where T : IFormattedDataSampleConverter, new()
        {
            FormattedDataSampleConverter = new T();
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
        public string ConnectionString { get; set; }

        public string DataContainerConnectionString { get; set; }
    }

    public class ForecastTimeSeriesRepositoryOptionsBuilder
    {
        public string ConnectionString { get; set; }

        public string DataContainerConnectionString { get; set; }
    }

    public interface IFormattedDataSampleConverter
    {
        string Format(DateTime time, double value);
    }

    // UD exchange format of a data sample: "yyyy-MM-ddTHH:mm:ssZ;value" with invariant culture.
    public class UDFormattedDataSampleConverter : IFormattedDataSampleConverter
    {
        public string Format(DateTime time, double value)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + ";" +
                   value.ToString("R", CultureInfo.InvariantCulture);
        }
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
