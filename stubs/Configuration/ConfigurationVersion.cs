// Stand-in for the Em2s configuration versions: rows of the ConfigurationVersion table.
using System;
using System.Collections.Generic;
using System.Globalization;
using FendaVia.Em2s.Sql;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Em2s.Configuration
{
    public class ConfigurationVersion
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }

    public interface IConfigurationVersionCriteria
    {
        int? VersionId { get; }
    }

    public class ConfigurationVersionCriteria : IConfigurationVersionCriteria
    {
        public int? VersionId { get; set; }
    }

    public interface IConfigurationVersionManager
    {
        ConfigurationVersion[] Get(IConfigurationVersionCriteria criteria);
    }

    public class ConfigurationVersionManager : IConfigurationVersionManager
    {
        private readonly string connectionString;

        public ConfigurationVersionManager(IConfiguration configuration)
        {
            connectionString = configuration.GetConnectionString("DefaultEm2sRepository");
        }

        public ConfigurationVersion[] Get(IConfigurationVersionCriteria criteria)
        {
            using var connection = SqliteDatabase.Open(connectionString);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Id, Name, Description, StartDate, EndDate FROM ConfigurationVersion WHERE $id IS NULL OR Id = $id ORDER BY Id";
            command.Parameters.AddWithValue("$id", (object)criteria.VersionId ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            var versions = new List<ConfigurationVersion>();
            while (reader.Read())
            {
                versions.Add(new ConfigurationVersion
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    Description = reader.IsDBNull(2) ? null : reader.GetString(2),
                    StartDate = DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
                    EndDate = reader.IsDBNull(4) ? null : DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture)
                });
            }
            return versions.ToArray();
        }
    }
}
