using System.Net;
using System.Net.Sockets;
using FendaVia.Em2s;
using FendaVia.Em2s.Sql;
using FendaVia.Influx.OfflineSimulation;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Xunit;

namespace OfflineSimulation.Tests;

// Starts the real program (its entry point, as the start command does) on a free localhost port with a temporary
// SQLite database seeded through the platform stand-ins' tables.
public sealed class ServerFixture : IAsyncLifetime
{
    public string ConnectionString { get; } =
        $"Data Source={Path.Combine(Path.GetTempPath(), $"offline-simulation-{Guid.NewGuid():N}.db")}";

    public HttpClient Client { get; private set; }

    public void Execute(string sql)
    {
        using SqliteConnection connection = SqliteDatabase.Open(ConnectionString);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    // Puts a configuration entity into a version, as the configuration stand-in stores it (type name + JSON).
    public void AddEntity(int versionId, EntityBase entity)
    {
        string json = JsonConvert.SerializeObject(entity, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
        Execute($"INSERT INTO ConfigurationEntity (VersionId, Id, TypeName, Json) VALUES ({versionId}, '{entity.Id:D}', " +
                $"'{entity.GetType().FullName}', '{json.Replace("'", "''")}')");
    }

    public async Task InitializeAsync()
    {
        Execute("""
            INSERT INTO ConfigurationVersion (Id, Name, StartDate, EndDate) VALUES
                (1, 'Version 1', '2026-01-01 00:00:00', '2026-06-01 00:00:00'),
                (2, 'Version 2', '2026-06-01 00:00:00', NULL);
            INSERT INTO Simulation (Id, Name, ConfigurationVersionId, IsDefault) VALUES (1, 'Online', 1, 1);
            """);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string[] args = { "--urls", $"http://127.0.0.1:{port}", $"--ConnectionStrings:DefaultEm2sRepository={ConnectionString}" };
        new Thread(() => typeof(OfflineSimulationApplicationModule).Assembly.EntryPoint!.Invoke(null, new object[] { args }))
            { IsBackground = true }.Start();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await Client.GetAsync("api/offline/sim/version");
                return;
            }
            catch (HttpRequestException) when (attempt < 120)
            {
                await Task.Delay(500);
            }
        }
    }

    public Task DisposeAsync() => Task.CompletedTask;
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}
