// Stand-in for the Em2s computations (compute dispatcher and compute manager): a computed series is written into a
// data container from its input series over the requested period. Inputs are the series named (or identified) in a
// scalar series' ComputeMethod, "A + B + 2.5" (sum of the inputs plus the constants), and the series its source refers to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FendaVia.Em2s.Sql;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using Microsoft.Extensions.Configuration;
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
        private readonly string connectionString;
        private readonly IExecutionEntityStore entityStore;
        private readonly ITimeSeriesDataContainerManager containerManager;
        private readonly ILogger<ComputeManager> logger;

        public ComputeManager(IConfiguration configuration, IExecutionEntityStore entityStore, ITimeSeriesDataContainerManager containerManager, ILogger<ComputeManager> logger)
        {
            connectionString = ExecutionDatabase.GetConnectionString(configuration);
            this.entityStore = entityStore;
            this.containerManager = containerManager;
            this.logger = logger;
        }

        // Writes the series into the data container of the loaded simulation.
        public void Compute(OutputTimeSeriesComputeOptions options)
        {
            var simulation = ((ExecutionEntityStore)entityStore).Simulation ?? throw new InvalidOperationException("No simulation is loaded.");
            var container = AsyncHelper.RunSynchronously(() => containerManager.GetAsync(SimulationConfiguration.GetDataContainerName(simulation.Id)));
            var count = SeriesComputation.Compute(connectionString, entityStore.Entities, container, options.TimeSeries, options.StartTime, options.EndTime);
            logger.LogInformation("{Count} samples computed for {Series} series from {Start} to {End}", count, options.TimeSeries.Count, options.StartTime, options.EndTime);
        }
    }

    internal static class SeriesComputation
    {
        public static int Compute(string connectionString, IReadOnlyCollection<IEntityBase> entities, TimeSeriesDataContainer container,
            IEnumerable<TimeSeriesBase> series, DateTime start, DateTime end)
        {
            using var connection = SqliteDatabase.Open(connectionString);
            using var transaction = connection.BeginTransaction();
            var count = 0;
            foreach (var output in series)
            {
                var (inputs, constant) = GetInputs(output, entities);
                count += Combine(connection, container.Id, output, inputs, constant, start, end);
            }
            transaction.Commit();
            return count;
        }

        // Scalar outputs: sum of the inputs' values at each time plus the constant; other outputs: a copy of the first input.
        public static int Combine(Microsoft.Data.Sqlite.SqliteConnection connection, int containerId, TimeSeriesBase output,
            IReadOnlyList<TimeSeriesBase> inputs, double constant, DateTime start, DateTime end)
        {
            var valueType = ValueType(output);
            inputs = inputs.Where(i => i.Id != output.Id && ValueType(i) == valueType).ToList();
            if (inputs.Count == 0)
            {
                return 0;
            }

            var scalar = valueType == typeof(double);
            var ids = string.Join(", ", inputs.Select((_, i) => "$in" + i));
            var select = scalar
                ? $"SELECT $container, $output, Time, SUM(Value) + $constant, NULL, MIN(IsValid), MAX(IsMissing), 0 FROM DataSample WHERE DataContainerId = $container AND TimeSeriesId IN ({ids}) AND Time >= $start AND Time <= $end GROUP BY Time"
                : "SELECT $container, $output, Time, Value, Data, IsValid, IsMissing, Quality FROM DataSample WHERE DataContainerId = $container AND TimeSeriesId = $in0 AND Time >= $start AND Time <= $end";
            var parameters = new List<(string, object)>
            {
                ("$container", containerId), ("$output", output.Id.ToString()), ("$constant", constant),
                ("$start", ExecutionDatabase.Format(start)), ("$end", ExecutionDatabase.Format(end))
            };
            parameters.AddRange(inputs.Select((input, i) => ("$in" + i, (object)input.Id.ToString())));
            return ExecutionDatabase.Execute(connection,
                "INSERT OR REPLACE INTO DataSample (DataContainerId, TimeSeriesId, Time, Value, Data, IsValid, IsMissing, Quality) " + select,
                parameters.ToArray());
        }

        private static Type ValueType(TimeSeriesBase series)
        {
            var type = series.GetType();
            while (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(TimeSeriesBase<>))
            {
                type = type.BaseType;
            }
            return type.GetGenericArguments()[0];
        }

        private static (IReadOnlyList<TimeSeriesBase> Inputs, double Constant) GetInputs(TimeSeriesBase series, IReadOnlyCollection<IEntityBase> entities)
        {
            var allSeries = entities.OfType<TimeSeriesBase>().ToList();
            var inputs = new List<TimeSeriesBase>();
            var constant = 0.0;
            var method = series.GetType().GetProperty("ComputeMethod")?.GetValue(series) as string;
            foreach (var term in (method ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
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

            var source = series.GetType().GetProperty("Source")?.GetValue(series);
            foreach (var property in source?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
            {
                var value = property.GetIndexParameters().Length == 0 ? property.GetValue(source) : null;
                var references = value is IEntityReference reference ? new[] { reference }
                    : value is IEnumerable list && value is not string ? list.OfType<IEntityReference>().ToArray()
                    : Array.Empty<IEntityReference>();
                inputs.AddRange(references.Select(r => allSeries.FirstOrDefault(s => s.Id == r.Id)).Where(s => s != null));
            }
            return (inputs, constant);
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
        private readonly string connectionString;
        private readonly IExecutionEntityStore entityStore;

        public ComputeDispatcherFactory(IConfiguration configuration, IExecutionEntityStore entityStore)
        {
            connectionString = ExecutionDatabase.GetConnectionString(configuration);
            this.entityStore = entityStore;
        }

        public IComputeDispatcher Create(ILogger logger, string name, bool deferred, TimeSeriesDataContainer container)
        {
            return new ComputeDispatcher(this, logger, name, deferred, container);
        }

        // Computes the appended series at once, or when disposed if deferred.
        private sealed class ComputeDispatcher : IComputeDispatcher
        {
            private readonly ComputeDispatcherFactory factory;
            private readonly ILogger logger;
            private readonly string name;
            private readonly bool deferred;
            private readonly TimeSeriesDataContainer container;
            private readonly List<(DateTime Start, DateTime End, TimeSeriesBase[] Series)> pending = new List<(DateTime, DateTime, TimeSeriesBase[])>();

            public ComputeDispatcher(ComputeDispatcherFactory factory, ILogger logger, string name, bool deferred, TimeSeriesDataContainer container)
            {
                this.factory = factory;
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
                    var count = SeriesComputation.Compute(factory.connectionString, factory.entityStore.Entities, container, series, start, end);
                    logger.LogInformation("{Dispatcher}: {Count} samples computed for {Series} series in {Container} from {Start} to {End}",
                        name, count, series.Length, container.Name, start, end);
                }
                pending.Clear();
            }
        }
    }
}
