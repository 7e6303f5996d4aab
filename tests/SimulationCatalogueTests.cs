/*
 * Exercises the catalogue endpoints under api/offline/sim against the shared server. The
 * constructor passes Seed to SeedOnce, so configuration version 10 with two templates, a form
 * referenced by template A, a rain project and a rain area is written once per run although xUnit
 * builds an instance per test. Each test adds simulations with its own fixed ids through the local
 * AddSimulation, which places them in version 10 with day numbers for start and end. Listings are
 * filtered to those ids because rows from every other test share the database. WaitingTask keeps a
 * task pending until released, for the deletion refusal test.
 */
using System.Net;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Influx;
using FendaVia.Influx.Entities.Rain;
using FendaVia.Influx.OfflineSimulation;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using Simulation = FendaVia.Influx.OfflineSimulation.OfflineSimulation;

namespace OfflineSimulation.Tests;

// The catalogue of simulations and archives (ids 100-199, configuration version 10).
[Collection("server")]
public sealed class SimulationCatalogueTests
{
    /// <summary>
    /// Fixed ids let tests write TemplateId columns and compare returned references.
    /// </summary>
    private static readonly Guid TemplateA = new("a3000000-0000-0000-0000-000000000001");
    private static readonly Guid TemplateB = new("a3000000-0000-0000-0000-000000000002");
    private static readonly Guid Form = new("a3000000-0000-0000-0000-000000000003");
    private readonly ServerFixture server;

    public SimulationCatalogueTests(ServerFixture server)
    {
        this.server = server;
        server.SeedOnce(nameof(SimulationCatalogueTests), Seed);
    }

    private void Seed()
    {
        // Adding version 10 makes it the highest id, which is the version SettingsTests seeds into
        // when constructed after this.
        server.Execute("INSERT INTO ConfigurationVersion (Id, Name, StartDate, EndDate) VALUES (10, 'I3 Version', '2025-01-01 00:00:00', '2025-06-01 00:00:00')");
        // Template A refers to the form only by id; the forms endpoint is expected to return that
        // form for a simulation of template A.
        server.AddEntity(10, new SimulationTemplate { Id = TemplateA, Name = "I3 Template A", OfflineEditFormReferences = { new EntityReference<DataEditForm> { Id = Form } } });
        server.AddEntity(10, new SimulationTemplate { Id = TemplateB, Name = "I3 Template B" });
        server.AddEntity(10, new DataEditForm { Id = Form, Name = "I3 Form" });
        // No ids are given to these two; the rainfalls test identifies them by name, expecting the
        // project with type 0 and no area.
        server.AddEntity(10, new RainProject { Name = "I3 Rain project" });
        server.AddEntity(10, new RainArea { Name = "I3 Rain area" });
    }

    [Fact]
    public async Task Version_ReturnsTheConfigurationVersionsOfTheDatabase()
    {
        JArray versions = JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/version"));

        // Both versions come from the fixture's initial rows; Version 2 has no end date and
        // serializes as null.
        Assert.Contains(versions, v => (string)v["name"] == "Version 1" && v["endDate"].Type != JTokenType.Null);
        Assert.Contains(versions, v => (string)v["name"] == "Version 2" && v["endDate"].Type == JTokenType.Null);
    }

    [Fact]
    public async Task CreationInformationAndTemplates_GiveTheTemplatesOfTheVersion()
    {
        JObject information = await GetObject("creationInformation?versionId=10");
        JArray templates = JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/simulationTemplates?versionId=10"));

        Assert.Equal("I3 Version", (string)information["version"]["name"]);
        // Names are sorted before comparing, but the next line compares full serializations, so
        // both endpoints must list the templates in the same order.
        Assert.Equal(new[] { "I3 Template A", "I3 Template B" }, information["templates"].Select(t => (string)t["name"]).Order());
        Assert.Equal(templates.ToString(), information["templates"].ToString());
        Assert.Contains(templates, t => (Guid)t["id"] == TemplateB && (string)t["entityType"] == typeof(SimulationTemplate).FullName);
        // An unknown version gives an empty list, not an error.
        Assert.Empty(JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/simulationTemplates?versionId=19")));
    }

    [Fact]
    public async Task Simulations_ListManualNotDeletedSimulationsOrArchivesByStart()
    {
        // Start and end are day numbers: Early starts on day 18 and Late on day 20, so Early is
        // expected first. The deleted row, the row with SimulationType 1 and the archive are all
        // left out of the plain listing.
        AddSimulation(100, "I3 Late", 20, 21, $"TemplateId = '{TemplateA}'");
        AddSimulation(101, "I3 Early", 18, 19, $"TemplateId = '{TemplateB}'");
        AddSimulation(102, "I3 Deleted", 17, 18, "Deleted = 1");
        AddSimulation(103, "I3 Event", 17, 18, "SimulationType = 1");
        AddSimulation(104, "I3 Archive", 17, 18, "IsArchived = 1");

        // Filtering to ids 100-104 ignores simulations other tests have added to the shared
        // database.
        JToken[] simulations = (await GetArray("simulations")).Where(s => (int)s["id"] is >= 100 and <= 104).ToArray();
        JToken[] archives = (await GetArray("simulations?loadArchives=true")).Where(s => (int)s["id"] is >= 100 and <= 104).ToArray();

        Assert.Equal(new[] { "I3 Early", "I3 Late" }, simulations.Select(s => (string)s["name"]));
        Assert.Equal(new[] { "I3 Template B", "I3 Template A" }, simulations.Select(s => (string)s["simulationTemplateName"]));
        // With loadArchives only the archived row 104 remains among these ids.
        Assert.Equal(104, (int)Assert.Single(archives)["id"]);
    }

    [Fact]
    public async Task Simulation_ReturnsOneWithItsTemplateName()
    {
        AddSimulation(105, "I3 One", 1, 3, $"TemplateId = '{TemplateA}', Description = 'd'");

        JObject simulation = await GetObject("simulation?id=105");

        Assert.Equal(("I3 One", "d", "I3 Template A", "I3 Version"), ((string)simulation["name"], (string)simulation["description"],
            (string)simulation["simulationTemplateName"], (string)simulation["configurationVersionName"]));
        // The end time stored without a zone comes back as midnight UTC of day 3.
        Assert.Equal(new DateTime(2025, 1, 3, 0, 0, 0, DateTimeKind.Utc), (DateTime)simulation["end"]);
    }

    [Fact]
    public async Task SaveSimulation_CreatesANewOneThenUpdatesIt()
    {
        // No id: the first post creates the simulation and the database assigns the id, read back
        // by name.
        var simulation = new JObject { ["name"] = "I3 Saved", ["start"] = "2025-01-05T00:00:00Z", ["end"] = "2025-01-06T00:00:00Z",
            ["configurationVersionId"] = 10, ["simulationTemplateId"] = TemplateB, ["simulationType"] = 1, ["hydraulicEventId"] = "a3000000-0000-0000-0000-0000000000e1" };
        (await Post("simulation", simulation)).EnsureSuccessStatusCode();
        long id = (long)server.Scalar("SELECT Id FROM Simulation WHERE Name = 'I3 Saved'");
        try
        {
            // Posting again with the id must update the same row; the count of one below shows no
            // second insert happened.
            simulation["id"] = id;
            simulation["description"] = "updated";
            (await Post("simulation", simulation)).EnsureSuccessStatusCode();

            JObject saved = await GetObject($"simulation?id={id}");
            Assert.Equal(("updated", "I3 Template B"), ((string)saved["description"], (string)saved["simulationTemplateName"]));
            Assert.Equal(1L, server.Scalar("SELECT COUNT(*) FROM Simulation WHERE Name = 'I3 Saved'"));
            // SQLite's || joins type and event id as text; the last argument makes the comparison
            // ignore case, so the stored id may be in either casing.
            Assert.Equal("1 a3000000-0000-0000-0000-0000000000e1", (string)server.Scalar($"SELECT SimulationType || ' ' || HydraulicEventId FROM InfluxOfflineSimulation WHERE SimulationId = {id}"), true);
        }
        finally
        {
            // The id was given by the database: free it for the other tests' fixed ids.
            server.Execute($"DELETE FROM InfluxOfflineSimulation WHERE SimulationId = {id}; DELETE FROM Simulation WHERE Id = {id}");
        }
    }

    [Fact]
    public async Task UpdateSimulationGeneral_ChangesNameAndDescription()
    {
        AddSimulation(106, "I3 General", 1, 2);

        (await Post("updateSimulationGeneral", new JObject { ["id"] = 106, ["name"] = "I3 Renamed", ["description"] = "new" })).EnsureSuccessStatusCode();

        JObject simulation = await GetObject("simulation?id=106");
        Assert.Equal(("I3 Renamed", "new"), ((string)simulation["name"], (string)simulation["description"]));
    }

    [Fact]
    public async Task UpdateSimulationRainfalls_StoresThemAsJsonAndUnsimulates()
    {
        // IsSimulated starts at 1 so that clearing it is visible.
        AddSimulation(107, "I3 Rainfalls", 1, 2, "IsSimulated = 1");
        var rainfall = JObject.Parse("""{"rainfall":{"id":"101","name":"I3 Real","type":1},"start":"2025-01-01T06:00:00Z","end":"2025-01-01T12:00:00Z"}""");

        (await Post("updateSimulationRainfalls", new JObject { ["id"] = 107, ["rainfalls"] = new JArray(rainfall) })).EnsureSuccessStatusCode();

        JObject simulation = await GetObject("simulation?id=107");
        Assert.False((bool)simulation["isSimulated"]);
        // The rainfall must come back unchanged, while the raw column holds it as JSON text.
        Assert.True(JToken.DeepEquals(rainfall, Assert.Single(simulation["rainfalls"])));
        Assert.Contains("\"name\":\"I3 Real\"", (string)server.Scalar("SELECT Rainfalls FROM InfluxOfflineSimulation WHERE SimulationId = 107"));
    }

    [Fact]
    public async Task UnsimulateSimulation_ClearsIsSimulated()
    {
        AddSimulation(108, "I3 Simulated", 1, 2, "IsSimulated = 1");

        (await Post("unsimulateSimulation", 108)).EnsureSuccessStatusCode();

        Assert.False((bool)(await GetObject("simulation?id=108"))["isSimulated"]);
    }

    [Fact]
    public async Task LockAndUnlock_ChangeIsLocked()
    {
        AddSimulation(109, "I3 Lock", 1, 2);

        // Status codes are not checked; each state is read back between the two calls instead.
        await server.Client.GetAsync("api/offline/sim/lock?id=109");
        bool locked = (bool)(await GetObject("simulation?id=109"))["isLocked"];
        await server.Client.GetAsync("api/offline/sim/unlock?id=109");

        Assert.True(locked);
        Assert.False((bool)(await GetObject("simulation?id=109"))["isLocked"]);
    }

    [Fact]
    public async Task SimulationIndicators_SumTheDaysOfTheSimulationsAndArchivesNotDeleted()
    {
        // Captured first because every other test's rows count too.
        double before = (double)(await GetObject("simulationIndicators"))["simulatedDays"];
        // Day spans: 110 covers days 1 to 3, 2 days; archive 111 covers 1 to 4, 3 days; deleted
        // 112 would add 8 but is excluded, so the total rises by 5.
        AddSimulation(110, "I3 Days", 1, 3);
        AddSimulation(111, "I3 Days archive", 1, 4, "IsArchived = 1, SimulationType = 1");
        AddSimulation(112, "I3 Days deleted", 1, 9, "Deleted = 1");

        JObject indicators = await GetObject("simulationIndicators");

        Assert.Equal(before + 5, (double)indicators["simulatedDays"], 6);
        // The limit is the fixture's MaximumNumberOfDaysAuthorized argument.
        Assert.Equal(1000, (double)indicators["maximumSimulatedDays"]);
    }

    [Fact]
    public async Task SimulationForms_GiveTheTemplateOfflineFormsAndThePeriod()
    {
        AddSimulation(113, "I3 Forms", 2, 4, $"TemplateId = '{TemplateA}'");
        AddSimulation(114, "I3 No template", 2, 4);

        // The form comes from template A, and the time context starts at the simulation's start,
        // day 2 at midnight UTC.
        JObject details = await GetObject("simulationForms/113");

        Assert.Equal(Form, (Guid)Assert.Single(details["forms"])["id"]);
        Assert.Equal(new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc), (DateTime)details["timeContext"]["startTime"]);
        // Without a template the list is empty.
        Assert.Empty((await GetObject("simulationForms/114"))["forms"]);
    }

    [Fact]
    public async Task Rainfalls_GiveTheRainProjectsAndTheReferenceRainfallArchives()
    {
        // Only the archive flagged as reference rainfall is offered, with its simulation id as a
        // string id and type 1; the plain archive 116 is not.
        AddSimulation(115, "I3 Reference", 1, 2, "IsArchived = 1, ReferenceRainfall = 1");
        AddSimulation(116, "I3 Not reference", 1, 2, "IsArchived = 1");

        JArray rainfalls = await GetArray("rainfalls?versionId=10");

        Assert.Contains(rainfalls, r => (string)r["name"] == "I3 Rain project" && (int)r["type"] == 0);
        Assert.Contains(rainfalls, r => (string)r["id"] == "115" && (int)r["type"] == 1);
        Assert.DoesNotContain(rainfalls, r => (string)r["name"] is "I3 Rain area" or "I3 Not reference");
    }

    [Fact]
    public async Task DeleteSimulations_KeepsLockedOnes_DeletesTheOthers_AndMaintenancePurgesThem()
    {
        AddSimulation(120, "I3 Locked", 1, 2, "IsLocked = 1");
        // Below, 121 gets a hydraulic event row, a worksite container row and a data container
        // named after it holding one sample, all of which the deletion must clear.
        AddSimulation(121, "I3 Doomed", 1, 2, "SimulationType = 1, IsArchived = 1, HydraulicEventId = 'A3000000-0000-0000-0000-000000000121'");
        // The INSERTs without column lists rely on the column order of these tables.
        server.Execute("""
            INSERT INTO InfluxOfflineSimulationHydraulicEvent VALUES ('A3000000-0000-0000-0000-000000000121', '2025-01-01 00:00:00', '2025-01-02 00:00:00', 'A3000000-0000-0000-0000-000000000004');
            INSERT INTO WorksiteDataContainer VALUES (120, '2025-01-01 00:00:00', NULL), (121, '2025-01-01 00:00:00', NULL);
            INSERT INTO DataContainer (Name) VALUES ('OfflineSimulation_121');
            INSERT INTO DataSample (DataContainerId, TimeSeriesId, Time, Value)
                SELECT Id, 'a3000000-0000-0000-0000-000000000005', '2025-01-01 00:00:00', 1 FROM DataContainer WHERE Name = 'OfflineSimulation_121';
            """);

        HttpResponseMessage response = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "api/offline/sim/simulations") { Content = Json(new[] { 120, 121 }) });

        response.EnsureSuccessStatusCode();
        // Locked 120 is neither marked deleted nor loses its worksite container.
        Assert.Equal(0L, server.Scalar("SELECT Deleted FROM InfluxOfflineSimulation WHERE SimulationId = 120"));
        Assert.Equal(1L, server.Scalar("SELECT COUNT(*) FROM WorksiteDataContainer WHERE SimulationId = 120"));
        // 121 is marked deleted at once and renamed to a name that starts with but differs from
        // the old one; its event and worksite rows are gone and it leaves the listing.
        Assert.Equal(1L, server.Scalar("SELECT Deleted FROM InfluxOfflineSimulation WHERE SimulationId = 121"));
        Assert.StartsWith("I3 Doomed", (string)server.Scalar("SELECT Name FROM Simulation WHERE Id = 121"));
        Assert.NotEqual("I3 Doomed", (string)server.Scalar("SELECT Name FROM Simulation WHERE Id = 121"));
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM InfluxOfflineSimulationHydraulicEvent WHERE Id LIKE 'A3%121'"));
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM WorksiteDataContainer WHERE SimulationId = 121"));
        Assert.DoesNotContain(await GetArray("simulations?loadArchives=true"), s => (int)s["id"] == 121);

        // The remaining purge happens later, so polling waits up to 50 times 500 ms, 25 seconds,
        // for the Simulation row to go; Scalar returns a boxed long, so the pattern compares
        // against 0L.
        for (int attempt = 0; attempt < 50 && server.Scalar("SELECT COUNT(*) FROM Simulation WHERE Id = 121") is not 0L; attempt++)
        {
            await Task.Delay(500);
        }

        // After the purge, the offline row, data container and samples of 121 are gone while
        // locked 120 still exists.
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM Simulation WHERE Id = 121"));
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM InfluxOfflineSimulation WHERE SimulationId = 121"));
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM DataContainer WHERE Name = 'OfflineSimulation_121'"));
        Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM DataSample WHERE TimeSeriesId = 'a3000000-0000-0000-0000-000000000005'"));
        Assert.Equal(1L, server.Scalar("SELECT COUNT(*) FROM Simulation WHERE Id = 120"));
    }

    [Fact]
    public async Task DeleteSimulations_IsRefusedWhileATaskIsPending_WhichTheListShows()
    {
        AddSimulation(130, "I3 Busy", 1, 2);
        // Services are the host's own, captured by the fixture, so the task goes to the same
        // manager the endpoints use.
        var taskManager = server.Services.GetRequiredService<IDataManagementTaskManager>();
        var release = new ManualResetEventSlim();
        // WaitingTask blocks until release is set, keeping a pending operation on simulation 130.
        taskManager.AddTask(new WaitingTask(server.Services.GetRequiredService<IOfflineSimulationRepository>().GetSimulation(130), release));
        try
        {
            // Listed before the delete so the running operation flag is read while the task is
            // pending.
            JToken listed = (await GetArray("simulations")).Single(s => (int)s["id"] == 130);
            HttpResponseMessage response = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "api/offline/sim/simulations") { Content = Json(new[] { 130 }) });

            Assert.True((bool)listed["hasRunningOperations"]);
            // The delete fails with 500 and leaves the row unmarked.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(0L, server.Scalar("SELECT Deleted FROM InfluxOfflineSimulation WHERE SimulationId = 130"));
        }
        finally
        {
            // Released in all cases so the blocked task ends and does not stay pending for later
            // tests.
            release.Set();
        }
    }

    /// <summary>
    /// Puts the simulation in version 10; day numbers are zero-padded, so 3 becomes 03 in the time
    /// text.
    /// </summary>
    private void AddSimulation(int id, string name, int startDay, int endDay, string set = null) =>
        server.AddSimulation(id, name, 10, $"2025-01-{startDay:00} 00:00:00", $"2025-01-{endDay:00} 00:00:00", set);

    private async Task<JObject> GetObject(string path) => JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/" + path));

    private async Task<JArray> GetArray(string path) => JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/" + path));

    private Task<HttpResponseMessage> Post(string path, object body) => server.Client.PostAsync("api/offline/sim/" + path, Json(body));

    /// <summary>
    /// JToken.FromObject serializes any body: a JObject as it is, an int array as a JSON array, a
    /// lone int such as 108 as a number.
    /// </summary>
    private static StringContent Json(object body) => new(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// A task of the simulation whose Execute blocks its thread until the event is set; it cannot
    /// be cancelled.
    /// </summary>
    private sealed class WaitingTask(Simulation simulation, ManualResetEventSlim release) : OfflineSimulationTask(simulation)
    {
        public override string Name => "I3 waiting";

        public override bool IsCancellable => false;

        public override void Execute(OfflineSimulationTaskContext context) => release.Wait();
    }
}
