/*
 * Places a patient in CMS347v8 population 2 when the per-patient query's age 20–75 LDL or
 * hypercholesterolemia check holds and a qualifying encounter falls in the period.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using static Cqm.Measures.EP.CMS347v8Base;

namespace Cqm.Measures.EP
{
    internal class CMS347v8Population2Evaluator : CMS347v8Base
    {
        public CMS347v8Population2Evaluator()
        {
            Name = "Population2";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS347v8Query(patient, period);
            // The encounter list is built only if the risk check passes; a failing patient leaves
            // the result untouched.
            if (Query.IsAge20To75WithLdlResultGte190OrHypercholesterolemiaWithoutAscvd && Query!.QualifyingEncounterDuringDayOfMeasurementPeriod.Count != 0)
            {
                result.SetPatientPopulation(1);
            }
        }
    }
}
