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

        Assert.Equal(new[] { "Version 1", "Version 2" }, versions.Select(v => (string)v["name"]).OrderBy(n => n));
    }
}
