/*
 * Places a patient in CMS347v8 population 1 when a new per-patient query finds prior ASCVD and at
 * least one qualifying encounter during the period.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using static Cqm.Measures.EP.CMS347v8Base;

namespace Cqm.Measures.EP
{
    internal class CMS347v8Population1Evaluator : CMS347v8Base
    {
        public CMS347v8Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS347v8Query(patient, period);
            // Because && short-circuits, the encounter list is built only when the ASCVD check
            // holds.
            if (Query.ExistsAscvdDiagnosisOrProcedureBeforeEndOfMeasurementPeriod && Query!.QualifyingEncounterDuringDayOfMeasurementPeriod.Count != 0)
            {
                result.SetPatientPopulation(1);
            }
        }
    }
}
