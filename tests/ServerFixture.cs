using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FendaVia.Em2s;
using FendaVia.Em2s.Sql;
using FendaVia.Influx.OfflineSimulation;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace OfflineSimulation.Tests;

// Starts the real program (its entry point, as the start command does) on a free localhost port with a temporary
// SQLite database seeded through the platform stand-ins' tables.
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// A new database file per run keeps runs apart.
    /// </summary>
    public string ConnectionString { get; } =
        $"Data Source={Path.Combine(Path.GetTempPath(), $"offline-simulation-{Guid.NewGuid():N}.db")}";

    public HttpClient Client { get; private set; }

    // Requests received by the Influx UD application's place (OfflineApplicationSettings:InfluxBaseUrl): "path body X-Api-Key".
    public ConcurrentQueue<string> UdRequests { get; } = new();

    // The services of the server's host (the first host the process builds), captured from the hosting diagnostics.
    public System.IServiceProvider Services { get; private set; }

    private readonly HashSet<string> seeded = new();

    // Runs a test class's seeding once for the whole test run (the tests of the collection run one at a time).
    public void SeedOnce(string key, Action seed)
    {
        if (seeded.Add(key))
        {
            seed();
        }
    }

    public void Execute(string sql)
    {
        using SqliteConnection connection = SqliteDatabase.Open(ConnectionString);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public object Scalar(string sql)
    {
        using SqliteConnection connection = SqliteDatabase.Open(ConnectionString);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    // Puts a configuration entity into a version, as the configuration stand-in stores it (type name + JSON).
    public void AddEntity(int versionId, EntityBase entity)
    {
        // TypeNameHandling.Auto writes $type where the runtime type differs from the declared one,
        // so members such as Source keep their concrete type.
        string json = JsonConvert.SerializeObject(entity, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
        // Quotes are doubled to stay inside the SQL string literal.
        Execute($"INSERT INTO ConfigurationEntity (VersionId, Id, TypeName, Json) VALUES ({versionId}, '{entity.Id:D}', " +
                $"'{entity.GetType().FullName}', '{json.Replace("'", "''")}')");
    }

    // Puts an offline simulation into the database: its platform Simulation row and its InfluxOfflineSimulation row
    // (times as 'yyyy-MM-dd HH:mm:ss'; set: further columns, e.g. "IsInitialized = 1").
    public void AddSimulation(int id, string name, int versionId, string start, string end, string set = null)
    {
        // CreationDate reuses the start time.
        Execute($"INSERT INTO Simulation (Id, Name, ConfigurationVersionId) VALUES ({id}, '{name}', {versionId}); " +
                $"INSERT INTO InfluxOfflineSimulation (SimulationId, StartDate, EndDate, CreationDate) VALUES ({id}, '{start}', '{end}', '{start}'); " +
                (set == null ? "" : $"UPDATE InfluxOfflineSimulation SET {set} WHERE SimulationId = {id};"));
    }

    public async Task InitializeAsync()
    {
        // Version 1 is closed and version 2 is open. The online simulation 1 belongs to version 1.
        Execute("""
            INSERT INTO ConfigurationVersion (Id, Name, StartDate, EndDate) VALUES
                (1, 'Version 1', '2026-01-01 00:00:00', '2026-06-01 00:00:00'),
                (2, 'Version 2', '2026-06-01 00:00:00', NULL);
            INSERT INTO Simulation (Id, Name, ConfigurationVersionId, IsDefault) VALUES (1, 'Online', 1, 1);
            """);
        // This must be subscribed before the host starts, or its events are missed. ??= keeps the
        // first host's services.
        DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
        {
            if (l.Name == "Microsoft.Extensions.Hosting")
            {
                l.Subscribe(new Observer<KeyValuePair<string, object>>(e => Services ??= (e.Value as IHost)?.Services));
            }
        }));
        int port = FreePort(), udPort = FreePort(), offlinePort = FreePort();
        var ud = new HttpListener { Prefixes = { $"http://127.0.0.1:{udPort}/" } };
        ud.Start();
        // Answers every request with an empty response after recording it. The loop runs for the
        // rest of the process.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c = await ud.GetContextAsync();
                UdRequests.Enqueue($"{c.Request.Url!.AbsolutePath} {new StreamReader(c.Request.InputStream).ReadToEnd()} {c.Request.Headers["X-Api-Key"]}");
                c.Response.Close();
            }
        });
        // through the environment, as the offline Em2s applications started in this process read it too
        Environment.SetEnvironmentVariable("EM2S_ConnectionStrings__DefaultEm2sRepository", ConnectionString);
        // The offline applications get ports offlinePort to offlinePort + 20.
        string[] args = { "--urls", $"http://127.0.0.1:{port}",
            $"--OfflineApplicationSettings:InfluxBaseUrl=http://127.0.0.1:{udPort}",
            "--OfflineApplicationSettings:MaximumLoadedSimulations=2",
            // the simulated days of every test's simulations and archives count against one limit
            "--OfflineApplicationSettings:MaximumNumberOfDaysAuthorized=1000",
            // offline Em2s applications on ports of their own, away from other test runs
            $"--OfflineApplicationSettings:TcpPortStartRange={offlinePort}", $"--OfflineApplicationSettings:TcpPortEndRange={offlinePort + 20}" };
        // The entry point blocks for the program's lifetime. A background thread keeps it from
        // holding the test process open.
        new Thread(() => typeof(OfflineSimulationApplicationModule).Assembly.EntryPoint!.Invoke(null, new object[] { args }))
            { IsBackground = true }.Start();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        // Any HTTP response means the server is up. After 120 failed attempts (about 60 s) the
        // exception propagates.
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

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is released for the caller to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class Observer<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}

/// <summary>
/// Every test class in this collection shares one server and one database, and their tests run one
/// at a time.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}
