// Stand-in for the Em2s computations (compute dispatcher and compute manager): a computed series is written into a
// data container from its input series over the requested period. Inputs are the series named (or identified) in a
// scalar series' ComputeMethod, "A + B + 2.5" (sum of the inputs plus the constants).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Microsoft.Extensions.Logging;

namespace FendaVia.Em2s.Execution
{
    public class OutputTimeSeriesComputeOptions
    {
        public OutputTimeSeriesComputeOptions(DateTime endTime)
        {
            EndTime = endTime;
        }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; }

        public List<TimeSeriesBase> TimeSeries { get; } = new List<TimeSeriesBase>();
    }

    public interface IComputeManager
    {
        void Compute(OutputTimeSeriesComputeOptions options);
    }

    public class ComputeManager : IComputeManager
    {
        private readonly ExecutionEntityStore entityStore;
        private readonly ITimeSeriesDataContainerManager containerManager;
        private readonly ILogger<ComputeManager> logger;

        public ComputeManager(ExecutionEntityStore entityStore, ITimeSeriesDataContainerManager containerManager, ILogger<ComputeManager> logger)
        {
            this.entityStore = entityStore;
            this.containerManager = containerManager;
            this.logger = logger;
        }

        // Writes the series into the data container of the loaded simulation.
        public void Compute(OutputTimeSeriesComputeOptions options)
        {
            var simulation = entityStore.Simulation ?? throw new InvalidOperationException("No simulation is loaded.");
            var container = AsyncHelper.RunSynchronously(() => containerManager.GetAsync(SimulationConfiguration.GetDataContainerName(simulation.Id)));
            var count = SeriesComputation.Compute(entityStore.Entities, container, options.TimeSeries, options.StartTime, options.EndTime);
            logger.LogInformation("{Count} samples computed for {Series} series from {Start} to {End}", count, options.TimeSeries.Count, options.StartTime, options.EndTime);
        }
    }

    internal static class SeriesComputation
    {
        // Only scalar series have a compute method: at each time an output gets the sum of its inputs' values (NaN values
        // left out; all NaN: NaN) plus the constant, valid when all inputs are, missing when one is.
        public static int Compute(IReadOnlyCollection<IEntityBase> entities, TimeSeriesDataContainer container,
            IEnumerable<TimeSeriesBase> series, DateTime start, DateTime end)
        {
            var count = 0;
            foreach (var output in series.OfType<ScalarTimeSeries>())
            {
                var (inputs, constant) = GetInputs(output, entities);
                var samples = inputs.Where(i => i.Id != output.Id)
                    .SelectMany(i => AsyncHelper.RunSynchronously(() => i.GetDataSamplesAsync(new IntervalTimeSeriesQuery(start, end), container)))
                    .GroupBy(s => s.Time)
                    .Select(g => new DataSample<double>(g.Key,
                        g.All(s => double.IsNaN(s.Value)) ? double.NaN : g.Where(s => !double.IsNaN(s.Value)).Sum(s => s.Value) + constant,
                        (g.All(s => s.IsValid) ? DataSampleStatus.Valid : DataSampleStatus.None) | (g.Any(s => s.IsMissing) ? DataSampleStatus.Missing : DataSampleStatus.None)))
                    .ToList();
                AsyncHelper.RunSynchronously(() => output.SaveDataSamplesAsync(samples, container));
                count += samples.Count;
            }
            return count;
        }

        private static (IReadOnlyList<ScalarTimeSeries> Inputs, double Constant) GetInputs(ScalarTimeSeries series, IReadOnlyCollection<IEntityBase> entities)
        {
            var allSeries = entities.OfType<TimeSeriesBase>().ToList();
            var inputs = new List<TimeSeriesBase>();
            var constant = 0.0;
            foreach (var term in (series.ComputeMethod ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (double.TryParse(term, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    constant += value;
                    continue;
                }
                var input = allSeries.FirstOrDefault(s => s.Name == term || s.Id.ToString().Equals(term, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"The compute method of '{series.Name}' refers to the unknown series '{term}'.");
                inputs.Add(input);
            }
            return (inputs.OfType<ScalarTimeSeries>().ToList(), constant);
        }
    }
}

namespace FendaVia.Influx.Execution
{
    using FendaVia.Em2s;
    using FendaVia.Em2s.Execution;

    public interface IComputeDispatcher : IDisposable
    {
        void AppendObservedCompute<T>(DateTime startTime, DateTime endTime, IEnumerable<TimeSeriesBase<T>> series);
    }

    public interface IComputeDispatcherFactory
    {
        IComputeDispatcher Create(ILogger logger, string name, bool deferred, TimeSeriesDataContainer container);
    }

    public class ComputeDispatcherFactory : IComputeDispatcherFactory
    {
        private readonly IExecutionEntityStore entityStore;

        public ComputeDispatcherFactory(IExecutionEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        public IComputeDispatcher Create(ILogger logger, string name, bool deferred, TimeSeriesDataContainer container)
        {
            return new ComputeDispatcher(entityStore, logger, name, deferred, container);
        }

        // Computes the appended series at once, or when disposed if deferred.
        private sealed class ComputeDispatcher : IComputeDispatcher
        {
            private readonly IExecutionEntityStore entityStore;
            private readonly ILogger logger;
            private readonly string name;
            private readonly bool deferred;
            private readonly TimeSeriesDataContainer container;
            private readonly List<(DateTime Start, DateTime End, TimeSeriesBase[] Series)> pending = new List<(DateTime, DateTime, TimeSeriesBase[])>();

            public ComputeDispatcher(IExecutionEntityStore entityStore, ILogger logger, string name, bool deferred, TimeSeriesDataContainer container)
            {
                this.entityStore = entityStore;
                this.logger = logger;
                this.name = name;
                this.deferred = deferred;
                this.container = container;
            }

            public void AppendObservedCompute<T>(DateTime startTime, DateTime endTime, IEnumerable<TimeSeriesBase<T>> series)
            {
                pending.Add((startTime, endTime, series.Cast<TimeSeriesBase>().ToArray()));
                if (!deferred)
                {
                    Flush();
                }
            }

            public void Dispose()
            {
                Flush();
            }

            private void Flush()
            {
                foreach (var (start, end, series) in pending)
                {
                    var count = SeriesComputation.Compute(entityStore.Entities, container, series, start, end);
                    logger.LogInformation("{Dispatcher}: {Count} samples computed for {Series} series in {Container} from {Start} to {End}",
                        name, count, series.Length, container.Name, start, end);
                }
                pending.Clear();
            }
        }
    }
}
