/*
 * Numerator for Population1. A patient counts when at least one initiation date exists, from SUD
 * medication orders, administrations or psychosocial visits within 14 days of the episode. It
 * reads the Query that PatientPopulation set.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS137v13Population1Evaluator : CMS137v13Base
    {
        public CMS137v13Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            if (Query.TreatmentInitiationWithNonMedicationInterventionDates.Count > 0 ||
                Query.TreatmentInitiationWithMedicationOrderDates.Count > 0)
            {
                result.SetNumerator();
            }
        }
    }
}
