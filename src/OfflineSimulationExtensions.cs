using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using FendaVia.Influx;

namespace FendaVia.Influx.OfflineSimulation
{
  public static class OfflineSimulationExtensions
  {
    private static readonly string serilogApplicationPath = "Serilog:Properties:Application";
    private static readonly string urlPrefixPath = "Hosting:UrlPrefix";
    private static readonly string enabledPublicationPath = "Publication:Enabled";

    public static string GetSerilogOfflineApplicationConfiguration(
      this IConfiguration configuration,
      int? simulationId = default(int?))
    {
      string str = configuration.GetValue<string>(OfflineSimulationExtensions.serilogApplicationPath, "UD") + "-Offline";
      if (simulationId.HasValue)
        str = $"{str}-{simulationId}";
      return OfflineSimulationExtensions.serilogApplicationPath + "=" + str;
    }

    public static string GetUrlPrefixOfflineApplicationConfiguration(
      this IConfiguration configuration,
      string simulationPath = null)
    {
      if (!string.IsNullOrWhiteSpace(simulationPath))
        return $"{OfflineSimulationExtensions.urlPrefixPath}=/{simulationPath}/";
      string offlineBaseUrlPrefix = configuration.GetValue<string>(OfflineSimulationExtensions.urlPrefixPath);
      return string.IsNullOrWhiteSpace(offlineBaseUrlPrefix) ? (string) null : $"{OfflineSimulationExtensions.urlPrefixPath}=/{(offlineBaseUrlPrefix.Contains("Offline", StringComparison.InvariantCultureIgnoreCase) ? offlineBaseUrlPrefix : PathHelper.CombineUrl(offlineBaseUrlPrefix, "offline"))}/";
    }

    public static string GetPublicationOfflineApplicationConfiguration(
      this IConfiguration configuration,
      bool enabled = false)
    {
      return string.IsNullOrWhiteSpace(configuration.GetValue<string>(OfflineSimulationExtensions.enabledPublicationPath)) ? $"{OfflineSimulationExtensions.enabledPublicationPath}=false" : $"{OfflineSimulationExtensions.enabledPublicationPath}={(object) enabled}";
    }
  }
}
