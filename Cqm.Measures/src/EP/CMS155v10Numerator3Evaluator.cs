/*
 * Third population: inherits population, strata and exclusion unchanged, and counts the patient
 * when any performed physical activity counseling intervention starts during the period; its end
 * may fall outside.
 */
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{

    public class CMS155v10Numerator3Evaluator : CMS155v10Numerator1Evaluator
    {
        public CMS155v10Numerator3Evaluator()
        {
            Name = "Population3";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            if (patient
                .InterventionPerformed
                .Any(ip => TemporalOps.StartsDuring(ip, period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_CounselingPhysicalActivity)))
            {
                result.SetNumerator(1);
            }
        }
    }
}
