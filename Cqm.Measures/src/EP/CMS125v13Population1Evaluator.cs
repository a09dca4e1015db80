/*
 * Decides, for one patient and measurement period, whether the patient enters the population, is
 * excluded, and meets the numerator for a mammography measure. PatientPopulation builds the
 * private query object over the patient's records and stores it in the Query field.
 * DenominatorExclusion then reads that same object, so PatientPopulation must run first for each
 * patient. The query's properties are expression-bodied, so every read re-scans the patient's
 * diagnosis, procedure or encounter lists. The numerator check builds its own look-back window and
 * does not use the query.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS125v13Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Target site codes compared against an unspecified-laterality mastectomy diagnosis to
        /// decide which side it counts toward.
        /// </summary>
        const string AnatomicalLocationSiteLeft = "7771000";
        const string AnatomicalLocationSiteRight = "24028007";
        const string Diagnosis_Historyofbilateralmastectomy = "2.16.840.1.113883.3.464.1003.198.12.1068";
        const string Diagnosis_StatusPostLeftMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1069";
        const string Diagnosis_StatusPostRightMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1070";
        const string Diagnosis_UnilateralMastectomyUnspecifiedLaterality = "2.16.840.1.113883.3.464.1003.198.12.1071";
        const string DiagnosticStudyPerformed_Mammography = "2.16.840.1.113883.3.464.1003.108.12.1018";
        const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
        const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        const string ProcedurePerformed_BilateralMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1005";
        const string ProcedurePerformed_UnilateralMastectomyLeft = "2.16.840.1.113883.3.464.1003.198.12.1133";
        const string ProcedurePerformed_UnilateralMastectomyRight = "2.16.840.1.113883.3.464.1003.198.12.1134";
        /// <summary>
        /// Set by PatientPopulation and read by DenominatorExclusion, it holds the query for
        /// whichever patient was last passed to PatientPopulation.
        /// </summary>
        CMS125v13Query? Query;
        public CMS125v13Population1Evaluator()
        {
            Name = "Population1";
        }
        public override void DenominatorExclusion(
            MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Because && binds tighter than ||, one-sided evidence excludes only when paired with
            // evidence for the other side. For example, a left mastectomy procedure plus a
            // right-side diagnosis excludes. Any bilateral diagnosis or procedure, hospice, either
            // frailty condition or palliative care excludes on its own.
            if (patient.HasHospice(period) ||
                (Query.HasRightMastectomyDiagnosis ||
                Query.HasRightMastectomyProcedure) &&
                (Query.HasLeftMastectomyDiagnosis ||
                Query.HasLeftMastectomyProcedure) ||
                Query.HasBilateralMastectomyDiagnosis ||
                Query.HasBilateralMastectomyProcedure ||
                patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period) ||
                patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period) ||
                patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion();
            }
        }

        public override void Numerator(
            MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            // The window runs from October 1 of the year two years before the period's start year
            // up to the period end. For a period starting in year Y it begins on October 1 of Y-2,
            // whatever the period's start month and day.
            var scanRange = new DateRangeRef(
                new System.DateTime(period.EffectiveTime.Low.Year - 2, 10, 1),
                period.EffectiveTime.High);
            // A single mammography record whose end falls inside the window is enough to set the
            // numerator.
            if (patient.DiagnosticStudyPerformed.Any(dsp =>
                dsp.HasActivity(DiagnosticStudyPerformed_Mammography) &&
                dsp.EndsDuring(scanRange)))
            {
                result.SetNumerator();
            }
        }

        public override void PatientPopulation(
            MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Creating the query here is what makes Query available to DenominatorExclusion for
            // this patient.
            Query = new CMS125v13Query(patient, period);
            // All three conditions must hold: an administrative gender code of exactly "F", an age
            // at period end passing Between(52, 74), and at least one qualifying encounter.
            if (Query.PatientSexIsFemale &&
                patient.AgeAtEnd(period).Between(52, 74) &&
                Query.QualifyingEncounters.Count != 0)
            {
                result.SetPatientPopulation();
            }
        }

        /// <summary>
        /// Wraps the patient and period passed to the base EncounterQuery, whose _patient, _period
        /// and _encounters members the properties below read.
        /// </summary>
        private class CMS125v13Query : EncounterQuery
        {
            public CMS125v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
            }

            /// <summary>
            /// True when any diagnosis carries the bilateral history value set and passes the
            /// StartsBeforeEnd check against the period. Diagnoses are judged by StartsBeforeEnd
            /// while the procedure properties use EndsBeforeEnd.
            /// </summary>
            public bool HasBilateralMastectomyDiagnosis => _patient.Diagnosis.Any(d =>
                d.HasActivity(Diagnosis_Historyofbilateralmastectomy) &&
                d.StartsBeforeEnd(_period, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            public bool HasBilateralMastectomyProcedure => _patient.ProceduresPerformed.Any(pp =>
                pp.HasActivity(ProcedurePerformed_BilateralMastectomy) &&
                pp.EndsBeforeEnd(_period, TemporalUnit.Minute, TemporalBound.Low, 0, false));

            /// <summary>
            /// Parsed as status-post-left OR (unspecified laterality AND left site code). A missing
            /// TargetSiteCode makes ?.Code null, which never equals the left code, so an
            /// unspecified-laterality diagnosis without a site counts for neither side.
            /// </summary>
            public bool HasLeftMastectomyDiagnosis => _patient.Diagnosis.Any(d =>
                d.StartsBeforeEnd(_period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                (d.HasActivity(Diagnosis_StatusPostLeftMastectomy) ||
                d.HasActivity(Diagnosis_UnilateralMastectomyUnspecifiedLaterality) &&
                d.TargetSiteCode?.Code == AnatomicalLocationSiteLeft));

            public bool HasLeftMastectomyProcedure => _patient.ProceduresPerformed.Any(pp =>
                pp.EndsBeforeEnd(_period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                pp.HasActivity(ProcedurePerformed_UnilateralMastectomyLeft));

            /// <summary>
            /// Mirrors the left-side rule with the right-side value set and the right site code.
            /// </summary>
            public bool HasRightMastectomyDiagnosis => _patient.Diagnosis.Any(d =>
                d.StartsBeforeEnd(_period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                (d.HasActivity(Diagnosis_StatusPostRightMastectomy) ||
                d.HasActivity(Diagnosis_UnilateralMastectomyUnspecifiedLaterality) &&
                d.TargetSiteCode?.Code == AnatomicalLocationSiteRight));

            public bool HasRightMastectomyProcedure => _patient.ProceduresPerformed.Any(pp =>
                pp.EndsBeforeEnd(_period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                pp.HasActivity(ProcedurePerformed_UnilateralMastectomyRight));

            /// <summary>
            /// Uses an exact, case-sensitive string comparison, so any other spelling or a null
            /// code gives false.
            /// </summary>
            public bool PatientSexIsFemale => _patient.PatientRef.AdministrativeGenderCode == "F";

            /// <summary>
            /// Builds a fresh list on every read from the encounters that pass During for the
            /// period and that HasActivity accepts for the seven encounter value sets. Callers here
            /// use only its count.
            /// </summary>
            public List<EncounterRef> QualifyingEncounters
            {
                get
                {
                    var result = new List<EncounterRef>();
                    result.AddRange(_encounters.Where(enc =>
                    enc.During(_period) && enc.HasActivity(
                        EncounterPerformed_OfficeVisit,
                        EncounterPerformed_AnnualWellnessVisit,
                        EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp,
                        EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp,
                        EncounterPerformed_HomeHealthcareServices,
                        EncounterPerformed_VirtualEncounter,
                        EncounterPerformed_TelephoneVisits)));

                    return result;
                }
            }
        }
    }
}
