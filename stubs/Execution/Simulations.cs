// Stand-in for the Em2s platform simulations: the Simulation table (simulation.sql) read and written by ISimulationManager.
using System;
using System.Collections.Generic;
using FendaVia.Em2s.Sql;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Em2s.Execution
{
    public class Simulation
    {
        public Simulation(int id, int versionId, string name)
        {
            Id = id;
            VersionId = versionId;
            Name = name;
        }

        public int Id { get; }

        public int VersionId { get; }

        public string Name { get; }
    }

    public class SimulationCriteria
    {
        public int? SimulationId { get; set; }

        // A simulation can be seen under any configuration version: when set, the simulations found carry this version.
        public int? VersionId { get; set; }
    }

    public class SimulationNotFoundException : Exception
    {
        public SimulationNotFoundException(string message) : base(message)
        {
        }
    }

    public interface ISimulationManager
    {
        IEnumerable<Simulation> Get(SimulationCriteria criteria);

        Simulation GetDefault();

        void Delete(Simulation simulation);
    }

    public class SimulationManager : ISimulationManager
    {
        private readonly string connectionString;

        public SimulationManager(IConfiguration configuration)
        {
            connectionString = ExecutionDatabase.GetConnectionString(configuration);
        }

        public IEnumerable<Simulation> Get(SimulationCriteria criteria)
        {
            return Read("SELECT Id, ConfigurationVersionId, Name FROM Simulation WHERE $id IS NULL OR Id = $id ORDER BY Id",
                criteria.SimulationId, criteria.VersionId);
        }

        public Simulation GetDefault()
        {
            var found = Read("SELECT Id, ConfigurationVersionId, Name FROM Simulation WHERE IsDefault = 1 ORDER BY Id LIMIT 1", null, null);
            return found.Count == 0 ? null : found[0];
        }

        public void Delete(Simulation simulation)
        {
            using var connection = SqliteDatabase.Open(connectionString);
            // The simulation's rows in tables referencing it (ON DELETE CASCADE) go with it.
            SqliteDatabase.Execute(connection, "PRAGMA foreign_keys = ON; DELETE FROM Simulation WHERE Id = $id", ("$id", simulation.Id));
        }

        private List<Simulation> Read(string sql, int? id, int? versionId)
        {
            using var connection = SqliteDatabase.Open(connectionString);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$id", (object)id ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            var simulations = new List<Simulation>();
            while (reader.Read())
            {
                simulations.Add(new Simulation(reader.GetInt32(0), versionId ?? reader.GetInt32(1), reader.GetString(2)));
            }
            return simulations;
        }
    }

    internal static class ExecutionDatabase
    {
        public static string GetConnectionString(IConfiguration configuration) => configuration.GetConnectionString("DefaultEm2sRepository");
    }
}

namespace FendaVia.Em2s
{
    using FendaVia.Em2s.Simulation;

    public interface IOfflineSimulationManager
    {
        IntervalTime GetSimulationPeriod(int simulationId);

        IntervalTime GetSimulationPeriodWithInitialization(int simulationId);
    }
}

namespace FendaVia.Em2s.Simulation
{
    public class IntervalTime
    {
        public IntervalTime(DateTime? start, DateTime? end)
        {
            Start = start;
            End = end;
        }

        public DateTime? Start { get; }

        public DateTime? End { get; }
    }
}
