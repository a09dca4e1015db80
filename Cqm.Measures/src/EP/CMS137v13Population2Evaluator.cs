/*
 * Numerator for Population2. A patient counts with a long-acting order or administration in the
 * 34-day engagement window after initiation, or with at least two short-acting or psychosocial
 * events there. It relies on the Query from PatientPopulation.
 */
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS137v13Population2Evaluator : CMS137v13Base
    {
        public CMS137v13Population2Evaluator()
        {
            Name = "Population2";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            if (Query.HasTreatmentEngagementWithLongActingMedication ||
                Query.HasTwoOrMoreTreatmentEngagementsWithShortActingMedicationOrNonMedicationIntervention)
            {
                result.SetNumerator();
            }
        }
    }
}
