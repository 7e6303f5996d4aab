/*
 * Exposes hydraulic events and their values as two EF Core sets. SaveChanges commits pending
 * changes and returns the number of affected rows.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IHydraulicEventRepositoryContext : IDisposable
    {
        DbSet<InfluxOfflineSimulationHydraulicEventDatabase> HydraulicEvent { get; }
        DbSet<InfluxOfflineSimulationHydraulicEventValueDatabase> HydraulicEventValue { get; }

        int SaveChanges();
    }
}
