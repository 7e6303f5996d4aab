/*
 * Integration tests that archive hydraulic events through the offline external endpoint and read
 * them back through the hydraulic-event endpoints, against the shared server fixture. The
 * constructor puts the event definitions and areas into the newest closed configuration version.
 * It also seeds, once per test class, a forecast sample in container OfflineSimulation_1 that
 * archiving is expected to copy. Each test posts its events, waits until the fake UD application
 * has logged a notification for every event id, then checks database rows or endpoint output.
 * Query helpers map returned events back to the test's own GUIDs, so events archived by other
 * tests are ignored.
 */
using System.Net;
using System.Text;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Entities.HydraulicEvent;
using FendaVia.Influx.HydraulicEvent.Entities;
using FendaVia.Influx.TimeSeries;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OfflineSimulation.Tests;

// Hydraulic events. The code reads the definitions and areas of the last closed version (other tests add closed
// versions), so they are put into the one that is last when a test runs; the copied series is in version 1 (the online one's).
[Collection("server")]
public sealed class HydraulicEventTests
{
    private static readonly Guid P1 = new("70000000-0000-0000-0000-000000000001");
    private static readonly Guid P2 = new("70000000-0000-0000-0000-000000000002");
    private static readonly Guid Basin = new("70000000-0000-0000-0000-000000000010");
    private static readonly Guid North = new("70000000-0000-0000-0000-000000000011");
    private static readonly Guid Level = new("70000000-0000-0000-0000-000000000020");
    private readonly ServerFixture server;

    public HydraulicEventTests(ServerFixture server)
    {
        this.server = server;
        // The scalar comes back as a boxed long, so it is unboxed to long before being narrowed to
        // int.
        int version = (int)(long)server.Scalar("SELECT max(Id) FROM ConfigurationVersion WHERE EndDate IS NOT NULL");
        // xUnit builds a new instance for each test, so the presence of P1 keeps the set from
        // being added twice to the same version; if a newer closed version exists later, the set
        // is added there again.
        if ((long)server.Scalar($"SELECT count(*) FROM ConfigurationEntity WHERE VersionId = {version} AND Id = '{P1}'") == 0)
        {
            // Order 1 and 2: the datatable test expects p2max (Order 2) before p1max, that is,
            // descending order.
            server.AddEntity(version, new PredefinedHydraulicEventDefinition { Id = P1, Order = 1, ValueDefinitions = { ["p1max"] = "P1 max" } });
            server.AddEntity(version, new PredefinedHydraulicEventDefinition { Id = P2, Order = 2, ValueDefinitions = { ["p2max"] = "P2 max" } });
            server.AddEntity(version, new HydraulicEventRainDefinition { ValueDefinitions = { ["rain"] = "Rain total" } });
            // Keys and names are crossed on purpose: the datatable test expects Values.c2
            // ("Alpha") before Values.c1 ("Zeta"), the order of the display names.
            server.AddEntity(version, new ConfigurableDefinition { ValueDefinitions = { ["c1"] = "Zeta", ["c2"] = "Alpha" } });
            server.AddEntity(version, new Area { Id = Basin, Name = "I7 Basin" });
            // North's parent is Basin, which yields the full name "I7 Basin / I7 North" in query
            // results.
            server.AddEntity(version, new Area { Id = North, Name = "I7 North", ParentReference = { Id = Basin } });
        }

        server.SeedOnce(nameof(HydraulicEventTests), () =>
        {
            // The series lives in version 1; the archive test expects its forecast value 9 to
            // appear in the new archive's own container.
            server.AddEntity(1, new ScalarTimeSeries { Id = Level, Name = "I7 level", Source = new ManualDataSource<double>() });
            // INSERT OR IGNORE lets the container already exist; the sample then takes its Id by
            // name.
            server.Execute($"""
                INSERT OR IGNORE INTO DataContainer (Name) VALUES ('OfflineSimulation_1');
                INSERT INTO ForecastDataSample (DataContainerId, TimeSeriesId, ForecastTime, Time, Value)
                    SELECT Id, '{Level}', '2026-02-07 01:00:00', '2026-02-07 03:00:00', 9 FROM DataContainer WHERE Name = 'OfflineSimulation_1';
                """);
        });
    }

    [Fact]
    public async Task ArchiveHydraulicEvents_ArchivesEachEventThenStoresItAndNotifiesTheUdApplication()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();

        // The third event reuses id a, so its archive name clashes with the first one and it must
        // fail.
        JArray responses = await Archive(Event(a, 7, North, true), Event(b, 8, Basin), Event(a, 9, Basin));
        await WaitNotified(a, b);

        Assert.Equal(new[] { true, true, false }, responses.Select(r => (bool)r["success"]));
        Assert.Contains($"HydraulicEventArchive_{a}' already exist", (string)responses[2]["errorMessage"]);
        long archive = (long)server.Scalar($"SELECT Id FROM Simulation WHERE Name = 'HydraulicEventArchive_{a}'");
        // GUID text case can differ between the database and .NET, so both sides are upper-cased;
        // 1|1 are IsArchived and SimulationType.
        Assert.Equal($"1|1|{a}".ToUpperInvariant(), server.Scalar(
            $"SELECT IsArchived || '|' || SimulationType || '|' || upper(HydraulicEventId) FROM InfluxOfflineSimulation WHERE SimulationId = {archive}"));
        // Only the first event (a, North) was sent with a reference value, so the join yields
        // exactly that one row.
        Assert.Equal($"{North}|{P2}|p2max|4.25|4.25 m".ToUpperInvariant(), ((string)server.Scalar(
            "SELECT e.AreaId || '|' || v.DefinitionId || '|' || v.ValueIdentifier || '|' || v.ReferenceValue || '|' || v.ReferenceDisplayValue " +
            $"FROM InfluxOfflineSimulationHydraulicEvent e JOIN InfluxOfflineSimulationHydraulicEventValue v ON v.HydraulicEventId = e.Id WHERE lower(e.Id) = '{a}'")).ToUpperInvariant());
        Assert.Equal(9.0, server.Scalar($"SELECT f.Value FROM ForecastDataSample f JOIN DataContainer c ON c.Id = f.DataContainerId " +
            $"WHERE c.Name = 'OfflineSimulation_{archive}' AND f.TimeSeriesId = '{Level}'"));
        // A logged UD request is path, JSON body and client name separated by spaces.
        Assert.Contains($"/external/hydraulicEvents/{a} {{\"SimulationId\":{archive}}} offline-simulation", server.UdRequests);
    }

    [Fact]
    public async Task DataTable_GivesGeneralColumnsThenPredefinedByDescendingOrderRainAndConfigurableValues()
    {
        JObject table = JObject.Parse(await (await server.Client.PostAsync("api/hydraulic-events/datatable", null)).Content.ReadAsStringAsync());

        // General columns come first, then predefined values by descending Order, then rain, then
        // configurable values by display name.
        Assert.Equal(new[] { "Id", "AreaName", "Start", "End", "Values.p2max", "Values.p1max", "Values.rain", "Values.c2", "Values.c1" },
            table["columns"].Select(c => (string)c["field"]));
        Assert.Equal("AreaFullName", (string)table["columns"][1]["tooltipField"]);
    }

    [Fact]
    public async Task HydraulicEvents_AreFilteredByStartEndOrIdWithTheirValuesAndArea()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // a spans day 10 00:00-06:00 and b spans day 11 00:00-06:00.
        await Archive(Event(a, 10, North, true), Event(b, 11, Basin));
        await WaitNotified(a, b);

        // The filters select events overlapping the range: here a ends at 10 06:00, before the 10
        // 12:00 start, so only b remains; with start 10 05:00 (two lines down) a's end still
        // overlaps and both match.
        Assert.Equal(new[] { b }, await Query(new { StartDate = At(10, 12) }, a, b));
        Assert.Equal(new[] { a }, await Query(new { EndDate = At(10, 12) }, a, b));
        Assert.Equal(new[] { b }, await Query(new { StartDate = At(10, 12), EndDate = At(11, 1) }, a, b));
        Assert.Equal(new[] { a, b }, await Query(new { StartDate = At(10, 5), EndDate = At(11, 1) }, a, b));
        JToken first = await Single(a);
        // The Id filter takes the integer id returned in the list, not the event GUID.
        Assert.Equal(new[] { a }, await Query(new { Id = (int)first["id"] }, a, b));
        Assert.Equal("I7 North|I7 Basin / I7 North", $"{first["areaName"]}|{first["areaFullName"]}");
        Assert.Equal((4.25, "4.25 m"), ((double)first["values"]["p2max"]["value"], (string)first["values"]["p2max"]["formattedValue"]));
        // p1max is listed even without a value and holds null.
        Assert.Equal(JTokenType.Null, first["values"]["p1max"]["value"].Type);
        Assert.Equal(JTokenType.Null, (await Single(b))["values"]["p2max"]["value"].Type);

        // A start after the end is refused.
        HttpResponseMessage reversed = await Post("api/hydraulic-events/hydraulic-events", new { StartDate = At(11, 0), EndDate = At(10, 0) });
        Assert.False(reversed.IsSuccessStatusCode);
    }

    [Fact]
    public async Task HydraulicEvent_GivesTheArchiveOrNotFound()
    {
        Guid a = Guid.NewGuid();
        await Archive(Event(a, 12, Basin));
        await WaitNotified(a);
        long id = (long)server.Scalar($"SELECT Id FROM Simulation WHERE Name = 'HydraulicEventArchive_{a}'");

        JObject archive = JObject.Parse(await server.Client.GetStringAsync($"api/hydraulic-events/hydraulic-event/{id}"));

        Assert.Equal($"HydraulicEventArchive_{a}|I7 Basin", $"{archive["name"]}|{archive["areaName"]}");
        // The test expects NotFound for simulation 1, which this class never archives.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("api/hydraulic-events/hydraulic-event/1")).StatusCode);
    }

    private static DateTime At(int day, int hour) => new(2026, 2, day, hour, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each event covers six hours of the given day; withValue adds one p2max reference value for
    /// P2.
    /// </summary>
    private static object Event(Guid id, int day, Guid area, bool withValue = false) => new
    {
        Id = id, StartDate = At(day, 0), EndDate = At(day, 6), AreaId = area,
        ReferenceValues = withValue
            ? new object[] { new { DefinitionId = P2, ValueIdentifier = "p2max", ReferenceValue = 4.25, ReferenceDisplayValue = "4.25 m" } }
            : Array.Empty<object>()
    };

    private Task<HttpResponseMessage> Post(string uri, object body) =>
        server.Client.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

    /// <summary>
    /// The response array is read positionally, one result per posted event in the same order.
    /// </summary>
    private async Task<JArray> Archive(params object[] events) =>
        JArray.Parse(await (await Post("api/offline/external/archiveHydraulicEvents", events)).Content.ReadAsStringAsync());

    private async Task WaitNotified(params Guid[] ids)
    {
        // Polls at most 120 times, 250 ms apart (about 30 s), then returns without failing; the
        // trailing space keeps one id from matching a longer path.
        for (int i = 0; i < 120 && !ids.All(id => server.UdRequests.Any(r => r.StartsWith($"/external/hydraulicEvents/{id} "))); i++)
        {
            await Task.Delay(250);
        }
    }

    private async Task<JToken[]> Events(object request) =>
        JArray.Parse(await (await Post("api/hydraulic-events/hydraulic-events", request)).Content.ReadAsStringAsync()).ToArray();

    /// <summary>
    /// Each returned event maps to the matching own GUID, or Guid.Empty which is dropped; response
    /// order is kept.
    /// </summary>
    private async Task<Guid[]> Query(object request, params Guid[] own) =>
        (await Events(request)).Select(e => own.FirstOrDefault(id => (string)e["name"] == $"HydraulicEventArchive_{id}"))
            .Where(id => id != Guid.Empty).ToArray();

    /// <summary>
    /// An empty request returns all events; Single throws unless exactly one carries this archive
    /// name.
    /// </summary>
    private async Task<JToken> Single(Guid id) =>
        (await Events(new { })).Single(e => (string)e["name"] == $"HydraulicEventArchive_{id}");
}
