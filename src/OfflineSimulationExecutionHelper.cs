/*
 * Static helpers that choose which time series take part in an offline simulation and start
 * computation of the series it depends on. A series is selected either because its source
 * references one of the template's data connectors, read by reflection, or because it is manually
 * sourced. Extra series come from duplication models matching the template's loop tasks.
 * Dependencies are the series whose sample range overlaps the initialization-corrected simulation
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s;
using FendaVia.Em2s.Sql;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.TimeSeries;
using Lordetro.Em2s.Application.Foundation;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation
{
   public static class OfflineSimulationExecutionHelper
   {
      public static TimeSeriesBase<T>[] GetOfflineSimulationTimeSeries<T>(IEntityBase[] entities, SimulationTemplate template)
      {
         return entities.OfType<TimeSeriesBase<T>>()
                            .Where(e => e.Source != null && (HasRequiredConnector<T>(e.Source, template.Connectors) || e.Source is IManualDataSource))
                            .ToArray();
      }

      public static TimeSeriesBase<T>[] GetAllExtraSeries<T>(OfflineSimulationTaskContext context, OfflineSimulation simulation, IEntityBase[] entities, IEnumerable<SimulationTemplateLoop> loops)
      {
         var extraSeries = new List<TimeSeriesBase<T>>();

         var tasks = loops.SelectMany(e => e.Tasks).SelectNonNull<EntityBase>().ToArray();
         if (tasks.Any())
         {
            var taskIds = tasks.Select(e => e.Id).ToArray();

            var extraEditors = entities.OfType<IOfflineDuplicationModel<T>>().Where(e => taskIds.Contains(e.Id)).ToArray();
            foreach (var extraEditor in extraEditors)
            {
               // Each matching editor gets its own configuration repository for the simulation's
               // version. The repository is disposed right after that editor's extra series are
               // copied into the list.
               using (var repository = context.CreateConfigurationRepository(simulation.ConfigurationVersionId))
               {
                  extraSeries.AddRange(extraEditor.GetExtraSeries(repository, context.ModelMetadata).ToArray());
               }
            }
         }

         // Distinct drops a series returned by more than one editor. With no loop tasks the result
         // is empty.
         return extraSeries.Distinct().ToArray();
      }

      public static void ComputeDependencies<T>(IExecutionEntityStore entityStore, IComputeDispatcherFactory computeDispatcherFactory, TimeSeriesDataContainer container, OfflineSimulation simulation, ILogger logger)
      {
         var template = entityStore.GetEntity<SimulationTemplate>(simulation.SimulationTemplateId.Value);
         var correctedStart = simulation.Start - template.Initialization;

         var series = entityStore.GetEntities<TimeSeriesBase<T>>().Where(serie =>
         {
            // Ici le TimeSeris.Source doit etre diffrent de ModelDataSource<T>
            // sinon cela cre une boucle sans fin
            if (serie.Source != null && !(serie.Source is ModelDataSource<T>) &&
            (serie.LastDataSampleTime != null && serie.FirstDataSampleTime != null))
            {
               // Keeps series whose data overlaps the window. With a corrected start at day 8 and
               // an end at day 20, a series holding days 5 to 9 is kept and one ending at day 7 is
               // not.
               return correctedStart <= serie.LastDataSampleTime && simulation.End.Value >= serie.FirstDataSampleTime;
            }

            return false;
         });

         using (var dispatcher = computeDispatcherFactory.Create(logger, "Simulation", false, container))
         {
            dispatcher.AppendObservedCompute(correctedStart, simulation.End.Value, series);
         }
      }

      private static bool HasRequiredConnector<T>(TimeSeriesSource<T> source, IList<InfluxDataConnector> connectors)
      {
         // The property is looked up by name, public or not, so any source type that exposes
         // DataConnectorReference can match. A missing property, a null value, or a value that is
         // not an IEntityReference all give false.
         var property = source.GetType().GetProperty("DataConnectorReference", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
         if(property == null)
         { 
            return false;
         }

         var dataConnectorReference = property.GetValue(source) as IEntityReference;

         if (dataConnectorReference == null)
         {
            return false;
         }

         return connectors.Any(connector => connector.Id == dataConnectorReference.Id);
      }      
   }
}
