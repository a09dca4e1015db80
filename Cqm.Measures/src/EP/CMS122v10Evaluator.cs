/*
 * Evaluates measure CMS122v10 for one patient as a proportion measure with a single population.
 * The measure class only registers its identity and one logic object, and the logic object answers
 * the population, exclusion and numerator questions in three overrides. Each override reads the
 * patient record, matches activity codes against value-set identifiers held in constants, and
 * checks their timing against the measurement period with the shared temporal helpers. A test that
 * passes calls the matching setter on the shared LogicResult with 1; a test that fails calls
 * nothing, so the result keeps whatever the caller put there.
 */
using System;
using System.Globalization;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{    
    public class CMS122v10Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Registers exactly one logic object, so every population this measure reports comes from
        /// CMS122v10Population1Evaluator.
        /// </summary>
        public CMS122v10Evaluator() {
            this.MeasureId = "CMS122v10";
            this.Subject = MeasureSubject.Patient;
            this.Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS122v10Population1Evaluator());
        }
    }
    /// <summary>
    /// None of the three overrides returns a value; each writes its outcome only through the
    /// LogicResult passed in.
    /// </summary>
    public class CMS122v10Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Each dotted identifier is compared with the entries of an ActivityCode.ValueSets
        /// collection, so a record counts only when its code was already mapped to that exact
        /// string.
        /// </summary>
        private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        private const string Diagnosis_FrailtyDiagnosis = "2.16.840.1.113883.3.464.1003.113.12.1074";
        private const string Diagnosis_AdvancedIllness = "2.16.840.1.113883.3.464.1003.110.12.1082";
        private const string Symptom_FrailtySymptom = "2.16.840.1.113883.3.464.1003.113.12.1075";
        private const string EncounterPerformed_AcuteInpatient = "2.16.840.1.113883.3.464.1003.101.12.1083";
        private const string EncounterPerformed_CareServicesInLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_ED = "2.16.840.1.113883.3.464.1003.101.12.1085";
        private const string EncounterPerformed_FrailtyEncounter = "2.16.840.1.113883.3.464.1003.101.12.1088";
        private const string EncounterPerformed_NonacuteInpatient = "2.16.840.1.113883.3.464.1003.101.12.1084";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_Observation = "2.16.840.1.113883.3.464.1003.101.12.1086";
        private const string EncounterPerformed_Outpatient = "2.16.840.1.113883.3.464.1003.101.12.1087";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string LaboratoryTest_HbA1c = "2.16.840.1.113883.3.464.1003.198.12.1013";
        private const string MedicationActive_DementiaMedications = "2.16.840.1.113883.3.464.1003.196.12.1510";
        private const string Intervention_HospiceCareAmbulatory = "2.16.840.1.113762.1.4.1108.15";
        private const string Device_FrailtyDevice = "2.16.840.1.113883.3.464.1003.118.12.1300";
        /// <summary>
        /// Unlike the constants above, these two hold plain codes rather than dotted value-set
        /// identifiers.
        /// </summary>
        private const string DischargeStatus_DischargedHealthCareFacilityHospiceCare = "428371000124100";
        private const string DischargeStatus_DischargedHomeHospiceCare = "428361000124107";

        public CMS122v10Population1Evaluator()
         : base()
        {
            Name = "Population1";
        }
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, Cqm.Models.Core.PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The diabetes diagnosis only has to overlap the period, so a diagnosis that began
            // before the period and is still open qualifies.
            bool initialPopulation = patient.Diagnosis.Any(pa =>
                    pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes)
                    && pa.Overlaps(period)
            );

            // Both comparisons must hold; the one against the Low bound uses 18 years and the one
            // against the High bound uses 75 years, with a different final flag in each.
            bool age = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true)
                && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, false);

            // A qualifying encounter must lie within the period (During, not merely Overlaps) and
            // match any one of six encounter value sets.
            bool encounter = patient.EncountersPerformed.Any(enc =>
                enc.During(period)
                && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
            );

            // The patient enters the population only when diagnosis, age and encounter all hold;
            // otherwise the result is left unchanged.
            if (initialPopulation && age && encounter)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            bool frailtyDevice = true;
            if (!patient.DeviceOrderd.Any(dor => dor.ActivityCode.ValueSets.Contains(Device_FrailtyDevice)
                && dor.During(period))
                && !patient.DeviceApplied.Any(da => da.ActivityCode.ValueSets.Contains(Device_FrailtyDevice)
                    && da.Overlaps(period))
                && !patient.Diagnosis.Any(diag => diag.ActivityCode.ValueSets.Contains(Diagnosis_FrailtyDiagnosis)
                    && diag.Overlaps(period))
                && !patient.EncountersPerformed.Any(diag => diag.ActivityCode.ValueSets.Contains(EncounterPerformed_FrailtyEncounter)
                    && diag.Overlaps(period))
            )
            {
                frailtyDevice = patient.Symptoms.Any(diag => diag.ActivityCode.ValueSets.Contains(Symptom_FrailtySymptom)
                    && diag.Overlaps(period));
            }
            int encounter_Count = patient.EncountersPerformed.Count(enc => enc.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 2, true)
                && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Outpatient)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Observation)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ED)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonacuteInpatient)
                    )
                && enc.Diagnosis.Any(encd => encd.ActivityCode.ValueSets.Contains(Diagnosis_AdvancedIllness))
            );
            bool encounter = patient.EncountersPerformed.Any(enc => enc.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 2, true)
                && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AcuteInpatient)
                && enc.Diagnosis.Any(encd => encd.ActivityCode.ValueSets.Contains(Diagnosis_AdvancedIllness))
            );

            var interval = new EventRef
            {
                EffectiveTime = new DateRangeRef()
                {
                    Low = period.EffectiveTime.Low.AddYears(-1),
                    High = period.EffectiveTime.High
                }
            };
            bool MedicationActive = patient.MedicationsActive.Any(med => med.ActivityCode.ValueSets.Contains(MedicationActive_DementiaMedications)
                && med.Overlaps(interval)
            );


            // Any one of the four PatientRoot checks is enough to exclude, and each of them
            // receives only the period.
            if (patient.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(period)
                || patient.PalliativeCareInPeriod(period)
                || patient.HasHospice(period)
                || patient.FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80(period)
               )
            {
                result.SetDenominatorExclusion(1);
            }
        }
        public override void Numerator(MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Only HbA1c tests within the period are considered, and MostRecent picks one of them
            // keyed on EffectiveTime.Low; it yields null when none match.
            var mostRecentLab = patient.LaboratoryTestPerformed.Where(ltr => ltr.ActivityCode.ValueSets.Contains(LaboratoryTest_HbA1c)
                && ltr.During(period))
            .MostRecent(ob => ob.EffectiveTime.Low);

            // Counts a latest test that has no result object or an empty value, which is distinct
            // from having no test at all.
            bool resultNull = mostRecentLab != null && (mostRecentLab.Result == null || string.IsNullOrEmpty(mostRecentLab.Result.Value));

            bool result_D = false;
            // String-typed results and values that fail to parse are skipped, leaving result_D
            // false; the invariant culture with NumberStyles.Float accepts "9.2" but rejects
            // "9,2".
            if (mostRecentLab?.Result != null
                && !mostRecentLab.Result.IsTypeST
                && !string.IsNullOrEmpty(mostRecentLab.Result.Value)
                && double.TryParse(mostRecentLab.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double resultValue))
            {
                // The comparison is strictly greater than 9, so 9.2 qualifies and 9 or 9.0 does
                // not.
                result_D = resultValue > 9;
            }

            // True only when no HbA1c test falls in the period; in that case mostRecentLab is
            // null, so resultNull is false and the two flags never hold together.
            bool woResult = !patient.LaboratoryTestPerformed.Any(ltp =>
                    ltp.ActivityCode.ValueSets.Contains(LaboratoryTest_HbA1c)
                    && ltp.During(period));

            // The numerator is met by a high value, an empty latest result or a missing test; a
            // latest value of 8.5 with earlier tests of 10 is not met, because only the latest
            // test is read.
            if (resultNull || result_D || woResult)
            {
                result.SetNumerator(1);
            }
        }
    }
}
