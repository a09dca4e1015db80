using System;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

/// <summary>
/// Evaluator for CMS69v12: Preventive Care and Screening: Body Mass Index (BMI) Screening and
/// Follow-up for Patients Age Five and Older
/// EP version of the measure.
/// This measure is a process measure that assesses the percentage of visits for patients
/// age five or older who were screened for high and low BMI and had appropriate follow-up
/// documented.
/// ECQI: https://ecqi.healthit.gov/ecqm/eh/2023/cms69v12
/// </summary>
public class CMS69v12Evaluator : MeasureEvaluator
{
    public CMS69v12Evaluator()
    {
        // The measure is identified by this id string, so it must stay exactly as written.
        MeasureId = "CMS69v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        // This evaluator has a single population, scored as a per-patient proportion like
        // CMS50v12. The population and numerator rules come from CMS69v12Population1Evaluator.
        AddLogic(new CMS69v12Population1Evaluator());
    }
}
