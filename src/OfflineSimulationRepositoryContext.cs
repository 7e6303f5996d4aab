/*
 * Maps offline simulations onto two SQL Server tables through EF Core: a Simulation row and an
 * InfluxOfflineSimulation row that shares its key in a one-to-one relation. The connection string
 * is read by name when the context is constructed and applied in OnConfiguring. The rainfall list
 * is stored through a value converter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.OfflineSimulation
{
    /// <summary>
    /// Row of the Simulation table, keyed by Id.
    /// </summary>
    public class SimulationDatabase
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int ConfigurationVersionId { get; set; }

        /// <summary>
        /// The InfluxOfflineSimulation row whose SimulationId equals this Id; null when it is not
        /// loaded.
        /// </summary>
        public virtual InfluxOfflineSimulationDatabase InfluxOfflineSimulation { get; set; }
    }

    public class InfluxOfflineSimulationDatabase
    {
        /// <summary>
        /// Both the primary key and the foreign key to SimulationDatabase.Id, so a simulation has
        /// at most one such row.
        /// </summary>
        public int SimulationId { get; set; }

        public virtual SimulationDatabase Simulation { get; set; }

        public string Description { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public DateTime CreationDate { get; set; }

        public bool IsArchived { get; set; }

        public bool IsLocked { get; set; }

        public bool Deleted { get; set; }

        public bool IsInitialized { get; set; }

        public bool IsInError { get; set; }

        public string ErrorMessage { get; set; }

        public bool IsSimulated { get; set; }

        public Guid? TemplateId { get; set; }

        public bool ReferenceRainfall { get; set; }

        public SimulationType SimulationType { get; set; }

        public Guid? HydraulicEventId { get; set; }

        /// <summary>
        /// Persisted through SimulationRainfallsConverter in a column of this table rather than as
        /// a related table.
        /// </summary>
        public SimulationRainfallCollection Rainfalls { get; set; }
    }

    [ExcludeFromCodeCoverage]
    public class OfflineSimulationRepositoryContext : DbContext, IOfflineSimulationRepositoryContext
    {
        private readonly string connectionString;

        public OfflineSimulationRepositoryContext(string connectionStringName, IConfiguration configuration)
        {
            // Reads the ConnectionStrings entry of that name; a missing entry gives null.
            connectionString = configuration.GetConnectionString(connectionStringName);
        }

        public DbSet<SimulationDatabase> Simulation => Set<SimulationDatabase>();

        public DbSet<InfluxOfflineSimulationDatabase> InfluxOfflineSimulation => Set<InfluxOfflineSimulationDatabase>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlServer(connectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SimulationDatabase>().ToTable("Simulation").HasKey(e => e.Id);

            modelBuilder.Entity<InfluxOfflineSimulationDatabase>().ToTable("InfluxOfflineSimulation")
                .HasKey(e => e.SimulationId);

            modelBuilder.Entity<InfluxOfflineSimulationDatabase>()
                .HasOne(e => e.Simulation)
                .WithOne(e => e.InfluxOfflineSimulation)
                .HasForeignKey<InfluxOfflineSimulationDatabase>(e => e.SimulationId);

            modelBuilder.Entity<InfluxOfflineSimulationDatabase>()
                .Property(e => e.Rainfalls)
                .HasConversion(new SimulationRainfallsConverter());

            base.OnModelCreating(modelBuilder);
        }
    }
}
