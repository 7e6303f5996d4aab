using Newtonsoft.Json.Linq;
using Xunit;

namespace OfflineSimulation.Tests;

[Collection("server")]
public sealed class SimulationCatalogueTests
{
    private readonly ServerFixture server;

    public SimulationCatalogueTests(ServerFixture server) => this.server = server;

    [Fact]
    public async Task Version_ReturnsTheConfigurationVersionsOfTheDatabase()
    {
        JArray versions = JArray.Parse(await server.Client.GetStringAsync("api/offline/sim/version"));

        Assert.Contains(versions, v => (string)v["name"] == "Version 1" && v["endDate"].Type != JTokenType.Null);
        Assert.Contains(versions, v => (string)v["name"] == "Version 2" && v["endDate"].Type == JTokenType.Null);
    }
}
