/*
 * Produces rainfall time-series samples for one simulation rainfall. HandledType states which
 * rainfall type, Project or Real, the provider serves.
 */
using FendaVia.Em2s.TimeSeries;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FendaVia.Influx.OfflineSimulation
{
    interface IOfflineSimulationRainfallProvider
    {
        RainfallType HandledType { get; }

        Task<IReadOnlyCollection<ITimeSeriesDataSamples>> ProvideAsync(OfflineSimulationContext context, OfflineSimulation simulation, SimulationRainfall simulationRainfall);
    }
}
