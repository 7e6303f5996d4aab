// Stand-in for the Em2s time series queries (instant, interval, forecast) and deletion criteria.
using System;
using System.Collections.Generic;

namespace FendaVia.Em2s.TimeSeries
{
    [Flags]
    public enum TimeSeriesExtensionQueryFlags
    {
        None = 0,
        IncludeRecordByStatus = 1,
        IncludeTags = 2
    }

    public abstract class TimeSeriesQueryBase
    {
        public bool? IsValid { get; set; }

        public bool? IsMissing { get; set; }

        public DateTime? SnapshotTime { get; set; }

        public bool IncludeRecordByStatus { get; set; }

        public bool IncludeTags { get; set; }
    }

    public class IntervalTimeSeriesQuery : TimeSeriesQueryBase
    {
        public IntervalTimeSeriesQuery(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public class InstantTimeSeriesQuery : TimeSeriesQueryBase
    {
        public InstantTimeSeriesQuery(DateTime time)
        {
            Time = time;
        }

        public DateTime Time { get; set; }
    }

    public class ForecastIntervalQuery
    {
        public ForecastIntervalQuery(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }
    }

    public class TimeSeriesForecastDataIntervalQuery
    {
        public TimeSeriesForecastDataIntervalQuery(DateTime timeOfReference, IntervalTimeSeriesQuery dataQuery)
        {
            Time = timeOfReference;
            DataSamplesQuery = dataQuery;
        }

        public TimeSeriesForecastDataIntervalQuery(DateTime timeOfReference, DateTime startTime, DateTime endTime)
            : this(timeOfReference, new IntervalTimeSeriesQuery(startTime, endTime))
        {
        }

        public DateTime Time { get; }

        public IntervalTimeSeriesQuery DataSamplesQuery { get; }
    }

    public class DataSamplesDeletionCriteria
    {
        public DataSamplesDeletionCriteria(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; }

        public DateTime End { get; }
    }

    public class TimeSeriesDataSamplesDeletion
    {
        public TimeSeriesDataSamplesDeletion(ITimeSeries timeSeries, DataSamplesDeletionCriteria criteria)
        {
            TimeSeries = timeSeries;
            Criteria = criteria;
        }

        public ITimeSeries TimeSeries { get; }

        public DataSamplesDeletionCriteria Criteria { get; }
    }

    public class TimeSeriesDataSamplesDeletionCriteria
    {
        public List<TimeSeriesDataSamplesDeletion> TimeSeries { get; } = new List<TimeSeriesDataSamplesDeletion>();
    }

    public class TimeSeriesDataSamplesDeletionOptions
    {
    }

    public class TimeSeriesDataSamplesDeletionResult
    {
        public TimeSeriesDataSamplesDeletionResult(TimeSeriesBase timeSeries, int count)
        {
            TimeSeries = timeSeries;
            Count = count;
        }

        public TimeSeriesBase TimeSeries { get; }

        public int Count { get; }
    }

    public enum ForecastDeletionTimeQueryType
    {
        Deletion
    }

    public class ForecastDeletionCriteria
    {
        public DateTime DeletionTime { get; set; }

        public ForecastDeletionTimeQueryType DeletionTimeQueryType { get; set; }
    }
}
