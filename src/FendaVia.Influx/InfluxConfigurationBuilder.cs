/*
 * Builds a layered configuration root from JSON files in the application base directory plus
 * environment variables, and binds its Influx section to a typed configuration object.
 */
using System;
using Microsoft.Extensions.Configuration;
using FendaVia.Influx.ApplicationConfiguration;

namespace FendaVia.Influx 
{
    internal static class InfluxConfigurationBuilder
    {
        public static IConfigurationRoot Build()
        {
            // When the variable is unset this falls back to Production, so the environment file
            // loaded is appsettings.Production.json.
            var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";

            // Later sources override earlier keys. Only appsettings.json is required and the rest
            // are optional. Environment variables override every file, and their INFLUX_ prefix is
            // stripped, so INFLUX_Influx__Key maps to Influx:Key.
            return new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", false)
                .AddJsonFile("appsettings." + environment + ".json", true)
                .AddJsonFile("appsettings.client.json", true)
                .AddJsonFile("appsettings.instance.json", true)
                .AddJsonFile("appsettings.identity.json", true)
                .AddJsonFile("appsettings.connectionstrings.json", true)
                .AddJsonFile("webappSettings.json", true)
                .AddJsonFile("webappSettings." + environment + ".json", true)
                .AddEnvironmentVariables(prefix: "INFLUX_")
                .Build();
        }

        public static InfluxApplicationConfiguration GetInfluxConfiguration(this IConfiguration configuration)
        {
            // Returns null when the Influx section is absent.
            return configuration.GetSection("Influx").Get<InfluxApplicationConfiguration>();
        }
    }
}
