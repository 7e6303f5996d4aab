/*
 * Sets up the global Serilog logger from the Influx configuration, then runs the Em2s application
 * with Em2sStartup until it shuts down.
 */
using FendaVia.Influx;
using Lordetro.Em2s.Application.Foundation;
using Serilog;

Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(InfluxConfigurationBuilder.Build()).CreateLogger();

await Em2sApplication.StartAsync<Em2sStartup>(new ApplicationStartOptions
{
    Args = args,
    BlockUntilApplicationShutDown = true
});
