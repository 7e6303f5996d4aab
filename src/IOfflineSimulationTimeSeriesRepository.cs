/*
 * Reads and saves typed samples of simulation time series for a simulation id. Reads go either by
 * one entity Guid or by a list of series.
 */
using FendaVia.Em2s.TimeSeries;
using System;
using System.Collections.Generic;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationTimeSeriesRepository<T>
    {
        IReadOnlyList<SimulationTimeSeriesDataSamples<T>> GetEntityDataSamples(int simulationId, Guid entityId);
        IReadOnlyList<SimulationTimeSeriesDataSamples<T>> GetDataSamples(int simulationId, List<SimulationTimeSeries> timeSeries);
        void SaveDataSamples(int simulationId, IEnumerable<SimulationTimeSeriesDataSamples<T>> timeSeriesDataSamples);
    }
}
