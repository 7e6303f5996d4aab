/*
 * Exposes simulations and offline simulation records as two EF Core sets. Disposable; SaveChanges
 * returns the number of affected rows.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IOfflineSimulationRepositoryContext : IDisposable
    {
        DbSet<SimulationDatabase> Simulation { get; }
        DbSet<InfluxOfflineSimulationDatabase> InfluxOfflineSimulation { get; }

        int SaveChanges();
    }
}
