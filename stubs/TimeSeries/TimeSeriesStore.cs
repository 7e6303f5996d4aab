// Stand-in for the Em2s SQL Server time series store: data containers, observed samples and forecasts
// in the SQLite tables of timeseries.sql (scalars in Value, fields as compressed bytes in Data).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FendaVia.Em2s.Sql;
using FendaVia.Em2s.TimeSeries.Sql;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace FendaVia.Em2s.TimeSeries
{
    public static class TimeSeriesStore
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private const string SampleColumns = "Time, Value, Data, IsValid, IsMissing, Quality";

        public static string ConnectionString { get; set; } = "Data Source=Em2s.db";

        internal static string Resolve(string connectionString) => string.IsNullOrEmpty(connectionString) ? ConnectionString : connectionString;

        internal static string FormatTime(DateTime time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture);

        internal static DateTime ParseTime(string text) =>
            DateTime.SpecifyKind(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), DateTimeKind.Utc);

        internal static TimeSeriesDataContainer CurrentContainer()
        {
            var simulationId = FendaVia.Influx.InfluxAsyncQueryOptions.SimulationId;
            return simulationId.HasValue
                ? GetOrCreateContainer(ConnectionString, SimulationConfiguration.GetDataContainerName(simulationId.Value))
                : GetDefaultContainer(ConnectionString);
        }

        internal static TimeSeriesDataContainer GetOrCreateContainer(string connectionString, string name)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            SqliteDatabase.Execute(connection, "INSERT OR IGNORE INTO DataContainer (Name) VALUES (@name)", ("@name", name));
            return FindContainers(connection, name, null).Single();
        }

        internal static TimeSeriesDataContainer GetDefaultContainer(string connectionString)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            var container = FindContainers(connection, null, true).FirstOrDefault();
            if (container != null)
                return container;
            SqliteDatabase.Execute(connection, "INSERT OR IGNORE INTO DataContainer (Name, IsDefault) VALUES ('Default', 1)");
            return FindContainers(connection, "Default", null).Single();
        }

        internal static List<TimeSeriesDataContainer> FindContainers(string connectionString, string name, bool? isDefault)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            return FindContainers(connection, name, isDefault);
        }

        private static List<TimeSeriesDataContainer> FindContainers(SqliteConnection connection, string name, bool? isDefault)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT Id, Name FROM DataContainer WHERE (@name IS NULL OR Name = @name) AND (@isDefault IS NULL OR IsDefault = @isDefault) ORDER BY Id";
            command.Parameters.AddWithValue("@name", (object)name ?? DBNull.Value);
            command.Parameters.AddWithValue("@isDefault", isDefault.HasValue ? (isDefault.Value ? 1 : 0) : DBNull.Value);
            var result = new List<TimeSeriesDataContainer>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(new TimeSeriesDataContainer(reader.GetInt32(0), reader.GetString(1)));
            return result;
        }

        internal static void PurgeContainer(string connectionString, int containerId)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            using var transaction = connection.BeginTransaction();
            SqliteDatabase.Execute(connection, "DELETE FROM DataSample WHERE DataContainerId = @c", ("@c", containerId));
            SqliteDatabase.Execute(connection, "DELETE FROM ForecastDataSample WHERE DataContainerId = @c", ("@c", containerId));
            SqliteDatabase.Execute(connection, "DELETE FROM DataContainer WHERE Id = @c", ("@c", containerId));
            transaction.Commit();
        }

        internal static List<DataSample<T>> ReadSamples<T>(string connectionString, int containerId, Guid seriesId, TimeSeriesQueryBase query)
        {
            var sql = $"SELECT {SampleColumns} FROM DataSample WHERE DataContainerId = @c AND TimeSeriesId = @s" + Filters(query);
            var parameters = new List<(string, object)> { ("@c", containerId), ("@s", seriesId.ToString()) };
            AddFilterParameters(parameters, query);
            if (query is InstantTimeSeriesQuery instant)
            {
                sql += " AND Time <= @t ORDER BY Time DESC LIMIT 1";
                parameters.Add(("@t", FormatTime(instant.Time)));
            }
            else
            {
                var interval = (IntervalTimeSeriesQuery)query;
                sql += " AND Time >= @start AND Time <= @end ORDER BY Time";
                parameters.Add(("@start", FormatTime(interval.StartTime)));
                parameters.Add(("@end", FormatTime(interval.EndTime)));
            }
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            return ReadSamples<T>(connection, sql, parameters);
        }

        internal static void SaveSamples<T>(string connectionString, int containerId, Guid seriesId, DateTime? forecastTime, IEnumerable<DataSample<T>> samples)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.CommandText = forecastTime.HasValue
                ? $"INSERT OR REPLACE INTO ForecastDataSample (DataContainerId, TimeSeriesId, ForecastTime, {SampleColumns}) VALUES (@c, @s, @f, @t, @v, @d, @valid, @missing, @q)"
                : $"INSERT OR REPLACE INTO DataSample (DataContainerId, TimeSeriesId, {SampleColumns}) VALUES (@c, @s, @t, @v, @d, @valid, @missing, @q)";
            command.Parameters.AddWithValue("@c", containerId);
            command.Parameters.AddWithValue("@s", seriesId.ToString());
            command.Parameters.AddWithValue("@f", forecastTime.HasValue ? FormatTime(forecastTime.Value) : DBNull.Value);
            var time = command.Parameters.Add("@t", SqliteType.Text);
            var value = command.Parameters.Add("@v", SqliteType.Real);
            var data = command.Parameters.Add("@d", SqliteType.Blob);
            var valid = command.Parameters.Add("@valid", SqliteType.Integer);
            var missing = command.Parameters.Add("@missing", SqliteType.Integer);
            var quality = command.Parameters.Add("@q", SqliteType.Integer);
            foreach (var sample in samples)
            {
                time.Value = FormatTime(sample.Time);
                value.Value = sample.Value is double number ? number : DBNull.Value;
                data.Value = sample.Value is double || sample.Value == null ? DBNull.Value : Encode(sample.Value);
                valid.Value = sample.IsValid ? 1 : 0;
                missing.Value = sample.IsMissing ? 1 : 0;
                quality.Value = (int)sample.Quality;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        internal static int DeleteSamples(string connectionString, int containerId, Guid seriesId, DateTime start, DateTime end)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            return SqliteDatabase.Execute(connection, "DELETE FROM DataSample WHERE DataContainerId = @c AND TimeSeriesId = @s AND Time >= @start AND Time <= @end",
                ("@c", containerId), ("@s", seriesId.ToString()), ("@start", FormatTime(start)), ("@end", FormatTime(end)));
        }

        internal static List<Forecast> ReadForecasts(string connectionString, int containerId, Guid seriesId, DateTime start, DateTime end)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT ForecastTime FROM ForecastDataSample WHERE DataContainerId = @c AND TimeSeriesId = @s AND ForecastTime >= @start AND ForecastTime <= @end ORDER BY ForecastTime";
            command.Parameters.AddWithValue("@c", containerId);
            command.Parameters.AddWithValue("@s", seriesId.ToString());
            command.Parameters.AddWithValue("@start", FormatTime(start));
            command.Parameters.AddWithValue("@end", FormatTime(end));
            var result = new List<Forecast>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(new Forecast(ParseTime(reader.GetString(0))));
            return result;
        }

        internal static ForecastDataSamples<T> ReadForecastSamples<T>(string connectionString, int containerId, Guid seriesId, TimeSeriesForecastDataIntervalQuery query)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT MAX(ForecastTime) FROM ForecastDataSample WHERE DataContainerId = @c AND TimeSeriesId = @s AND ForecastTime <= @f";
            command.Parameters.AddWithValue("@c", containerId);
            command.Parameters.AddWithValue("@s", seriesId.ToString());
            command.Parameters.AddWithValue("@f", FormatTime(query.Time));
            if (command.ExecuteScalar() is not string forecastTime)
                return null;
            var interval = query.DataSamplesQuery;
            var parameters = new List<(string, object)>
            {
                ("@c", containerId), ("@s", seriesId.ToString()), ("@f", forecastTime),
                ("@start", FormatTime(interval.StartTime)), ("@end", FormatTime(interval.EndTime))
            };
            AddFilterParameters(parameters, interval);
            var sql = $"SELECT {SampleColumns} FROM ForecastDataSample WHERE DataContainerId = @c AND TimeSeriesId = @s AND ForecastTime = @f AND Time >= @start AND Time <= @end"
                + Filters(interval) + " ORDER BY Time";
            return new ForecastDataSamples<T>(new Forecast(ParseTime(forecastTime)), ReadSamples<T>(connection, sql, parameters));
        }

        internal static int DeleteForecasts(string connectionString, IEnumerable<int> containerIds, Guid seriesId, DateTime fromForecastTime)
        {
            using var connection = SqliteDatabase.Open(Resolve(connectionString));
            return containerIds.Sum(containerId => SqliteDatabase.Execute(connection,
                "DELETE FROM ForecastDataSample WHERE DataContainerId = @c AND TimeSeriesId = @s AND ForecastTime >= @f",
                ("@c", containerId), ("@s", seriesId.ToString()), ("@f", FormatTime(fromForecastTime))));
        }

        private static string Filters(TimeSeriesQueryBase query) =>
            (query.IsValid.HasValue ? " AND IsValid = @isValid" : string.Empty) + (query.IsMissing.HasValue ? " AND IsMissing = @isMissing" : string.Empty);

        private static void AddFilterParameters(List<(string, object)> parameters, TimeSeriesQueryBase query)
        {
            if (query.IsValid.HasValue)
                parameters.Add(("@isValid", query.IsValid.Value ? 1 : 0));
            if (query.IsMissing.HasValue)
                parameters.Add(("@isMissing", query.IsMissing.Value ? 1 : 0));
        }

        private static List<DataSample<T>> ReadSamples<T>(SqliteConnection connection, string sql, IEnumerable<(string Name, object Value)> parameters)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            var result = new List<DataSample<T>>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var value = typeof(T) == typeof(double)
                    ? (T)(object)(reader.IsDBNull(1) ? double.NaN : reader.GetDouble(1))
                    : reader.IsDBNull(2) ? default : Decode<T>((byte[])reader.GetValue(2));
                var status = (reader.GetInt32(3) != 0 ? DataSampleStatus.Valid : DataSampleStatus.None)
                    | (reader.GetInt32(4) != 0 ? DataSampleStatus.Missing : DataSampleStatus.None);
                result.Add(new DataSample<T>(ParseTime(reader.GetString(0)), value, status, (DataSampleQuality)reader.GetInt32(5)));
            }
            return result;
        }

        private static byte[] Encode<T>(T value)
        {
            byte[] bytes = value switch
            {
                SpatialField field => SpatialFieldBinarySerializer.Instance.Serialize(field),
                TableField table => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(table.Rows.Select(r => r.Values))),
                _ => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value))
            };
            return CompressionHelper.CompressBytes(bytes);
        }

        private static T Decode<T>(byte[] data)
        {
            var bytes = CompressionHelper.DecompressBytes(data);
            if (typeof(T) == typeof(SpatialField))
                return (T)(object)SpatialFieldBinarySerializer.Instance.Deserialize(bytes);
            if (typeof(T) == typeof(TableField))
                return (T)(object)new TableField(JsonConvert.DeserializeObject<double?[][]>(Encoding.UTF8.GetString(bytes)));
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
        }
    }
}
