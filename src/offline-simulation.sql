-- Schema of the offline simulation application's own tables (SQLite). The platform table Simulation is in stubs/Execution/simulation.sql.
CREATE TABLE IF NOT EXISTS InfluxOfflineSimulation (
    SimulationId INTEGER NOT NULL PRIMARY KEY REFERENCES Simulation(Id) ON DELETE CASCADE,
    Description TEXT NULL,
    StartDate TEXT NOT NULL,
    EndDate TEXT NOT NULL,
    CreationDate TEXT NOT NULL,
    IsArchived INTEGER NOT NULL DEFAULT 0,
    IsLocked INTEGER NOT NULL DEFAULT 0,
    Deleted INTEGER NOT NULL DEFAULT 0,
    IsInitialized INTEGER NOT NULL DEFAULT 0,
    IsInError INTEGER NOT NULL DEFAULT 0,
    ErrorMessage TEXT NULL,
    IsSimulated INTEGER NOT NULL DEFAULT 0,
    TemplateId TEXT NULL,
    ReferenceRainfall INTEGER NOT NULL DEFAULT 0,
    SimulationType INTEGER NOT NULL DEFAULT 0,
    HydraulicEventId TEXT NULL,
    Rainfalls TEXT NULL
);

CREATE TABLE IF NOT EXISTS InfluxOfflineSimulationHydraulicEvent (
    Id TEXT NOT NULL PRIMARY KEY,
    StartDate TEXT NOT NULL,
    EndDate TEXT NOT NULL,
    AreaId TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS InfluxOfflineSimulationHydraulicEventValue (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DefinitionId TEXT NOT NULL,
    HydraulicEventId TEXT NOT NULL REFERENCES InfluxOfflineSimulationHydraulicEvent(Id) ON DELETE CASCADE,
    ValueIdentifier TEXT NULL,
    ReferenceValue REAL NOT NULL,
    ReferenceDisplayValue TEXT NULL
);
