/*
 * Integration tests that drive a shared server fixture over HTTP. The constructor seeds units, a
 * flow quantity, three scalar time series, one data edit form, a template and simulations 600 to
 * 607. Each test then reads, saves, loads or unloads through the main API, or through the
 * "simulation-{id}/" proxy prefix. Loading and unloading complete asynchronously, so tests poll
 * the loaded list with WaitLoadedAsync before asserting. Every test unloads what it loaded, which
 * leaves room under the limit of two loaded simulations for the next test. Values come back in
 * litres per second, so a value of 1.5 sent to the save endpoint reads back as 1500.
 */
using System.Net;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OfflineSimulation.Tests;

// Visualization (load, loaded, unload through the reverse proxy) and data edition (forms, samples, form time series).
[Collection("server")]
public sealed class VisualizationAndDataEditTests
{
    private static readonly Guid Level = new("00000000-0000-0000-0060-000000000003");
    private static readonly Guid Gate = new("00000000-0000-0000-0060-000000000007");
    private static readonly Guid Pump = new("00000000-0000-0000-0060-000000000008");
    /// <summary>
    /// Only the gate item's reference carries this owner. The level reference leaves OwnerId unset,
    /// which is why it reads back as Guid.Empty.
    /// </summary>
    private static readonly Guid Owner = new("00000000-0000-0000-0060-000000000009");
    private static readonly Guid Form = new("00000000-0000-0000-0060-000000000004");
    private readonly ServerFixture server;

    public VisualizationAndDataEditTests(ServerFixture server)
    {
        this.server = server;
        // xUnit builds a new instance for each test, so seeding goes through the fixture's
        // SeedOnce under this class's name instead of calling Seed directly.
        server.SeedOnce(nameof(VisualizationAndDataEditTests), Seed);
    }

    [Fact]
    public async Task Load_ServesTheSimulationUnderItsUrlThroughTheProxy_AndUnloadRemovesIt()
    {
        (await server.Client.GetAsync("api/offline/sim/load?id=600")).EnsureSuccessStatusCode();
        // The load request only starts loading, so the entry is polled for until it appears; its
        // "url" is the proxy prefix.
        JToken loaded = await WaitLoadedAsync(600, true);

        Assert.Equal("simulation-600", (string)loaded["url"]);
        JArray simulations = JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/simulations"));
        Assert.Equal("simulation-600", (string)simulations.Single(s => (int)s["id"] == 600)["visualizationUrl"]);
        // Simulation 604 is not loaded in this test, so its visualizationUrl is null.
        Assert.Null((string)simulations.Single(s => (int)s["id"] == 604)["visualizationUrl"]);
        JObject simulation = JObject.Parse(await server.Client.GetStringAsync("api/offline/sim/simulation?id=600"));
        Assert.Equal("simulation-600", (string)simulation["visualizationUrl"]);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("simulation-600/api/offline/sim/version")).StatusCode);

        (await Post("api/offline/sim/unload", "[600]")).EnsureSuccessStatusCode();
        await WaitLoadedAsync(600, false);
        // The proxy route can outlive the entry in the loaded list. The loop polls up to 60 times,
        // every 500 ms, until the route returns NotFound, and status keeps the last code seen.
        HttpStatusCode status = default; // the route goes after the loaded list is left
        for (int attempt = 0; attempt < 60 && (status = (await server.Client.GetAsync("simulation-600/api/offline/sim/version")).StatusCode) != HttpStatusCode.NotFound; attempt++)
        {
            await Task.Delay(500);
        }
        Assert.Equal(HttpStatusCode.NotFound, status);
    }

    [Fact]
    public async Task Load_PastTheMaximumOfLoadedSimulations_IsRefusedWithItsText()
    {
        (await server.Client.GetAsync("api/offline/sim/load?id=601")).EnsureSuccessStatusCode();
        (await server.Client.GetAsync("api/offline/sim/load?id=602")).EnsureSuccessStatusCode();

        // With 601 and 602 accepted, this third load is refused with status 500 and a message
        // naming the limit of 2. This depends on no other simulation being loaded at this point.
        HttpResponseMessage refused = await server.Client.GetAsync("api/offline/sim/load?id=603");

        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Contains("maximum number of loaded simulations (2)", await refused.Content.ReadAsStringAsync());
        // The refusal does not stop the two accepted loads, so they are awaited and then unloaded
        // to free the slots for other tests.
        await WaitLoadedAsync(601, true);
        await WaitLoadedAsync(602, true);
        (await Post("api/offline/sim/unload", "[601, 602]")).EnsureSuccessStatusCode();
        await WaitLoadedAsync(601, false);
        await WaitLoadedAsync(602, false);
    }

    [Fact]
    public async Task DataForms_AreTheOfflineEditFormsOfTheSimulationTemplate()
    {
        JArray forms = JArray.Parse(await server.Client.GetStringAsync("api/offline/data/dataforms/600"));
        JObject form = JObject.Parse(await server.Client.GetStringAsync($"api/offline/data/dataforms/600/{Form}"));
        // Simulation 607 is seeded with a NULL TemplateId, so it has no offline edit forms.
        JArray noTemplate = JArray.Parse(await server.Client.GetStringAsync("api/offline/data/dataforms/607"));

        Assert.Equal(Form, (Guid)forms.Single()["id"]);
        Assert.Equal("I6 form", (string)form["name"]);
        JArray series = (JArray)form["groups"].Single()["series"];
        Assert.Equal(new[] { "level", "gate" }, series.Select(s => (string)s["name"]));
        Assert.Equal(10.0, (double)series[0]["maximum"]);
        Assert.Equal(Level, (Guid)series[0]["timeSeries"]["id"]);
        // Guid.Empty here comes from the seeded level reference, which sets no OwnerId.
        Assert.Equal(Guid.Empty, (Guid)series[0]["timeSeries"]["ownerId"]);
        Assert.Equal(Owner, (Guid)series[1]["timeSeries"]["ownerId"]);
        Assert.Empty(noTemplate);
    }

    [Fact]
    public async Task DataSamples_SavedForASimulation_AreReadBackInTheDisplayUnit_OnlyForIt()
    {
        (await Post("api/offline/data/datasamples/scalar/double/save", $$"""
            {"simulationId":604,"series":[{"id":"{{Level}}","dataSamples":[
              {"time":"2026-03-01T01:00:00Z","value":1.5},{"time":"2026-03-01T02:00:00Z","value":2.25}]}]}
            """)).EnsureSuccessStatusCode();

        // 1.5 and 2.25 are saved; with the display unit's 0.001 factor they read back as 1500 and
        // 2250, formatted to two decimals.
        JArray own = await ReadSamplesAsync(604);
        // Simulation 605 received no save, so its Level entry is present but holds no samples.
        JArray other = await ReadSamplesAsync(605);

        Assert.Equal("l/s", (string)own.Single()["timeSeries"]["symbol"]);
        Assert.Equal(new[] { 1500.0, 2250.0 }, own.Single()["dataSamples"].Select(d => (double)d["value"]));
        Assert.Equal("2250.00", (string)own.Single()["dataSamples"][1]["formattedValue"]);
        Assert.Empty(other.Single()["dataSamples"]);
    }

    [Fact]
    public async Task FormTimeSeries_OfALoadedSimulation_AreReadAndReplacedThroughItsUrl()
    {
        (await Post("api/offline/data/datasamples/scalar/double/save", $$"""
            {"simulationId":606,"series":[{"id":"{{Level}}","dataSamples":[{"time":"2026-03-01T01:00:00Z","value":1.5}]},
              {"id":"{{Pump}}","dataSamples":[{"time":"2026-03-01T11:00:00Z","value":4}]}]}
            """)).EnsureSuccessStatusCode();
        (await server.Client.GetAsync("api/offline/sim/load?id=606")).EnsureSuccessStatusCode();
        await WaitLoadedAsync(606, true);
        // A raw JSON fragment spliced into both the read body and the write body, so both work on
        // the same 00:00 to 18:00 window.
        const string context = """
            "formTimeContext":{"timeContext":{"queryTime":"2026-03-01T12:00:00Z"},"startTime":"2026-03-01T00:00:00Z","endTime":"2026-03-01T18:00:00Z"}
            """;
        // In a $$ raw string, single braces are literal JSON and double braces interpolate.
        string read = $$"""{"formsId":["{{Form}}"],{{context}}}""";

        JArray before = JArray.Parse(await (await Post("simulation-606/api/offline/data/data-edit-forms/time-series", read)).Content.ReadAsStringAsync());
        // The first brace is the literal opening of the JSON object and the next pair interpolates
        // context. The body writes two Level samples through the proxied route.
        HttpResponseMessage saved = await Send(HttpMethod.Put, $$"""
            {{{context}},"timeSeries":[{"editFormId":"{{Form}}","timeSeriesId":"{{Level}}","data":[
              {"time":"2026-03-01T03:00:00Z","value":4},{"time":"2026-03-01T15:00:00Z","value":9}]}]}
            """);
        JArray after = JArray.Parse(await (await Post("simulation-606/api/offline/data/data-edit-forms/time-series", read)).Content.ReadAsStringAsync());
        // A string where a list of form ids is expected must be rejected with 400.
        HttpResponseMessage invalid = await Send(HttpMethod.Post, """{"formsId":"not a list"}""");
        (await Post("api/offline/sim/unload", "[606]")).EnsureSuccessStatusCode();
        await WaitLoadedAsync(606, false);

        // Level's form bounds 0 and 10 come back as 0 and 10000 in the display unit. Its one
        // earlier sample, 1.5 at 01:00, reads as 1500.
        JToken level = before.Single()["items"][0]["parameters"].Single();
        Assert.Equal(new[] { 0.0, 10000.0 }, new[] { (double)level["min"], (double)level["max"] });
        Assert.Equal(new[] { 1500.0 }, level["columns"].Single()["data"].Select(d => (double)d["value"]));
        // The gate item reports Pump as its impacted series, from the ImpactedTimeSeries seeded
        // with value 5.
        JToken gate = before.Single()["items"][1]["parameters"].Single();
        Assert.Equal(Pump, (Guid)gate["impactedSeries"].Single()["id"]);
        Assert.False((bool)gate["isCurrentParameter"]);
        Assert.Equal(HttpStatusCode.NoContent, saved.StatusCode);
        // Only the two written values remain, 4 and 9, read as 4000 and 9000. The earlier 1500 at
        // 01:00 inside the window is gone, so the write replaced the series rather than adding to
        // it.
        Assert.Equal(new[] { 4000.0, 9000.0 }, after.Single()["items"][0]["parameters"].Single()["columns"].Single()["data"].Select(d => (double)d["value"]));
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
    }

    /// <summary>
    /// The URL is fixed to simulation 606's proxied form route; only the method and body vary.
    /// </summary>
    private Task<HttpResponseMessage> Send(HttpMethod method, string json) =>
        server.Client.SendAsync(new HttpRequestMessage(method, "simulation-606/api/offline/data/data-edit-forms/time-series")
            { Content = new StringContent(json, Encoding.UTF8, "application/json") });

    private Task<HttpResponseMessage> Post(string uri, string json) =>
        server.Client.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json"));

    /// <summary>
    /// The body names Level as the one series to read, so the result has one entry per simulation.
    /// </summary>
    private async Task<JArray> ReadSamplesAsync(int simulationId) =>
        JArray.Parse(await (await Post($"api/offline/data/datasamples/scalar/double?simulationId={simulationId}", $$"""[{"id":"{{Level}}"}]"""))
            .Content.ReadAsStringAsync());

    /// <summary>
    /// The loaded list is polled every 500 ms. On the 61st read the assertion fails if the wanted
    /// state still isn't reached. The method returns the entry when waiting for a load and null
    /// when waiting for an unload.
    /// </summary>
    private async Task<JToken> WaitLoadedAsync(int id, bool loaded)
    {
        for (int attempt = 0; ; attempt++)
        {
            JToken found = JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/loaded"))
                .FirstOrDefault(s => (int)s["simulation"]["id"] == id);
            if ((found != null) == loaded || attempt == 60)
            {
                Assert.Equal(loaded, found != null);
                return found;
            }
            await Task.Delay(500);
        }
    }

    private void Seed()
    {
        var unit = new Unit { Id = new Guid("00000000-0000-0000-0060-000000000001"), Name = "I6 cubic metre per second", Symbol = "m3/s" };
        // The display unit: its 0.001 factor turns 2.25 into 2250 on reads.
        var litre = new Unit { Id = new Guid("00000000-0000-0000-0060-00000000000c"), Name = "I6 litre per second", Symbol = "l/s", ConversionFactor = 0.001 };
        // Two decimal places make 2250 format as "2250.00", and the display unit reference selects
        // litres per second for reads.
        var quantity = new Quantity { Id = new Guid("00000000-0000-0000-0060-000000000002"), Name = "I6 flow", Mnemonic = "I6Flow",
            UnitReference = { Id = unit.Id }, DisplayConfiguration = new QuantityDisplayConfiguration { DecimalPlaces = 2, DisplayUnitReference = { Id = litre.Id } } };
        server.AddEntity(1, unit);
        server.AddEntity(1, litre);
        server.AddEntity(1, quantity);
        foreach (var (id, name) in new[] { (Level, "I6 level"), (Gate, "I6 gate"), (Pump, "I6 pump") })
        {
            server.AddEntity(1, new ScalarTimeSeries { Id = id, Name = name, QuantityReference = { Id = quantity.Id } });
        }
        // The gate item is built apart from the form so its impacted series can be added before it
        // goes into the group.
        var gate = new DataEditFormTimeSeriesItem { Id = new Guid("00000000-0000-0000-0060-00000000000b"), Name = "gate",
            TimeSeriesReference = { Id = Gate, OwnerId = Owner } };
        gate.ImpactedTimeSeries.Add(new DataEditFormImpactedTimeSeries { TimeSeriesReference = { Id = Pump }, Value = 5 });
        server.AddEntity(1, new DataEditForm { Id = Form, Name = "I6 form", Groups = { new DataEditFormGroup { Name = "G", Items =
        {
            new DataEditFormTimeSeriesItem { Id = new Guid("00000000-0000-0000-0060-00000000000a"), Name = "level", Minimum = 0, Maximum = 10,
                TimeSeriesReference = { Id = Level } },
            gate
        } } } });
        var template = new SimulationTemplate { Id = new Guid("00000000-0000-0000-0060-000000000006"), Name = "I6 template" };
        // The form is linked as an offline edit form of the template, which is what dataforms/600
        // lists.
        template.OfflineEditFormReferences.Add(new EntityReference<DataEditForm> { Id = Form });
        server.AddEntity(1, template);
        for (int id = 600; id <= 607; id++)
        {
            // Only 607 gets no template; 600 to 606 all share the same one.
            string templateId = id == 607 ? "NULL" : $"'{template.Id}'";
            server.AddSimulation(id, $"I6 simulation {id}", 1, "2026-03-01 00:00:00", "2026-03-02 00:00:00", $"IsInitialized = 1, TemplateId = {templateId}");
        }
    }
}
