/*
 * Integration tests drive the offline simulation HTTP API (create, duplicate, archive, cancel,
 * list and the notification hub) on a shared server fixture, then check the outcome with SQL
 * queries on its database. The constructor hands Seed to the fixture, which puts in the entities,
 * raw sample rows in the containers OfflineSimulation_1, _201 and _202, and the simulations 201 to
 * 203. Data tasks run in the background after the request returns, so most tests poll the
 * simulation list through WaitUntilDone before reading tables. Each test uses its own "I4 ..."
 * names, because all of them read the same seeded rows.
 */
using System.Net;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.TimeSeries.Sql;
using FendaVia.Influx;
using FendaVia.Influx.Entities;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.TimeSeries;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Simulation = FendaVia.Influx.OfflineSimulation.OfflineSimulation;

namespace OfflineSimulation.Tests;

// Data-management tasks: create, duplicate, archive, cancel; the task list and the notifications.
// The online simulation's container holds a connector-fed scalar series (before, inside and after the periods, and a
// forecast) and a manual spatial series; the template's edit form shows a series computed as "I4Level + 1", and the spatial one.
[Collection("server")]
public sealed class DataTaskTests
{
    /// <summary>
    /// These ids hold only digits and dashes, so comparing them as text with stored TimeSeriesId
    /// values does not depend on letter case.
    /// </summary>
    private const string Template = "00000020-0000-0000-0000-000000000007";
    private const string Level = "00000020-0000-0000-0000-000000000003";
    private const string Rain = "00000020-0000-0000-0000-000000000004";
    private const string Computed = "00000020-0000-0000-0000-000000000005";
    private readonly ServerFixture server;

    public DataTaskTests(ServerFixture server)
    {
        this.server = server;
        // xUnit builds a new instance for every test, so seeding is handed to SeedOnce under the
        // class name rather than run here directly.
        server.SeedOnce(nameof(DataTaskTests), Seed);
    }

    [Fact]
    public async Task Create_CopiesTheOnlineSeriesOverTheInitializedPeriod_ComputesTheForms_AndInitializes()
    {
        // NoContent only means the creation task was accepted, so the checks below wait for it to
        // finish first.
        Assert.Equal(HttpStatusCode.NoContent, (await Create("I4 Created", "2026-03-10", "2026-03-11")).StatusCode);

        int id = await WaitUntilDone("I4 Created");
        // A FROM and WHERE fragment for the new simulation's samples, reused below after SELECT
        // Value or SELECT COUNT(*).
        string samples = $"FROM DataSample d JOIN DataContainer c ON c.Id = d.DataContainerId WHERE c.Name = 'OfflineSimulation_{id}'";
        Assert.Equal(1L, server.Scalar("SELECT IsInitialized FROM InfluxOfflineSimulation WHERE SimulationId = " + id));
        // The template initialization is one day, so the period 03-10 to 03-11 copies from 03-09.
        // The level sample at 03-09 12:00 (value 2) is inside that range, while 03-01 (1) and
        // 03-12 (5) are outside, which the next line checks.
        Assert.Equal(2.0, server.Scalar($"SELECT Value {samples} AND TimeSeriesId = '{Level}' AND Time = '2026-03-09 12:00:00'"));
        Assert.Equal(0L, server.Scalar($"SELECT COUNT(*) {samples} AND (Time < '2026-03-09' OR Time > '2026-03-11 00:00:00')"));
        // Computed is "I4Level + 1", and the level at 03-10 12:00 is 3, so the form gives 4.
        Assert.Equal(4.0, server.Scalar($"SELECT Value {samples} AND TimeSeriesId = '{Computed}' AND Time = '2026-03-10 12:00:00'"));
        Assert.NotEqual(0L, server.Scalar($"SELECT COUNT(*) {samples} AND TimeSeriesId = '{Rain}'"));
        // The forecast issued at 03-10 06:00 with value 7 in the online container is copied with
        // its forecast time.
        Assert.Equal(7.0, server.Scalar("SELECT f.Value FROM ForecastDataSample f JOIN DataContainer c ON c.Id = f.DataContainerId " +
                                        $"WHERE c.Name = 'OfflineSimulation_{id}' AND f.ForecastTime = '2026-03-10 06:00:00'"));
        Assert.Equal("2026-03-09 00:00:00", server.Scalar("SELECT StartTime FROM WorksiteDataContainer WHERE SimulationId = " + id));
    }

    [Fact]
    public async Task Create_RefusesANameInUse_AReversedPeriod_AndAPeriodPastTheSimulatedDaysLimit()
    {
        JObject metrics = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/simulationIndicators"));
        // The remaining allowance plus two days, truncated: with a maximum of 30 and 12.5 already
        // simulated, (int)17.5 + 2 = 19, so the period runs 2026-01-01 to 2026-01-20 and goes over
        // the limit.
        int days = (int)((double)metrics["maximumSimulatedDays"] - (double)metrics["simulatedDays"]) + 2;

        // "I4 Source" is the name of seeded simulation 201.
        HttpResponseMessage duplicate = await Create("I4 Source", "2026-03-10", "2026-03-11");
        HttpResponseMessage reversed = await Create("I4 Reversed", "2026-03-11", "2026-03-10");
        HttpResponseMessage tooLong = await Create("I4 Too long", "2026-01-01", DateTime.Parse("2026-01-01").AddDays(days).ToString("yyyy-MM-dd"));

        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        Assert.Equal("A simulation or an archive with this name already exists", await duplicate.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, reversed.StatusCode);
        Assert.Equal("The start date must be before the end date", await reversed.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, tooLong.StatusCode);
        Assert.StartsWith("The simulated days (", await tooLong.Content.ReadAsStringAsync());
        // Neither refused request may leave a Simulation row behind.
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM Simulation WHERE Name IN ('I4 Reversed', 'I4 Too long')"));
    }

    [Fact]
    public async Task Duplicate_CopiesTheFedSeries_AndFromAnArchiveMovesTheStartByTheInitialization()
    {
        // The sources are 201 (simulation 03-10 to 03-11), 202 (archive 03-09 to 03-11) and 203
        // (archive 03-10 to 03-11). With a one-day initialization, 202 starts at 03-10, and 203
        // would start at 03-11, its end, which leaves nothing to simulate.
        var fromSimulation = await Post("duplicate", new { id = 201, name = "I4 Copy", templateId = Template });
        var fromArchive = await Post("duplicate", new { id = 202, name = "I4 Copy of archive", templateId = Template });
        var emptied = await Post("duplicate", new { id = 203, name = "I4 Emptied", templateId = Template });

        Assert.Equal(HttpStatusCode.OK, fromSimulation.StatusCode);
        Assert.Equal(HttpStatusCode.OK, fromArchive.StatusCode);
        Assert.Equal("Invalid period: the template initialization leaves no time to simulate", await emptied.Content.ReadAsStringAsync());
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM Simulation WHERE Name = 'I4 Emptied'"));
        int copy = await WaitUntilDone("I4 Copy");
        int archiveCopy = await WaitUntilDone("I4 Copy of archive");
        Assert.Equal(1L, server.Scalar("SELECT IsInitialized FROM InfluxOfflineSimulation WHERE SimulationId = " + copy));
        Assert.Equal(Template, server.Scalar("SELECT TemplateId FROM InfluxOfflineSimulation WHERE SimulationId = " + copy).ToString(), true);
        Assert.Equal(8.0, SampleValue(copy, Level, "2026-03-10 12:00:00"));
        // The copy takes the level sample 8 from container 201, but the computed series is not
        // filled, unlike on creation.
        Assert.Null(SampleValue(copy, Computed, "2026-03-10 12:00:00"));
        Assert.Equal("2026-03-10 00:00:00", server.Scalar("SELECT StartDate FROM InfluxOfflineSimulation WHERE SimulationId = " + archiveCopy));
        // The value 9 at 03-09 12:00 lies before the moved start, so the initialization day is
        // copied as well.
        Assert.Equal(9.0, SampleValue(archiveCopy, Level, "2026-03-09 12:00:00"));
    }

    [Fact]
    public async Task Archive_RefusesANameInUse_CopiesTheOnlineSamples_AndForecastsOnlyWhenAsked()
    {
        var without = await Post("archive", new { name = "I4 Archive", start = "2026-03-10T00:00:00Z", end = "2026-03-11T00:00:00Z" });
        var with = await Post("archive", new { name = "I4 Archive forecasts", start = "2026-03-10T00:00:00Z", end = "2026-03-11T00:00:00Z", copyForecastDataSamples = true });
        // The name taken by the first request is refused at once, even though its task may still
        // be pending.
        var again = await Post("archive", new { name = "I4 Archive", start = "2026-03-10T00:00:00Z", end = "2026-03-11T00:00:00Z" });

        Assert.Equal(HttpStatusCode.NoContent, without.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, with.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        // Archives are listed only when loadArchives is true.
        int archive = await WaitUntilDone("I4 Archive", true);
        int withForecasts = await WaitUntilDone("I4 Archive forecasts", true);
        // With 0 or 1 flags, the sum is 2 only when the archive is marked both archived and
        // simulated.
        Assert.Equal(2L, server.Scalar("SELECT IsArchived + IsSimulated FROM InfluxOfflineSimulation WHERE SimulationId = " + archive));
        // The value 3 is the online container's level sample at 03-10 12:00.
        Assert.Equal(3.0, SampleValue(archive, Level, "2026-03-10 12:00:00"));
        Assert.Equal(6.0, SampleValue(archive, Computed, "2026-03-10 00:00:00")); // the last sample before the start, stamped at the start
        Assert.Equal(0L, server.Scalar($"SELECT COUNT(*) FROM ForecastDataSample f JOIN DataContainer c ON c.Id = f.DataContainerId WHERE c.Name = 'OfflineSimulation_{archive}'"));
        // The one seeded forecast, issued at 03-10 06:00, falls inside the period and is copied
        // only when copyForecastDataSamples is set.
        Assert.Equal(1L, server.Scalar($"SELECT COUNT(*) FROM ForecastDataSample f JOIN DataContainer c ON c.Id = f.DataContainerId WHERE c.Name = 'OfflineSimulation_{withForecasts}'"));
    }

    [Fact]
    public async Task Cancel_DropsAPendingDataTask_StopsTheRunningOne_AndSaysWhenNothingIsToCancel()
    {
        // The blocker waits on this event. It is set in finally so the blocker cannot stay blocked
        // after the test.
        var release = new ManualResetEventSlim();
        var blocker = new BlockingTask(new Simulation { Id = 250, Name = "I4 Blocker", Start = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc), End = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc) }, release);
        // The blocker is queued straight on the task manager, so the creation queued next stays
        // pending behind it.
        server.Services.GetRequiredService<IDataManagementTaskManager>().AddTask(blocker);
        try
        {
            // Polls for at most 100 × 100 ms, and goes on even if the blocker has not started.
            for (int attempt = 0; attempt < 100 && !blocker.IsRunning; attempt++)
            {
                await Task.Delay(100);
            }

            await Create("I4 Pending", "2026-03-10", "2026-03-11");
            int id = Convert.ToInt32(server.Scalar("SELECT Id FROM Simulation WHERE Name = 'I4 Pending'"));
            JArray before = await Simulations();
            JObject cancelled = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/cancel?id=" + id));
            // A second cancel of the same id finds nothing left to cancel.
            JObject nothing = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/cancel?id=" + id));

            JToken pending = before.Single(s => (int)s["id"] == id);
            // A pending task still counts as a running operation in the list.
            Assert.True((bool)pending["hasRunningOperations"]);
            Assert.Equal("Simulation creation", (string)pending["runningTaskName"]);
            // The listed task name is the task's Name followed by " - " and more text.
            Assert.StartsWith("I4 block - ", (string)before.Single(s => (int)s["id"] == 250)["runningTaskName"]);
            Assert.Equal("The simulation task has been cancelled", (string)cancelled["message"]);
            Assert.Equal("There is no running or pending task to cancel for this simulation", (string)nothing["message"]);
            Assert.False((bool)(await Simulations()).Single(s => (int)s["id"] == id)["hasRunningOperations"]);

            // Cancelling 250 cancels the token the blocker waits on, and the loop below allows up
            // to 5 s for it to stop.
            JObject stopped = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/cancel?id=250"));
            for (int attempt = 0; attempt < 50 && blocker.IsRunning; attempt++)
            {
                await Task.Delay(100);
            }

            Assert.True((bool)stopped["success"]);
            Assert.False(blocker.IsRunning);
            // The event was never set, so the blocker ended through cancellation and not through
            // release.
            Assert.False(release.IsSet);
        }
        finally
        {
            release.Set();
        }
    }

    [Fact]
    public async Task AFailingTask_LeavesItsSimulationInErrorWithTheMessage()
    {
        // No seeded template has this id, and the error message is expected to name it.
        await Create("I4 Failing", "2026-03-10", "2026-03-11", "00000020-0000-0000-0000-000000000099");

        // The wait also ends for a task that failed.
        int id = await WaitUntilDone("I4 Failing");

        Assert.Equal(1L, server.Scalar("SELECT IsInError FROM InfluxOfflineSimulation WHERE SimulationId = " + id));
        Assert.Contains("00000020-0000-0000-0000-000000000099", (string)server.Scalar("SELECT ErrorMessage FROM InfluxOfflineSimulation WHERE SimulationId = " + id));
    }

    [Fact]
    public async Task AHubClient_ReceivesTheTasksAndSimulationsMessagesOfACreation()
    {
        var tasks = new TaskCompletionSource();
        var simulations = new TaskCompletionSource();
        // The leading slash is trimmed because a relative Uri starting with '/' would drop any
        // path of the base address.
        await using HubConnection connection = new HubConnectionBuilder().WithUrl(new Uri(server.Client.BaseAddress, NotificationHub.Path.TrimStart('/'))).Build();
        // TrySetResult because several messages may mention the same name, and only the first one
        // completes the source.
        connection.On<System.Text.Json.JsonElement>("Tasks", m => { if (m.GetRawText().Contains("I4 Notified")) tasks.TrySetResult(); });
        connection.On<System.Text.Json.JsonElement>("Simulations", m => { if (m.GetRawText().Contains("I4 Notified")) simulations.TrySetResult(); });
        // The connection is started before Create so the creation's messages are not missed.
        await connection.StartAsync();

        await Create("I4 Notified", "2026-03-10", "2026-03-11");

        // Task.Delay acts as a 20 s timeout, and Assert.Same fails when the delay wins.
        Assert.Same(tasks.Task, await Task.WhenAny(tasks.Task, Task.Delay(20000)));
        Assert.Same(simulations.Task, await Task.WhenAny(simulations.Task, Task.Delay(20000)));
    }

    private void Seed()
    {
        var connector = new InfluxDataConnector { Id = Guid.Parse("00000020-0000-0000-0000-000000000001"), Name = "I4Conn" };
        var level = new ScalarTimeSeries { Id = Guid.Parse(Level), Name = "I4Level", Source = new DataConnectorSource<double> { DataConnectorReference = { Id = connector.Id } } };
        var rain = new SpatialTimeSeries { Id = Guid.Parse(Rain), Name = "I4Rain", Source = new ManualDataSource<SpatialField>() };
        var computed = new ScalarTimeSeries { Id = Guid.Parse(Computed), Name = "I4Computed", ComputeMethod = "I4Level + 1" };
        var item = new DataEditFormTimeSeriesItem { Id = Guid.Parse("00000020-0000-0000-0000-000000000008"), Name = "I4Item", TimeSeriesReference = { Id = computed.Id } };
        var rainItem = new DataEditFormTimeSeriesItem { Id = Guid.Parse("00000020-0000-0000-0000-000000000009"), Name = "I4RainItem", TimeSeriesReference = { Id = rain.Id } };
        var form = new DataEditForm { Id = Guid.Parse("00000020-0000-0000-0000-000000000006"), Name = "I4Form", Groups = { new DataEditFormGroup { Name = "G", Items = { item, rainItem } } } };
        // The one-day Initialization is what moves the copy and duplicate starts back or forward
        // by a day in the tests.
        var template = new SimulationTemplate { Id = Guid.Parse(Template), Name = "I4Tpl", Initialization = TimeSpan.FromDays(1), ConnectorReferences = { new() { Id = connector.Id } }, OfflineEditFormReferences = { new() { Id = form.Id } } };
        foreach (EntityBase entity in new EntityBase[] { connector, level, rain, computed, form, template })
        {
            server.AddEntity(1, entity);
        }

        var field = new SpatialField(2, 1) { Values = { [0] = 1, [1] = 2 } };
        // Hex text for SQLite's X'...' blob literal, compressed the same way as stored field data.
        string blob = Convert.ToHexString(CompressionHelper.CompressBytes(SpatialFieldBinarySerializer.Instance.Serialize(field)));
        var sql = new StringBuilder("INSERT OR IGNORE INTO DataContainer (Name) VALUES ('OfflineSimulation_1'), ('OfflineSimulation_201'), ('OfflineSimulation_202');");
        // Each tuple is a container suffix, a "MM-dd[ HH:mm]" time completed with "2026-" and
        // reformatted to the stored text form, and a value. Container 1 is the online one, and 201
        // and 202 belong to the seeded sources.
        foreach (var (container, time, value) in new[] { (1, "03-01", 1), (1, "03-09 12:00", 2), (1, "03-10 12:00", 3), (1, "03-12", 5), (201, "03-10 12:00", 8), (202, "03-09 12:00", 9) })
        {
            // INSERT ... SELECT looks the container id up by name, so the ids given by the INSERT
            // OR IGNORE above need not be known.
            sql.Append($"INSERT INTO DataSample (DataContainerId, TimeSeriesId, Time, Value) SELECT Id, '{Level}', '{DateTime.Parse("2026-" + time):yyyy-MM-dd HH:mm:ss}', {value} FROM DataContainer WHERE Name = 'OfflineSimulation_{container}';");
        }

        sql.Append($"""
            INSERT INTO DataSample (DataContainerId, TimeSeriesId, Time, Data) SELECT Id, '{Rain}', '2026-03-10 03:00:00', X'{blob}' FROM DataContainer WHERE Name = 'OfflineSimulation_1';
            INSERT INTO DataSample (DataContainerId, TimeSeriesId, Time, Value, IsMissing) SELECT Id, '{Computed}', '2026-03-09 18:00:00', 6, 1 FROM DataContainer WHERE Name = 'OfflineSimulation_1';
            INSERT INTO ForecastDataSample (DataContainerId, TimeSeriesId, ForecastTime, Time, Value) SELECT Id, '{Level}', '2026-03-10 06:00:00', '2026-03-10 08:00:00', 7 FROM DataContainer WHERE Name = 'OfflineSimulation_1';
            """);
        server.Execute(sql.ToString());
        // The last argument is raw column assignments; 201 is initialized and tied to the
        // template, while 202 and 203 are archives.
        server.AddSimulation(201, "I4 Source", 1, "2026-03-10 00:00:00", "2026-03-11 00:00:00", $"IsInitialized = 1, TemplateId = '{Template}'");
        server.AddSimulation(202, "I4 Archived source", 1, "2026-03-09 00:00:00", "2026-03-11 00:00:00", "IsArchived = 1, IsInitialized = 1");
        server.AddSimulation(203, "I4 Short archive", 1, "2026-03-10 00:00:00", "2026-03-11 00:00:00", "IsArchived = 1, IsInitialized = 1");
    }

    /// <summary>
    /// Matches the time as exact text, so it must use the stored "yyyy-MM-dd HH:mm:ss" form.
    /// </summary>
    private object SampleValue(int simulationId, string series, string time) =>
        server.Scalar("SELECT d.Value FROM DataSample d JOIN DataContainer c ON c.Id = d.DataContainerId " +
                      $"WHERE c.Name = 'OfflineSimulation_{simulationId}' AND d.TimeSeriesId = '{series}' AND d.Time = '{time}'");

    // Waits until the named simulation is listed without a pending or running task; returns its id.
    private async Task<int> WaitUntilDone(string name, bool archive = false)
    {
        for (int attempt = 0; ; attempt++)
        {
            JToken simulation = (await Simulations(archive)).SingleOrDefault(s => (string)s["name"] == name);
            // && binds tighter than ||, so this returns when the simulation is listed and idle, or
            // after 60 tries of 500 ms each, idle or not.
            if (simulation != null && !(bool)simulation["hasRunningOperations"] || attempt == 60)
            {
                return (int)simulation["id"];
            }

            await Task.Delay(500);
        }
    }

    private async Task<JArray> Simulations(bool archives = false) =>
        JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/simulations?loadArchives=" + archives));

    /// <summary>
    /// Day strings become UTC midnight in ISO form, so "2026-03-10" is sent as
    /// "2026-03-10T00:00:00Z".
    /// </summary>
    private Task<HttpResponseMessage> Create(string name, string start, string end, string template = Template) =>
        Post("create", new { simulation = new { name, configurationVersionId = 1, simulationTemplateId = template, start = start + "T00:00:00Z", end = end + "T00:00:00Z" } });

    private Task<HttpResponseMessage> Post(string path, object body) =>
        server.Client.PostAsync("api/offline/sim/" + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

    private sealed class BlockingTask(Simulation simulation, ManualResetEventSlim release) : OfflineSimulationTask(simulation)
    {
        public override string Name => "I4 block";

        public override bool IsCancellable => true;

        /// <summary>
        /// Wait(token) returns when release is set, or throws OperationCanceledException when the
        /// task is cancelled.
        /// </summary>
        public override void Execute(OfflineSimulationTaskContext context) => release.Wait(context.CancellationToken);
    }
}
