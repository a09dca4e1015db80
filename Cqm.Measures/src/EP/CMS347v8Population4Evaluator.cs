/*
 * Places a patient in CMS347v8 population 4 when the query's age-40-to-75 high ten-year
 * cardiovascular risk check holds and a qualifying encounter falls in the period.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using static Cqm.Measures.EP.CMS347v8Base;

namespace Cqm.Measures.EP
{
    internal class CMS347v8Population4Evaluator : CMS347v8Base
    {
        public CMS347v8Population4Evaluator()
        {
            Name = "Population4";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS347v8Query(patient, period);
            // If either test fails, the population is left unset rather than set to zero.
            if (Query.IsAge40To75AndHaveA10YearCvdRiskOfHighWithoutAscvdAndHighLdlAndDiabetes && Query!.QualifyingEncounterDuringDayOfMeasurementPeriod.Count != 0)
            {
                result.SetPatientPopulation(1);
            }
        }
    }
}
