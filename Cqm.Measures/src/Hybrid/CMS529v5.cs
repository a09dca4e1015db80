/*
 * Decides whether a patient belongs to the Patient Population Denominator of the CMS529v5 ratio
 * measure. The measure evaluator sets the identifier, ratio scoring and patient subject, and adds
 * one population evaluator. Its PatientPopulation override combines a payer test with a single
 * pass over the patient's performed encounters, in one condition. The payer test runs first and
 * the encounter scan stops at the first encounter that qualifies. The stay length here comes from
 * a helper that also counts outpatient surgery services, and age is taken from AgeAtStart rather
 * than from a birth-to-start comparison.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.Hybrid
{
    /// <summary>
    /// Evaluator for CMS529v5
    /// </summary>
    public class CMS529v5Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Adds one logic evaluator, the Population1 class below, which decides membership for each
        /// patient.
        /// </summary>
        public CMS529v5Evaluator()
        {
            MeasureId = "CMS529v5";
            Scoring = MeasureScoring.Ratio;
            Subject = MeasureSubject.Patient;
            AddLogic(new CMS529v5Population1Evaluator());
        }
    }

    /// <summary>
    /// Evaluator for Population 1 of CMS529
    /// </summary>
    public class CMS529v5Population1Evaluator : LogicEvaluator
    {
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        /// <summary>
        /// Inpatient value set identifier, checked on each encounter through HasActivity.
        /// </summary>
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string EncounterPerformed_OutpatientSurgeryService = "2.16.840.1.113762.1.4.1110.38";
        private const string LaboratoryTestPerformed_BicarbonateLabTest = "2.16.840.1.113762.1.4.1045.139";
        private const string LaboratoryTestPerformed_CreatinineLabTest = "2.16.840.1.113883.3.666.5.2363";
        private const string LaboratoryTestPerformed_GlucoseLabTest = "2.16.840.1.113762.1.4.1045.134";
        private const string LaboratoryTestPerformed_HematocritLabTest = "2.16.840.1.113762.1.4.1045.114";
        private const string LaboratoryTestPerformed_PotassiumLabTest = "2.16.840.1.113762.1.4.1045.117";
        private const string LaboratoryTestPerformed_SodiumLabTest = "2.16.840.1.113762.1.4.1045.119";
        private const string LaboratoryTestPerformed_WhiteBloodCellsCountLabTest = "2.16.840.1.113762.1.4.1045.129";
        private const string PatientCharacteristic_MedicareAdvantagePayer = "2.16.840.1.113762.1.4.1104.12";
        private const string PatientCharacteristic_MedicareFFSPayer = "2.16.840.1.113762.1.4.1104.10";
        private const string PatientCharacteristic_Payer = "2.16.840.1.114222.4.11.3591";
        private const string PhysicalExamPerformed_BodyTemperature = "2.16.840.1.113762.1.4.1045.152";
        private const string PhysicalExamPerformed_BodyWeight = "2.16.840.1.113762.1.4.1045.159";
        private const string PhysicalExamPerformed_HeartRate = "2.16.840.1.113883.3.526.2.1341";
        private const string PhysicalExamPerformed_OxygenSaturationByPulseOximetry = "2.16.840.1.113762.1.4.1045.151";
        private const string PhysicalExamPerformed_RespiratoryRate = "2.16.840.1.113762.1.4.1045.130";
        private const string PhysicalExamPerformed_SystolicBloodPressure = "2.16.840.1.113762.1.4.1045.163";
        public CMS529v5Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// CMS HQMF title: Patient Population Denominator
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The payer check comes first, so a patient who fails both HasMedicareFFS and
            // HasMedicareAdvantagePayer never has encounters scanned. Within each encounter,
            // HasActivity must pass before the rest is evaluated. The stay from
            // HospitalizationWithObservationAndOutpatientSurgeryServiceLengthOfStay must be under
            // 365: 364 passes and 365 fails. The encounter must also pass EndsDuring for the
            // period. Finally, AgeAtStart must not be below 65, so an age of 65 passes and 64
            // fails.
            if ((patient.HasMedicareFFS() || patient.HasMedicareAdvantagePayer()) && patient.EncountersPerformed.Any(enc => enc.HasActivity(EncounterPerformed_EncounterInpatient) && ((patient.HospitalizationWithObservationAndOutpatientSurgeryServiceLengthOfStay(enc)) < 365) && TemporalOps.EndsDuring(enc, period) && !(patient.AgeAtStart(enc) < 65)))
            {
                result.SetPatientPopulation();
            }
        }
    }
}
