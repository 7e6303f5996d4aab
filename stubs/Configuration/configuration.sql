-- Stand-in for the Em2s platform configuration store: versions and their entities (JSON).
CREATE TABLE IF NOT EXISTS ConfigurationVersion (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    Description TEXT NULL,
    StartDate TEXT NOT NULL,
    EndDate TEXT NULL
);
CREATE TABLE IF NOT EXISTS ConfigurationEntity (
    VersionId INTEGER NOT NULL,
    Id TEXT NOT NULL,
    TypeName TEXT NOT NULL,
    Json TEXT NOT NULL,
    PRIMARY KEY (VersionId, Id)
);
