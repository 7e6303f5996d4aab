-- Stand-in for the Em2s platform Simulation table (read and written by ISimulationManager, mapped by the application's SimulationDatabase).
CREATE TABLE IF NOT EXISTS Simulation (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ConfigurationVersionId INTEGER NOT NULL,
    IsDefault INTEGER NOT NULL DEFAULT 0,
    DataContainerName TEXT NULL
);

-- Stand-in for the worksite (equipment constraint) data containers of the simulations.
CREATE TABLE IF NOT EXISTS WorksiteDataContainer (
    SimulationId INTEGER PRIMARY KEY,
    StartTime TEXT NOT NULL,
    EndTime TEXT NULL
);

-- Stand-in for the model execution history of a simulation (one row per executed model task and period).
CREATE TABLE IF NOT EXISTS ModelExecution (
    SimulationId INTEGER NOT NULL,
    TaskName TEXT NOT NULL,
    StartTime TEXT NOT NULL,
    EndTime TEXT NOT NULL,
    ExecutedAt TEXT NOT NULL
);
