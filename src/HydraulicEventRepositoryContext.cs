/*
 * EF Core context for SQL Server with two tables: one of hydraulic events, keyed by Guid, and one
 * of their reference values, keyed by a numeric Id. The connection string is read once from
 * configuration under a fixed name and applied in OnConfiguring, so every instance connects with
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace FendaVia.Influx.OfflineSimulation
{
    [ExcludeFromCodeCoverage]
    public class HydraulicEventRepositoryContext : DbContext, IHydraulicEventRepositoryContext
    {
        private const string ConnectionStringName = "DefaultEm2sRepository";

        private readonly string connectionString;


        public HydraulicEventRepositoryContext(IConfiguration configuration)
        {
            // If the configuration has no entry under this name, GetConnectionString returns null.
            connectionString = configuration.GetConnectionString(ConnectionStringName);
        }

        public DbSet<InfluxOfflineSimulationHydraulicEventDatabase> HydraulicEvent => Set<InfluxOfflineSimulationHydraulicEventDatabase>();

        public DbSet<InfluxOfflineSimulationHydraulicEventValueDatabase> HydraulicEventValue => Set<InfluxOfflineSimulationHydraulicEventValueDatabase>();


        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlServer(connectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<InfluxOfflineSimulationHydraulicEventDatabase>().ToTable("InfluxOfflineSimulationHydraulicEvent")
                .HasKey(e => e.Id);

            // One event owns many values. On each value, the HydraulicEvent navigation and the
            // HydraulicEventId column form the link back to its event.
            modelBuilder.Entity<InfluxOfflineSimulationHydraulicEventDatabase>()
                .HasMany(e => e.ReferenceValues)
                .WithOne(e => e.HydraulicEvent);

            modelBuilder.Entity<InfluxOfflineSimulationHydraulicEventValueDatabase>().ToTable("InfluxOfflineSimulationHydraulicEventValue")
                .HasKey(e => e.Id);
           
            base.OnModelCreating(modelBuilder);
        }
    }
}
