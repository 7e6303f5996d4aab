/*
 * Checks the start information and identity settings of the shared server. The constructor seeds a
 * length dimension, two units of it and two quantities into the highest configuration version,
 * guarded by a lookup of the level quantity in that version, since xUnit builds a new instance for
 * each test. The start-info test adds a user preference and a client configuration file, reads the
 * endpoint once and checks user, units, formats and merged configuration. The error test adds a
 * unit with no dimension and removes it afterwards, and the identity test calls the controller
 * directly.
 */
using System.Net;
using FendaVia.Em2s;
using FendaVia.Influx;
using FendaVia.Influx.WebApi.Settings;
using Lordetro.Em2s.Identity;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OfflineSimulation.Tests;

// Start information (user and roles from src/appsettings.json, units of the last configuration version, the
// application-configuration.json of the data directory) and the identity-server settings.
[Collection("server")]
public sealed class SettingsTests
{
    /// <summary>
    /// Fixed ids let the constructor find earlier seeding and let the tests name these entities in
    /// preferences and format lookups.
    /// </summary>
    private static readonly Guid Length = new("80000000-0000-0000-0000-000000000001");
    private static readonly Guid Metre = new("80000000-0000-0000-0000-000000000002");
    private static readonly Guid Centimetre = new("80000000-0000-0000-0000-000000000003");
    private static readonly Guid Level = new("80000000-0000-0000-0000-000000000004");
    private static readonly Guid Filling = new("80000000-0000-0000-0000-000000000005");
    private readonly ServerFixture server;
    /// <summary>
    /// Highest configuration version id at construction: 2 from the fixture's rows, or 10 once the
    /// catalogue tests have seeded their version.
    /// </summary>
    private readonly int version;

    public SettingsTests(ServerFixture server)
    {
        this.server = server;
        // Scalar hands back SQLite integers boxed as long, so the value is unboxed to long before
        // narrowing; casting the boxed value straight to int would throw.
        version = (int)(long)server.Scalar("SELECT max(Id) FROM ConfigurationVersion");
        // The guard is per version, so if a higher version appears later the entities are seeded
        // again there.
        if ((long)server.Scalar($"SELECT count(*) FROM ConfigurationEntity WHERE VersionId = {version} AND Id = '{Level}'") == 0)
        {
            // Both units share this dimension, and the test expects each quantity's unit list to
            // be exactly m then cm.
            var length = new Dimension { Id = Length, Name = "I8 length" };
            var metre = new Unit { Id = Metre, Name = "I8 metre", Symbol = "m", DimensionReference = { Instance = length } };
            var centimetre = new Unit { Id = Centimetre, Name = "I8 centimetre", Symbol = "cm", DimensionReference = { Instance = length } };
            server.AddEntity(version, length);
            server.AddEntity(version, metre);
            server.AddEntity(version, centimetre);
            // Level shows in centimetres with 3 decimals, which the test expects as display unit
            // cm and format 0.000.
            server.AddEntity(version, new Quantity { Id = Level, Name = "I8 level", UnitReference = { Instance = metre },
                DisplayConfiguration = new QuantityDisplayConfiguration { DecimalPlaces = 3, DisplayUnitReference = { Instance = centimetre } } });
            // Filling has no display unit and 1 decimal with the Percentage mnemonic, expected as
            // format P1; its display unit comes from the user preference instead.
            server.AddEntity(version, new Quantity { Id = Filling, Name = "I8 filling", Mnemonic = "Percentage", UnitReference = { Instance = metre },
                DisplayConfiguration = new QuantityDisplayConfiguration { DecimalPlaces = 1 } });
        }
    }

    [Fact]
    public async Task StartInfo_GivesTheSystemUserItsUnitsAndTheMergedApplicationConfiguration()
    {
        // Doubled braces give literal JSON braces: the preference maps Filling's id to Centimetre,
        // so filling is expected as unit m, default display m and display cm. INSERT OR REPLACE
        // overwrites a row that conflicts on a unique key instead of failing.
        server.Execute("INSERT OR REPLACE INTO UserSettings VALUES ('em2ssystem', 'UserPreferences', " +
                       $"'{{\"DisplayUnits\":{{\"{Filling}\":\"{Centimetre}\"}}}}')");
        // The file is merged with the values it leaves out: brand name and chart series styles are
        // still expected, and the Operator-only menu item is dropped for a user whose only role is
        // Administrator.
        string folder = Path.Combine(InfluxEnvironment.DataDirectory, "Client");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "application-configuration.json"), """
            { "ProductLogo": "i8.png", "Map": { "BackgroundLayers": [ { "Id": "osm", "LayerType": "OSM" } ] },
              "MenuItems": [ { "Title": "Mine", "Roles": [ "Administrator" ] }, { "Title": "Others", "Roles": [ "Operator" ] },
                             { "Title": "All", "Order": 5 } ] }
            """);
        JObject info;
        try
        {
            info = JObject.Parse(await server.Client.GetStringAsync("api/offline/settings/startInfo"));
        }
        finally
        {
            // Deleted even when the request fails, so no later request reads this file.
            File.Delete(Path.Combine(folder, "application-configuration.json"));
        }

        JToken user = info["userInfo"];
        Assert.Equal("Em2sSystem|System|Administrator", $"{user["loginName"]}|{user["name"]}|{string.Join(",", user["roles"])}");
        Assert.Equal(new[] { true, true, true, true, false, false, false }, new[] { "enableAlarms", "enableAlarmsManagement",
            "enableToolbarOnlineValidation", "enableToolbarTasks", "enableToolbarScenarios", "enableSynopticEdition", "enableFluxDiagramManagment" }
            .Select(flag => (bool)user[flag]));
        Assert.Equal(new[] { "Platform", "Influx.Alarms", "Platform.DataValidation" }, user["permissions"].Select(p => (string)p));
        // Only the I8 entries are checked, as the version can hold other units and quantities.
        JToken[] units = info["userPreferences"]["units"].Where(u => ((string)u["name"]).StartsWith("I8 ")).ToArray();
        Assert.Equal(new[] { "I8 filling m m cm", "I8 level m cm cm" }, units.Select(u =>
            $"{u["name"]} {u["unit"]["symbol"]} {u["defaultDisplayUnit"]["symbol"]} {u["displayUnit"]["symbol"]}"));
        Assert.All(units, u => Assert.Equal(new[] { "m", "cm" }, u["units"].Select(x => (string)x["symbol"])));
        Assert.Equal(new[] { "P1", "0.000" }, new[] { Filling, Level }
            .Select(id => (string)info["quantityFormats"].Single(f => (Guid)f["quantityId"] == id)["format"]));
        JToken configuration = info["applicationConfiguration"];
        Assert.Equal("i8.png|Urban Drainage|osm|Flow", $"{configuration["productLogo"]}|{configuration["productBrandName"]}|" +
            $"{configuration["map"]["backgroundLayers"][0]["id"]}|{configuration["chart"]["seriesStyles"][2]["name"]}");
        Assert.Equal(new[] { "Mine 1", "All 5" }, configuration["menuItems"].Select(m => $"{m["title"]} {m["order"]}"));
        Assert.Equal("UTC", (string)info["executionConfiguration"]["timeZone"]);
        Assert.Contains("OfflineSimulationApplicationModule", info["activatedModules"].Select(m => (string)m));
    }

    [Fact]
    public async Task StartInfo_IsAnErrorWhenAUnitOfTheLastVersionHasNoDimension()
    {
        // No Id is set here; the delete below uses whatever Id the object carries, the same one
        // AddEntity stored.
        var unit = new Unit { Name = "I8 dimensionless" };
        server.AddEntity(version, unit);
        try
        {
            HttpResponseMessage response = await server.Client.GetAsync("api/offline/settings/startInfo");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("'I8 dimensionless', dimension is missing", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            // Removed in all cases, otherwise every later start-info request would fail on this
            // unit.
            server.Execute($"DELETE FROM ConfigurationEntity WHERE Id = '{unit.Id}'");
        }
    }

    // The shared server has no IdentityServer section; the configured case is the controller with the options the
    // stand-in binds from that section.
    [Fact]
    public async Task IdentitySettings_AreNotFoundWithoutAnIdentityServerElseGiveItsClientSettings()
    {
        // The fixture's arguments give the server no IdentityServer section, hence 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("api/identity/settings")).StatusCode);

        var options = new IdentityServerResourceOptions
            { ApplicationName = "Influx.Offline", Authority = new Uri("http://localhost:5001"), ApplicationSecret = "s3cret" };
        // Value unwraps the action result; client id and scope are the application name with
        // .Client and .Api added, and the authority gains a trailing slash as Uri adds the root
        // path.
        IdentityServerClientOptions settings = new IdentitySettingsController(options).GetIdentitySettings().Value;

        // an anonymous caller is not given the application secret
        Assert.Equal("http://localhost:5001/|Influx.Offline.Client|Influx.Offline.Api||Influx.Offline",
            $"{settings.Authority}|{settings.ClientId}|{settings.ScopeClaim}|{settings.Secret}|{settings.ApplicationId}");
    }
}
