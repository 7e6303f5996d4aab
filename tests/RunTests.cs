/*
 * Integration tests for running and cancelling offline simulations through the GET endpoints of
 * the shared server fixture. Seed adds, once per class, the series, a two-cell spatial grid with
 * its rain series, three run configurations, a rainfall model, two templates and a rain project
 * and area, all in version 1. Each test inserts its own simulation row with a distinct id and
 * fills In with hourly samples in that simulation's container. It then starts the run and polls
 * the simulation endpoint until it is simulated or in error. SQL helpers concatenate DataSample
 * and ModelExecution rows into strings so a whole result is compared in one assertion. The cancel
 * test also reads the reverse-proxy routes and probes the TCP port to confirm the spawned
 * application is gone.
 */
using System.Net.Sockets;
using FendaVia.Em2s;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using FendaVia.Influx.Entities.Models;
using FendaVia.Influx.Entities.Rain;
using FendaVia.Influx.Model.Hydraulic;
using FendaVia.Influx.Spatial;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.Entities;
using Lordetro.Em2s.Application.Foundation;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Yarp.ReverseProxy.Configuration;
using Xunit;

namespace OfflineSimulation.Tests;

// GET api/offline/sim/run and cancel: the Runner in an offline Em2s application (SimulationRun mode).
// Template "Run": a time-step loop (1 h), a loop bounded by RunExecutionMaxDuration (2 h, time step 4 h), a plain loop with the rainfall model;
// the series option of "In" hides its values after the simulated time. Simulation period 2026-03-01 00:00-06:00, initialization 1 h.
[Collection("server")]
public sealed class RunTests
{
    /// <summary>
    /// Id appends a two-digit number, so Id(7) ends in "07".
    /// </summary>
    private const string Prefix = "5e5e0000-0000-0000-0000-0000000000";
    private static readonly Guid In = Id(1), Computed = Id(2), Out1 = Id(3), Out2 = Id(4), Out3 = Id(5), RawRain = Id(6), SpatialRain = Id(7);
    private readonly ServerFixture server;

    public RunTests(ServerFixture server)
    {
        this.server = server;
        server.SeedOnce(nameof(RunTests), Seed);
    }

    [Fact]
    public async Task Run_ComputesDependenciesCopiesRainfallsRunsEveryLoopAndMarksTheSimulationSimulated()
    {
        // Two rainfalls: project Id(30) (type 0) over 01:00-03:00, and archived simulation 510
        // (type 1) over 04:00-06:00.
        AddSimulation(500, "2026-03-01", "2026-03-01 06:00:00", Id(20), true, "[{\"rainfall\":{\"id\":\"" + Id(30) + "\",\"type\":0},\"start\":\"2026-03-01T01:00:00Z\",\"end\":\"2026-03-01T03:00:00Z\"}," +
            "{\"rainfall\":{\"id\":\"510\",\"type\":1},\"start\":\"2026-03-01T04:00:00Z\",\"end\":\"2026-03-01T06:00:00Z\"}]");
        // Simulation 510 starts on 2026-02-01, so its RawRain from that day's 00:00 is expected to
        // land at 04:00 on March 1.
        AddSimulation(510, "2026-02-01", "2026-02-01 06:00:00", null, true, null, archived: true);
        // Only 20 and 21 are expected at 04:00 and 05:00; the 03:00 sample falls outside the
        // two-hour rainfall.
        AddSamples(510, RawRain, ("2026-02-01 00:00:00", 20), ("2026-02-01 01:00:00", 21), ("2026-02-01 03:00:00", 23));
        // This 99 at 03:30 must be gone after the run; the test without rainfalls expects it to be
        // kept.
        AddSamples(500, RawRain, ("2026-03-01 03:30:00", 99));
        JObject simulation = await RunAsync(500);

        Assert.True((bool)simulation["isSimulated"], (string)simulation["errorMessage"]);
        // Computed is In + 1: In is 1 at 2026-02-28 23:00 (the hour of initialization), giving 2,
        // and 8 at 06:00, giving 9; nothing is expected at 07:00, after the period end.
        Assert.Equal("2026-02-28 23:00:00=2 2026-03-01 06:00:00=9", Samples(500, Computed, "Time IN ('2026-02-28 23:00:00', '2026-03-01 06:00:00', '2026-03-01 07:00:00')"));
        // The project's first two elements land at 01:00 (5) and 02:00 (10), inside the
        // 01:00-03:00 rainfall; the 99 element is not expected.
        Assert.Equal("2026-03-01 01:00:00=5 2026-03-01 02:00:00=10 2026-03-01 04:00:00=20 2026-03-01 05:00:00=21", Samples(500, RawRain));
        Assert.Equal(2L, server.Scalar($"SELECT COUNT(*) FROM DataSample WHERE TimeSeriesId = '{SpatialRain}' AND Data IS NOT NULL AND DataContainerId = {Container(500)}"));
        // One row per task: name, run count, earliest start, latest end. The rainfall model has no
        // row here, while the test without rainfalls expects one.
        Assert.Equal("I5 Model1 6 2026-02-28 23:00:00 2026-03-01 06:00:00|I5 Model2 4 2026-03-01 00:00:00 2026-03-01 08:00:00|I5 Model3 1 2026-03-01 00:00:00 2026-03-01 06:00:00",
            Executions(500));
        Assert.Equal("2026-03-01 05:00:00=7 2026-03-01 06:00:00=8", Samples(500, Out2, "Time >= '2026-03-01 05:00:00'"));
        Assert.Equal("2026-03-01 06:00:00=9", Samples(500, Out3, "Time = '2026-03-01 06:00:00'"));
    }

    [Fact]
    public async Task Run_WithoutRainfalls_RunsTheRainfallModelAndLeavesTheRainSeries()
    {
        // No rainfalls, so the rainfall model is expected to run.
        AddSimulation(501, "2026-03-01", "2026-03-01 06:00:00", Id(20), true, null);
        AddSamples(501, RawRain, ("2026-03-01 03:30:00", 99));

        await RunAsync(501);

        // In at 03:00 is 5 (h = 4), which the rainfall model writes to RawRain; the 99 seeded at
        // 03:30 stays.
        Assert.Equal("2026-03-01 03:00:00=5 2026-03-01 03:30:00=99", Samples(501, RawRain, "Time BETWEEN '2026-03-01 03:00:00' AND '2026-03-01 03:30:00'"));
        Assert.Contains("I5 Rainfall model 1 2026-03-01 00:00:00 2026-03-01 06:00:00", Executions(501));
    }

    [Fact]
    public async Task RunAndCancel_RefuseAnUninitializedSimulationAndNothingToCancel()
    {
        // IsInitialized = 0, so run must refuse, and cancel then finds nothing to stop.
        AddSimulation(503, "2026-03-01", "2026-03-01 06:00:00", Id(20), false, null);

        JObject run = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/run?id=503"));
        JObject cancel = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/cancel?id=503"));

        Assert.Equal("False The simulation is not initialized yet", $"{run["success"]} {run["message"]}");
        Assert.Equal("False There is no running or pending task to cancel for this simulation", $"{cancel["success"]} {cancel["message"]}");
    }

    [Fact]
    public async Task Cancel_StopsTheRunUnloadsItsApplicationAndLeavesTheSimulationUnsimulated()
    {
        // Template "I5 Slow" steps one second at a time over six hours, so the run is still active
        // when cancelled.
        AddSimulation(502, "2026-03-01", "2026-03-01 06:00:00", Id(40), true, null);
        await server.Client.GetStringAsync("api/offline/sim/run?id=502");
        // Waits up to 30 s (300 × 100 ms) for the first ModelExecution row, proof that the run has
        // started.
        for (int i = 0; i < 300 && (long)server.Scalar("SELECT COUNT(*) FROM ModelExecution WHERE SimulationId = 502") == 0; i++)
        {
            await Task.Delay(100);
        }
        // Read while the run is active; the route exists only while its application is loaded.
        int port = ProxiedPort("simulation-502/");

        // A second run request while the first is active is expected to be refused.
        JObject again = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/run?id=502"));
        JObject cancel = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/cancel?id=502"));
        // Waits up to 10 s for the port to close and the route to disappear.
        for (int i = 0; i < 100 && (Listens(port) || ProxiedPort("simulation-502/") != 0); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(port > 0);
        Assert.Equal("A task is already pending or running for this simulation", (string)again["message"]);
        Assert.True((bool)cancel["success"]);
        Assert.False(Listens(port));
        Assert.Equal(0, ProxiedPort("simulation-502/"));
        JObject simulation = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/simulation?id=502"));
        Assert.False((bool)simulation["isSimulated"]);
        Assert.False((bool)simulation["isInError"]);
    }

    [Fact]
    public async Task LicenceCheck_RefusesAModuleThatIsNotExemptByIgnoreLicenseCheck()
    {
        // OfflineSimulationModule is exempt only as a dependency of OfflineSimulationApplicationModule.
        var options = ApplicationStartOptions.Create(new[] { "--modules", "OfflineSimulationModule", "--urls", "http://127.0.0.1:0" }, null, null);

        await Assert.ThrowsAsync<LicenseException>(() => Em2sApplication.StartAsync<Em2sStartup>(options));
    }

    /// <summary>
    /// Formats n on two digits; the prefix leaves exactly two hex digits for it.
    /// </summary>
    private static Guid Id(int n) => Guid.Parse(Prefix + n.ToString("00"));

    private static EntityReference<T> Ref<T>(Guid id) where T : class, IObjectBase => new() { Id = id };

    private static List<EntityReference<ScalarTimeSeries>> Refs(params Guid[] ids) => ids.Select(Ref<ScalarTimeSeries>).ToList();

    private void Seed()
    {
        // In and Computed share one manual data source.
        var manual = new ManualDataSource<double>();
        server.AddEntity(1, new ScalarTimeSeries { Id = In, Name = "I5 In", Source = manual });
        // The compute method names In by its Name, so the series name must stay "I5 In".
        server.AddEntity(1, new ScalarTimeSeries { Id = Computed, Name = "I5 Computed", ComputeMethod = "I5 In + 1", Source = manual,
            FirstDataSampleTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), LastDataSampleTime = new DateTime(2026, 12, 31, 0, 0, 0, DateTimeKind.Utc) });
        // These output series have no source of their own.
        foreach (Guid output in new[] { Out1, Out2, Out3, RawRain })
        {
            server.AddEntity(1, new ScalarTimeSeries { Id = output, Name = "I5 Series " + output });
        }
        server.AddEntity(1, new SpatialGridInflux { Id = Id(32), Columns = 2, Rows = 1, Cells = { new SpatialGridCell { Column = 0 }, new SpatialGridCell { Column = 1 } } });
        // The OfflineRainInput tag marks this series as the spatial rain target; the run test
        // expects two non-null data samples in it.
        server.AddEntity(1, new SpatialTimeSeries { Id = SpatialRain, Name = "I5 Spatial rain", Tags = { "OfflineRainInput" }, SpatialGridReference = Ref<SpatialGrid>(Id(32)) });
        server.AddEntity(1, new RunConfiguration { Id = Id(11), Name = "I5 Model1", InputReferences = Refs(In), OutputReferences = Refs(Out1) });
        server.AddEntity(1, new RunConfiguration { Id = Id(12), Name = "I5 Model2", InputReferences = Refs(In), OutputReferences = Refs(Out2) });
        server.AddEntity(1, new RunConfiguration { Id = Id(13), Name = "I5 Model3", InputReferences = Refs(Computed), OutputReferences = Refs(Out3) });
        // The rainfall model reads In and writes RawRain, which is how RawRain comes to equal In
        // when there are no rainfalls.
        server.AddEntity(1, new InfluxRainfallModel { Id = Id(14), Name = "I5 Rainfall model", InputReferences = Refs(In), OutputReferences = Refs(RawRain) });
        server.AddEntity(1, new SimulationTemplate
        {
            Id = Id(20), Name = "I5 Run", Initialization = TimeSpan.FromHours(1),
            SeriesOptions = new Dictionary<Guid, TimeSeriesSimulationOption> { [In] = TimeSeriesSimulationOption.GetAlwaysSimulatedValues },
            Loops =
            {
                new SimulationTemplateLoop { Id = Id(21), UseTimeStep = true, TimeStep = TimeSpan.FromHours(1), TaskReferences = { Ref<EntityBase>(Id(11)) } },
                new SimulationTemplateLoop { Id = Id(22), UseRunExecutionMaxDuration = true, RunExecutionMaxDuration = TimeSpan.FromHours(2), TimeStep = TimeSpan.FromHours(4), TaskReferences = { Ref<EntityBase>(Id(12)) } },
                new SimulationTemplateLoop { Id = Id(23), TaskReferences = { Ref<EntityBase>(Id(13)), Ref<EntityBase>(Id(14)) } }
            }
        });
        // Only used by the cancel test.
        server.AddEntity(1, new SimulationTemplate
        {
            Id = Id(40), Name = "I5 Slow",
            Loops = { new SimulationTemplateLoop { Id = Id(41), UseTimeStep = true, TimeStep = TimeSpan.FromSeconds(1), TaskReferences = { Ref<EntityBase>(Id(11)) } } }
        });
        var project = new RainProject { Id = Id(30), Name = "I5 Project" };
        project.ManualProjectEntityRainfall.ManualProjectEntityRainfallElements.AddRange(new[]
        {
            new ManualProjectEntityRainfallElement { DurationMinutes = 0, ValueMillimetersPerHour = 5 },
            new ManualProjectEntityRainfallElement { DurationMinutes = 60, ValueMillimetersPerHour = 10 },
            new ManualProjectEntityRainfallElement { DurationMinutes = 600, ValueMillimetersPerHour = 99 }
        });
        server.AddEntity(1, project);
        server.AddEntity(1, new RainArea { Id = Id(31), Name = "I5 Area" });
        // Links RawRain to the rain area under the tag "Raw Rain".
        server.AddEntity(1, new AttachedScalarTimeSeriesMapping { Id = Id(33), Tag = "Raw Rain", AttachedEntityId = RawRain, OwnerEntityReference = Ref<EntityBase>(Id(31)) });
    }

    private void AddSimulation(int id, string start, string end, Guid? template, bool initialized, string rainfalls, bool archived = false)
    {
        // The start gets "00:00:00" appended, the end is passed as given; the last argument is raw
        // SQL assignments, with NULL for a missing template or rainfall list.
        server.AddSimulation(id, $"I5 simulation {id}", 1, $"{start} 00:00:00", end,
            $"IsInitialized = {(initialized ? 1 : 0)}, IsArchived = {(archived ? 1 : 0)}, " +
            $"TemplateId = {(template == null ? "NULL" : $"'{template}'")}, Rainfalls = {(rainfalls == null ? "NULL" : $"'{rainfalls}'")}");
        // Ten hourly In samples valued 1 to 10, from 2026-02-28 23:00 to 2026-03-01 08:00.
        AddSamples(id, In, Enumerable.Range(0, 10).Select(h => ($"{new DateTime(2026, 2, 28, 23, 0, 0).AddHours(h):yyyy-MM-dd HH:mm:ss}", h + 1.0)).ToArray());
    }

    private long Container(int simulation)
    {
        // Creates the container on first use, so reading samples of a simulation with none still
        // yields an id.
        server.Execute($"INSERT OR IGNORE INTO DataContainer (Name) VALUES ('OfflineSimulation_{simulation}')");
        return (long)server.Scalar($"SELECT Id FROM DataContainer WHERE Name = 'OfflineSimulation_{simulation}'");
    }

    private void AddSamples(int simulation, Guid series, params (string Time, double Value)[] samples)
    {
        long container = Container(simulation);
        // INSERT OR REPLACE lets a later sample overwrite one at the same time.
        server.Execute(string.Join(";", samples.Select(s =>
            $"INSERT OR REPLACE INTO DataSample (DataContainerId, TimeSeriesId, Time, Value) VALUES ({container}, '{series}', '{s.Time}', {s.Value})")));
    }

    /// <summary>
    /// printf %g prints 2.0 as "2"; with no matching rows GROUP_CONCAT gives NULL, which comes back
    /// as a null string.
    /// </summary>
    private string Samples(int simulation, Guid series, string filter = "1 = 1") => (string)server.Scalar(
        $"SELECT GROUP_CONCAT(Time || '=' || printf('%g', Value), ' ') FROM (SELECT Time, Value FROM DataSample WHERE DataContainerId = {Container(simulation)} AND TimeSeriesId = '{series}' AND {filter} ORDER BY Time)");

    /// <summary>
    /// One entry per task name, sorted by name, joined by "|".
    /// </summary>
    private string Executions(int simulation) => (string)server.Scalar(
        $"SELECT GROUP_CONCAT(Row, '|') FROM (SELECT TaskName || ' ' || COUNT(*) || ' ' || MIN(StartTime) || ' ' || MAX(EndTime) AS Row FROM ModelExecution WHERE SimulationId = {simulation} GROUP BY TaskName ORDER BY TaskName)");

    // Runs the simulation and waits for the end of its task.
    private async Task<JObject> RunAsync(int id)
    {
        JObject run = JObject.Parse(await server.Client.GetStringAsync($"api/offline/sim/run?id={id}"));
        Assert.True((bool)run["success"], (string)run["message"]);
        // Polls every 200 ms and returns the last state after 300 tries (about 60 s) even when the
        // run has not finished.
        for (int i = 0; ; i++)
        {
            await Task.Delay(200);
            JObject simulation = JObject.Parse(await server.Client.GetStringAsync($"api/offline/sim/simulation?id={id}"));
            if ((bool)simulation["isSimulated"] || (bool)simulation["isInError"] || i == 300)
            {
                return simulation;
            }
        }
    }

    // The port of the offline Em2s application behind the reverse-proxy route of an endpoint (route ids are "route_{port}"), 0 when none.
    private int ProxiedPort(string endpoint) => server.Services.GetRequiredService<IProxyConfigProvider>().GetConfig().Routes
        .Where(r => r.Match.Path.StartsWith(endpoint)).Select(r => int.Parse(r.RouteId["route_".Length..])).SingleOrDefault();

    /// <summary>
    /// A refused connection raises SocketException, which counts as not listening.
    /// </summary>
    private static bool Listens(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
