/*
 * Lets Entity Framework Core store a SimulationRainfallCollection in a single string column as
 * compact camelCase JSON. It reads the JSON back with the same naming policy so that the property
 * names match.
 */
using System;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace FendaVia.Influx.OfflineSimulation
{
  internal class SimulationRainfallsConverter : ValueConverter<SimulationRainfallCollection, string>
  {
    public SimulationRainfallsConverter(ConverterMappingHints mappingHints = null)
      : base(p => Serialize(p), p => Deserialize(p), mappingHints)
    {
    }

    private static string Serialize(SimulationRainfallCollection value) => JsonSerializer.Serialize(value, new JsonSerializerOptions()
    {
      WriteIndented = false,
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    });

    /// <summary>
    /// Reading must use the same naming policy as writing, or the stored camelCase names would no
    /// longer bind to the properties.
    /// </summary>
    private static SimulationRainfallCollection Deserialize(string value) => JsonSerializer.Deserialize<SimulationRainfallCollection>(value, new JsonSerializerOptions()
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    });
  }
}
