/*
 * Decides whether a patient enters population 1, is excluded from it, and meets the numerator,
 * using a window that runs from eight months after the measurement period start to the period end.
 * PatientPopulation collects depression-linked office-visit encounters that end in that window for
 * patients who pass a 12-year age check. It stores those encounters under a fixed key in
 * result.Encounters and assigns age strata. DenominatorExclusion reads that list back, so it
 * relies on PatientPopulation having stored it. Numerator needs only a PHQ-9 total-score code with
 * a result in the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;


namespace Cqm.Measures.EP
{
    public class CMS160v7Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
        private const string Diagnosis_Dysthymia = "2.16.840.1.113883.3.67.1.101.1.254";
        private const string Diagnosis_MajorDepressionIncludingRemission = "2.16.840.1.113883.3.67.1.101.3.2444";
        private const string Diagnosis_PersonalityDisorder = "2.16.840.1.113883.3.67.1.101.1.246";
        private const string Diagnosis_PervasiveDevelopmentalDisorder = "2.16.840.1.113883.3.464.1003.105.12.1152";
        private const string Diagnosis_SchizophreniaorPsychoticDisorder = "2.16.840.1.113883.3.464.1003.105.12.1104";
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_ContactorOfficeVisit = "2.16.840.1.113762.1.4.1080.5";
        private const string EncounterPerformed_Palliativecareencounter = "2.16.840.1.113883.3.600.1.1575";
        private const string InterventionOrder_PalliativeCare = "2.16.840.1.113883.3.600.1.1579";
        /// <summary>
        /// Compared with ActivityCode.Code directly, unlike the other constants, which are matched
        /// against ActivityCode.ValueSets.
        /// </summary>
        private const string AssessmentPerformed_PatientHealthQuestionnaire9itemtotascoreReportedCode = "44261-6";
        /// <summary>
        /// Key for the qualifying encounter list in result.Encounters, shared between
        /// PatientPopulation and DenominatorExclusion.
        /// </summary>
        private const string DepressionEncounterSeptemberToDecember = nameof(DepressionEncounterSeptemberToDecember);
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";
        public CMS160v7Population1Evaluator()
        {
            Name = "Population1";
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The window runs from 8 months after the period start to the period end; for a period
            // starting on the first day of month 1, Low is the first day of month 9.
            var SeptemberToDecemberMeasurementPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddMonths(8),
                    High = period.EffectiveTime.High
                }
            };
            List<DiagnosisRef> depression = patient.Diagnosis.Where(diag => diag.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressionIncludingRemission) || diag.ActivityCode.ValueSets.Contains(Diagnosis_Dysthymia)).ToList();
            // A qualifying encounter is a contact or office visit that overlaps a depression
            // diagnosis, passes the 12-year age check at that encounter, and ends both within the
            // period and within the window.
            List<EncounterRef> DepressionEncounterSeptemberToDecember = patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ContactorOfficeVisit) && depression.Any(dep => enc.Overlaps(dep)) && patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 12, true) && enc.EndsDuring(period) && enc.EndsDuring(SeptemberToDecemberMeasurementPeriod)).ToList();
            if (DepressionEncounterSeptemberToDecember.Count > 0)
            {
                // Stored only when the list is non-empty; DenominatorExclusion indexes this key
                // directly.
                result.Encounters.Add(CMS160v7Population1Evaluator.DepressionEncounterSeptemberToDecember, DepressionEncounterSeptemberToDecember);
                result.SetPatientPopulation(1);
            };
            // Strata are tested independently over all qualifying encounters: Stratum 1 needs the
            // 12-year lower and 18-year upper bounds at one encounter, and Stratum 2 needs the
            // 18-year lower bound. With an empty list neither stratum is set.
            bool PatientAge1 = DepressionEncounterSeptemberToDecember.Any(dep => patient.Birth.StartsBeforeStart(dep, TemporalUnit.Year, TemporalBound.Low, 12, true) && patient.Birth.StartsBeforeStart(dep, TemporalUnit.Year, TemporalBound.High, 18, false));
            if (PatientAge1)
            {
                result.SetStratum(Stratum1);
            };
            bool PatientAge2 = DepressionEncounterSeptemberToDecember.Any(dep => patient.Birth.StartsBeforeStart(dep, TemporalUnit.Year, TemporalBound.Low, 18, true));
            if (PatientAge2)
            {
                result.SetStratum(Stratum2);
            };
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Same window as in PatientPopulation, rebuilt here because only the encounters are
            // shared.
            var SeptemberToDecemberMeasurementPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddMonths(8),
                    High = period.EffectiveTime.High
                }
            };

            // The palliative care order is tested with StartsBeforeEnd at minute granularity,
            // while the two encounter checks need overlap with the window and death must start
            // within it.
            bool DenominatorExclusion1 = patient.InterventionOrders.Any(ip => ip.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeCare) && ip.StartsBeforeEnd(SeptemberToDecemberMeasurementPeriod, TemporalUnit.Minute, TemporalBound.Low));

            bool DenominatorExclusion2 = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(EncounterPerformed_Palliativecareencounter) && ip.Overlaps(SeptemberToDecemberMeasurementPeriod));

            bool DenominatorExclusion3 = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) && ip.Overlaps(SeptemberToDecemberMeasurementPeriod));

            bool DenominatorExclusion4 = patient.PatientCharacteristicExpired.Any(pce => pce.StartsDuring(SeptemberToDecemberMeasurementPeriod));

            // Requires the entry added by PatientPopulation.
            List<EncounterRef> depressionEncounter = result.Encounters[DepressionEncounterSeptemberToDecember];

            // The listed diagnoses exclude the patient only when they overlap one of the stored
            // qualifying encounters, not merely the window.
            bool DenominatorExclusionadd1 = patient.Diagnosis.Any(d => (d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder) || d.ActivityCode.ValueSets.Contains(Diagnosis_PersonalityDisorder) || d.ActivityCode.ValueSets.Contains(Diagnosis_SchizophreniaorPsychoticDisorder) || d.ActivityCode.ValueSets.Contains(Diagnosis_PervasiveDevelopmentalDisorder)) && depressionEncounter.Any(enc => d.Overlaps(enc)));

            // Any one condition excludes the patient.
            if (DenominatorExclusion1 || DenominatorExclusion2 || DenominatorExclusion3 || DenominatorExclusion4 || DenominatorExclusionadd1)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var SeptemberToDecemberMeasurementPeriod = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddMonths(8),
                    High = period.EffectiveTime.High
                }
            };
            // Any assessment with the score code during the window and a non-empty result counts;
            // the value itself is not compared with any threshold.
            bool Numerator1 = patient.AssessmentPerformed.Any(ap => ap.ActivityCode.Code == AssessmentPerformed_PatientHealthQuestionnaire9itemtotascoreReportedCode && ap.During(SeptemberToDecemberMeasurementPeriod) && ap.Result != null && !string.IsNullOrEmpty(ap.Result.Value));
            if (Numerator1)
            {
                result.SetNumerator(1);
            }

        }
    }
}
