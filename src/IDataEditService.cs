/*
 * Returns all data edit forms for a simulation, or the one form with a given Guid.
 */
using FendaVia.Influx.Client;
using System;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.OfflineSimulation
{
    public interface IDataEditService
    {
        DataEditForm[] GetEditForms(int simulationId);
        DataEditForm GetEditForm(int simulationId, Guid formId);
    }
}
