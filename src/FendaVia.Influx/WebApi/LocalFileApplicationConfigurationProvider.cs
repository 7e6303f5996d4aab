/*
 * Reads the client application configuration from application-configuration.json in the Client
 * folder under the data directory. Any exception, such as a missing file or invalid JSON, is
 * traced and turned into a null result, so callers must handle null.
 */
namespace FendaVia.Influx.WebApi;

using System.Diagnostics;
using Newtonsoft.Json;
using FendaVia.Em2s;

public class LocalFileApplicationConfigurationProvider : IApplicationConfigurationProvider
{
    private const string ConfigurationFileName = "application-configuration.json";
    private readonly TraceSource traceSource = Consts.CreateTraceSource();

    public ApplicationConfiguration GetApplicationConfiguration()
    {
        try
        {
            var json = File.ReadAllText(Path.Combine(InfluxEnvironment.DataDirectory, "Client", ConfigurationFileName));
            return JsonConvert.DeserializeObject<ApplicationConfiguration>(json);
        }
        catch (Exception ex)
        {
            this.traceSource.TraceError("Something went wrong will trying to read application-configuration.json : " + ex.Message);
            return null;
        }
    }
}
