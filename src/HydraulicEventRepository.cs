/*
 * Stores, deletes and loads hydraulic events by mapping between the HydraulicEvent and
 * HydraulicEventValue models and their database entities. Every public method opens its own
 * context through the factory inside a using block, so no context or tracked entity outlives a
 * call. An Id that is already stored makes Add return without changes. An unknown Id makes Delete
 * do nothing. Reading returns only the events whose Ids were asked for, with their reference
 * values loaded in the same query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;

namespace FendaVia.Influx.OfflineSimulation
{
    public class HydraulicEventRepository : IHydraulicEventRepository
    {
        private readonly IHydraulicEventDbContextFactory dbContextFactory;

        public HydraulicEventRepository(IHydraulicEventDbContextFactory dbContextFactory)
        {
            this.dbContextFactory = dbContextFactory;
        }

        public void AddHydraulicEvent(HydraulicEvent hydraulicEvent)
        {
            using (var dataContext = CreateDataContext())
            {
                // SingleOrDefault throws if more than one row matches, but Id is the table key, so
                // at most one can match.
                var exists = dataContext.HydraulicEvent
                    .SingleOrDefault(s => s.Id == hydraulicEvent.Id) is not null;

                // An event already stored under this Id is left as it is: the incoming dates, area
                // and values are not merged in.
                if (exists)
                {
                    return;
                }

                var hydraulicEventDatabase = new InfluxOfflineSimulationHydraulicEventDatabase
                {
                    Id = hydraulicEvent.Id,
                    StartDate = hydraulicEvent.StartDate,
                    EndDate = hydraulicEvent.EndDate,
                    AreaId = hydraulicEvent.AreaId
                };

                hydraulicEventDatabase.ReferenceValues = new Collection<InfluxOfflineSimulationHydraulicEventValueDatabase>();

                // ReferenceValues must not be null, or the foreach throws before anything is
                // saved. An empty list stores the event with no values.
                foreach (var referenceValue in hydraulicEvent.ReferenceValues)
                {
                    // The value's own Id is left at 0, so EF Core generates it on insert because
                    // it is an integer key.
                    var hydraulicEventValueDatabase = new InfluxOfflineSimulationHydraulicEventValueDatabase
                    {
                        HydraulicEventId = hydraulicEvent.Id,
                        DefinitionId = referenceValue.DefinitionId,
                        ValueIdentifier = referenceValue.ValueIdentifier,
                        ReferenceValue = referenceValue.ReferenceValue,
                        ReferenceDisplayValue = referenceValue.ReferenceDisplayValue
                    };
                    hydraulicEventDatabase.ReferenceValues.Add(hydraulicEventValueDatabase);        
                }
               
                // Adding the root also adds the value entities attached to it, so one SaveChanges
                // inserts the event and all its values together.
                dataContext.HydraulicEvent.Add(hydraulicEventDatabase);
                dataContext.SaveChanges();
            }
        }

        public void DeleteHydraulicEvent(Guid hydraulicEventId)
        {
            using (var dataContext = CreateDataContext())
            {
                var hydraulicEventToDelete = dataContext.HydraulicEvent
                    .SingleOrDefault(d => d.Id == hydraulicEventId);

                // When no row matches, nothing is removed and SaveChanges is not called.
                if (hydraulicEventToDelete != null)
                {
                    dataContext.HydraulicEvent.Remove(hydraulicEventToDelete);
                    dataContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Ids with no matching row are skipped, so the list can be shorter than the input. Result
        /// order follows the query, not the order of the requested Ids.
        /// </summary>
        public List<HydraulicEvent> GetHydraulicEvents(IEnumerable<Guid> hydraulicEventIds)
        {
            var hydraulicEvents = new List<HydraulicEvent>();
            using (var dataContext = CreateDataContext())
            {
                // Include loads the reference values in the same query. ToList materialises the
                // rows before the context is disposed. Contains on the Id list becomes an IN
                // filter in SQL.
                foreach (var hydraulicEventDatabase in dataContext.HydraulicEvent.AsQueryable()
                             .Include(e => e.ReferenceValues)
                             .Where(e => hydraulicEventIds.Contains(e.Id)).ToList())
                {
                    // Value rows are mapped back without their database Id or parent link, so the
                    // model carries only the payload fields.
                    var hydraulicEvent = new HydraulicEvent
                    {
                        Id = hydraulicEventDatabase.Id,
                        StartDate = hydraulicEventDatabase.StartDate,
                        EndDate = hydraulicEventDatabase.EndDate,
                        AreaId = hydraulicEventDatabase.AreaId,
                        ReferenceValues = hydraulicEventDatabase.ReferenceValues.Select(rv => new HydraulicEventValue
                        {
                            DefinitionId = rv.DefinitionId,
                            ValueIdentifier = rv.ValueIdentifier,
                            ReferenceValue = rv.ReferenceValue,
                            ReferenceDisplayValue = rv.ReferenceDisplayValue
                        }).ToList()
                    };

                    hydraulicEvents.Add(hydraulicEvent);
                }
            }

            return hydraulicEvents;
        }

        private IHydraulicEventRepositoryContext CreateDataContext()
        {
            return dbContextFactory.CreateDbContext();
        }
    }
}
