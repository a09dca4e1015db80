/*
 * Reuses the population, strata and exclusion logic of the Population1 evaluator under the name
 * Population3. The patient counts in the numerator when an intervention in the physical activity
 * counseling value set starts during the period.
 */
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS155v12Numerator3Evaluator : CMS155v12Numerator1Evaluator
{

    public CMS155v12Numerator3Evaluator() : base()
    {
        Name = "Population3";
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        if (patient.InterventionPerformed.Any(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_CounselingPhysicalActivity)))
        {
            result.SetNumerator(1);
        }
    }
}
