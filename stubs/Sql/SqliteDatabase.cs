// Stand-in for the SQL Server database server of the Em2s platform: a SQLite file.
// The connection string's data source is resolved once against the application's base
// directory, so it does not move when an offline Em2s application changes the current
// directory; every embedded *.sql schema (CREATE TABLE IF NOT EXISTS) of the loaded
// assemblies is applied when the database is first opened.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace FendaVia.Em2s.Sql
{
    public static class SqliteDatabase
    {
        private static readonly ConcurrentDictionary<string, bool> Initialized = new();

        public static string Resolve(string connectionString)
        {
            var builder = new SqliteConnectionStringBuilder(connectionString);
            if (!Path.IsPathRooted(builder.DataSource))
                builder.DataSource = Path.Combine(AppContext.BaseDirectory, builder.DataSource);
            builder.DefaultTimeout = 60;
            return builder.ToString();
        }

        public static SqliteConnection Open(string connectionString)
        {
            var resolved = Resolve(connectionString);
            var connection = new SqliteConnection(resolved);
            connection.Open();
            Initialized.GetOrAdd(resolved, _ => ApplySchema(connection));
            return connection;
        }

        public static int Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command.ExecuteNonQuery();
        }

        private static bool ApplySchema(SqliteConnection connection)
        {
            using (var wal = connection.CreateCommand())
            {
                wal.CommandText = "PRAGMA journal_mode=WAL;";
                wal.ExecuteNonQuery();
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)))
            {
                using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
                using var command = connection.CreateCommand();
                command.CommandText = reader.ReadToEnd();
                command.ExecuteNonQuery();
            }
            return true;
        }
    }
}

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            FendaVia.Em2s.Sql.SqliteDatabase.Open(connectionString).Dispose();
            // SQL Server enlists in an ambient TransactionScope; SQLite does not, which EF Core would otherwise refuse.
            return optionsBuilder.UseSqlite(FendaVia.Em2s.Sql.SqliteDatabase.Resolve(connectionString))
                .ConfigureWarnings(warnings => warnings.Ignore(RelationalEventId.AmbientTransactionWarning));
        }
    }
}
