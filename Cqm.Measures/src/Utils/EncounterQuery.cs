using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Builds one list of encounters for a query.
    /// </summary>
    public delegate List<EncounterRef> QueryBuilder();

    /// <summary>
    /// Base of the per-patient queries of an evaluator: the patient, the period, the patient's
    /// performed encounters, and encounter lists built once each and kept by name.
    /// </summary>
    public abstract class EncounterQuery
    {
        protected readonly PatientRoot _patient;
        protected readonly MeasurementPeriod _period;
        protected readonly List<EncounterRef> _encounters;
        private readonly Dictionary<string, List<EncounterRef>> _built = new Dictionary<string, List<EncounterRef>>();

        protected EncounterQuery(PatientRoot patient, MeasurementPeriod period)
        {
            _patient = patient;
            _period = period;
            _encounters = patient.EncountersPerformed.ToList();
        }

        /// <summary>
        /// The patient's encounters left in the initial population (all of them until it is set).
        /// </summary>
        public List<EncounterRef> InitialPopulation => _encounters;

        /// <summary>
        /// The list kept under name, built by builder on the first call; the name defaults to the
        /// calling member.
        /// </summary>
        protected List<EncounterRef> GetOrBuild(QueryBuilder builder, [CallerMemberName] string name = null)
        {
            if (!_built.TryGetValue(name, out List<EncounterRef> list))
            {
                list = builder();
                _built[name] = list;
            }
            return list;
        }

        /// <summary>
        /// Narrows the patient's encounters and every list built so far to the initial population,
        /// so the later steps see only its encounters.
        /// </summary>
        public void SetInitialPopulation(IEnumerable<EncounterRef> population)
        {
            List<EncounterRef> keep = population.ToList();
            _encounters.RemoveAll(enc => !keep.Contains(enc));
            foreach (List<EncounterRef> list in _built.Values)
            {
                list.RemoveAll(enc => !keep.Contains(enc));
            }
        }

        /// <summary>
        /// Takes the encounters out of the patient's encounters and every list built so far, so
        /// the later steps no longer count them.
        /// </summary>
        public void RemoveAll(IEnumerable<EncounterRef> encounters)
        {
            List<EncounterRef> drop = encounters.ToList();
            _encounters.RemoveAll(drop.Contains);
            foreach (List<EncounterRef> list in _built.Values)
            {
                list.RemoveAll(drop.Contains);
            }
        }
    }
}
