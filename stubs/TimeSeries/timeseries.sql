-- Stand-in for the Em2s time series store (SQL Server in the platform): data containers, observed samples, forecasts.
-- Times are UTC text 'yyyy-MM-dd HH:mm:ss'; TimeSeriesId is the series Guid as text (compared case-insensitively).
CREATE TABLE IF NOT EXISTS DataContainer (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    IsDefault INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS DataSample (
    DataContainerId INTEGER NOT NULL,
    TimeSeriesId TEXT NOT NULL COLLATE NOCASE,
    Time TEXT NOT NULL,
    Value REAL NULL,
    Data BLOB NULL,
    IsValid INTEGER NOT NULL DEFAULT 1,
    IsMissing INTEGER NOT NULL DEFAULT 0,
    Quality INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (DataContainerId, TimeSeriesId, Time)
);

CREATE TABLE IF NOT EXISTS ForecastDataSample (
    DataContainerId INTEGER NOT NULL,
    TimeSeriesId TEXT NOT NULL COLLATE NOCASE,
    ForecastTime TEXT NOT NULL,
    Time TEXT NOT NULL,
    Value REAL NULL,
    Data BLOB NULL,
    IsValid INTEGER NOT NULL DEFAULT 1,
    IsMissing INTEGER NOT NULL DEFAULT 0,
    Quality INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (DataContainerId, TimeSeriesId, ForecastTime, Time)
);
