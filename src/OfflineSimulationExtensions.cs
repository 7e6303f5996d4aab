/*
 * Builds key=value configuration overrides for an offline application from the current
 * configuration: the Serilog application name, the hosting URL prefix and the publication flag.
 */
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

    /// <summary>
    /// Uses the configured name, or "UD" when none is set, and appends "-Offline" plus the id if
    /// one is given. For example, "Influx" with id 12 yields
    /// "Serilog:Properties:Application=Influx-Offline-12".
    /// </summary>
    public static string GetSerilogOfflineApplicationConfiguration(
      this IConfiguration configuration,
      int? simulationId = null)
    {
      string applicationName = configuration.GetValue<string>(serilogApplicationPath, "UD") + "-Offline";
      if (simulationId.HasValue)
        applicationName = $"{applicationName}-{simulationId}";
      return serilogApplicationPath + "=" + applicationName;
    }

    /// <summary>
    /// A given simulation path wins and is wrapped in slashes. Otherwise a blank configured prefix
    /// gives null, and a prefix already containing "offline" in any letter case is kept as it is.
    /// Any other prefix is joined with "offline".
    /// </summary>
    public static string GetUrlPrefixOfflineApplicationConfiguration(
      this IConfiguration configuration,
      string simulationPath = null)
    {
      if (!string.IsNullOrWhiteSpace(simulationPath))
        return $"{urlPrefixPath}=/{simulationPath}/";
      string offlineBaseUrlPrefix = configuration.GetValue<string>(urlPrefixPath);
      return string.IsNullOrWhiteSpace(offlineBaseUrlPrefix) ? null : $"{urlPrefixPath}=/{(offlineBaseUrlPrefix.Contains("Offline", StringComparison.InvariantCultureIgnoreCase) ? offlineBaseUrlPrefix : PathHelper.CombineUrl(offlineBaseUrlPrefix, "offline"))}/";
    }

    public static string GetPublicationOfflineApplicationConfiguration(
      this IConfiguration configuration,
      bool enabled = false)
    {
      // The configured value only decides whether publication may be on. A blank value gives
      // false; otherwise the argument is written, so a configured "false" with enabled true yields
      // "Publication:Enabled=True".
      return string.IsNullOrWhiteSpace(configuration.GetValue<string>(enabledPublicationPath)) ? $"{enabledPublicationPath}=false" : $"{enabledPublicationPath}={enabled}";
    }
  }
}
