namespace FendaVia.Influx.WebApi;

using System.Reflection;
using System.Diagnostics;

public class ServerInformation
{
    public string[] Version { get; set; }

    public string Copyright { get; set; }

    public DateTime StartTime { get; set; }

    public PurgeInformation PurgeStrategy { get; set; }

    public static ServerInformation GetCurrentState(PurgeStrategy purgeStrategy)
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        var currentProcess = Process.GetCurrentProcess();
        var version = executingAssembly.GetName().Version;
        var attributes = typeof(InfluxEnvironment).Assembly.GetCustomAttributes(false);
        var productAttribute = attributes.OfType<AssemblyProductAttribute>().Single();
        var fileVersionAttribute = attributes.OfType<AssemblyFileVersionAttribute>().Single();
        var informationalVersionAttribute = attributes.OfType<AssemblyInformationalVersionAttribute>().Single();
        var copyrightAttribute = attributes.OfType<AssemblyCopyrightAttribute>().Single();

        var versions = new List<string>();
        versions.Add($"{productAttribute.Product} {version.Major}.{version.Minor}.{version.Build}");
        versions.Add(copyrightAttribute.Copyright);
        versions.Add("Build : " + fileVersionAttribute.Version);
        versions.Add("Version : " + informationalVersionAttribute.InformationalVersion);

        var result = new ServerInformation
        {
            Version = versions.ToArray(),
            Copyright = copyrightAttribute.Copyright,
            StartTime = currentProcess.StartTime.ToUniversalTime(),
        };

        // A null purge strategy leaves PurgeStrategy null.
        if (purgeStrategy != null)
        {
            result.PurgeStrategy = new PurgeInformation(purgeStrategy);
        }

        return result;
    }
}
