/*
 * Places a patient in CMS347v8 population 3 when the query's age-40-to-75 diabetes check holds and
 * at least one qualifying encounter exists in the period.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using static Cqm.Measures.EP.CMS347v8Base;

namespace Cqm.Measures.EP
{
    internal class CMS347v8Population3Evaluator : CMS347v8Base
    {
        public CMS347v8Population3Evaluator()
        {
            Name = "Population3";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Query is replaced on every call, so a previous patient's results are not reused for
            // this one.
            Query = new CMS347v8Query(patient, period);
            if (Query.IsAge40To75WithDiabetesWithoutAscvdOrLdlGte190OrHypercholesterolemia && Query!.QualifyingEncounterDuringDayOfMeasurementPeriod.Count != 0)
            {
                result.SetPatientPopulation(1);
            }
        }
    }
}
