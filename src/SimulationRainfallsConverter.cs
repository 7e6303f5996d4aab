using System;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace FendaVia.Influx.OfflineSimulation
{
  internal class SimulationRainfallsConverter : ValueConverter<SimulationRainfallCollection, string>
  {
    public SimulationRainfallsConverter(ConverterMappingHints mappingHints = null)
      : base((Expression<Func<SimulationRainfallCollection, string>>) (p => SimulationRainfallsConverter.Serialize(p)), (Expression<Func<string, SimulationRainfallCollection>>) (p => SimulationRainfallsConverter.Deserialize(p)), mappingHints)
    {
    }

    private static string Serialize(SimulationRainfallCollection value) => JsonSerializer.Serialize<SimulationRainfallCollection>(value, new JsonSerializerOptions()
    {
      WriteIndented = false,
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    });

    private static SimulationRainfallCollection Deserialize(string value) => JsonSerializer.Deserialize<SimulationRainfallCollection>(value, new JsonSerializerOptions()
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    });
  }
}
