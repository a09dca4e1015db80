/*
 * Decides whether a patient belongs to the Patient Population of the CMS529v4 ratio measure. The
 * measure evaluator fixes the identifier, ratio scoring and patient subject, and adds one
 * population evaluator. Its PatientPopulation override first filters the patient's performed
 * encounters for an inpatient stay that ends in the period, passes the stay-length checks and
 * meets the 65-year check from birth. Only after such an encounter is found does it test the
 * payer, where either HasMedicareFFS or HasMedicareAdvantagePayer is enough. If no encounter
 * qualifies or neither payer test passes, the result is not changed.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.Hybrid
{
    /// <summary>
    /// Evaluator for CMS529v4
    /// </summary>
    public class CMS529v4Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Adds one logic evaluator, the Population1 class below, which makes the per-patient
        /// membership decision.
        /// </summary>
        public CMS529v4Evaluator()
        {
            MeasureId = "CMS529v4";
            Scoring = MeasureScoring.Ratio;
            Subject = MeasureSubject.Patient;
            AddLogic(new CMS529v4Population1Evaluator());
        }
    }

    /// <summary>
    /// Evaluator for Population 1 of CMS529
    /// </summary>
    public class CMS529v4Population1Evaluator : LogicEvaluator
    {
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        /// <summary>
        /// Value set identifier that the population check looks for in each encounter's activity
        /// code value sets to select inpatient encounters.
        /// </summary>
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string LaboratoryTestPerformed_BicarbonateLabTest = "2.16.840.1.113762.1.4.1045.139";
        private const string LaboratoryTestPerformed_CreatinineLabTest = "2.16.840.1.113883.3.666.5.2363";
        private const string LaboratoryTestPerformed_GlucoseLabTest = "2.16.840.1.113762.1.4.1045.134";
        private const string LaboratoryTestPerformed_HematocritLabTest = "2.16.840.1.113762.1.4.1045.114";
        private const string LaboratoryTestPerformed_PotassiumLabTest = "2.16.840.1.113762.1.4.1045.117";
        private const string LaboratoryTestPerformed_SodiumLabTest = "2.16.840.1.113762.1.4.1045.119";
        private const string LaboratoryTestPerformed_WhiteBloodCellsCountLabTest = "2.16.840.1.113762.1.4.1045.129";
        private const string PhysicalExamPerformed_BodyTemperature = "2.16.840.1.113762.1.4.1045.152";
        private const string PhysicalExamPerformed_BodyWeight = "2.16.840.1.113762.1.4.1045.159";
        private const string PhysicalExamPerformed_HeartRate = "2.16.840.1.113762.1.4.1045.149";
        private const string PhysicalExamPerformed_OxygenSaturationByPulseOximetry = "2.16.840.1.113762.1.4.1045.151";
        private const string PhysicalExamPerformed_RespiratoryRate = "2.16.840.1.113762.1.4.1045.130";
        private const string PhysicalExamPerformed_SystolicBloodPressure = "2.16.840.1.113762.1.4.1045.163";
        private const string PatientCharacteristic_Payer = "2.16.840.1.114222.4.11.3591";
        private const string PatientCharacteristic_MedicareAdvantagePayer = "2.16.840.1.113762.1.4.1104.12";
        private const string PatientCharacteristic_MedicareFFSPayer = "2.16.840.1.113762.1.4.1104.10";
        public CMS529v4Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// CMS HQMF title: Patient Population
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The first Where keeps inpatient-coded encounters that pass EndsDuring for the period
            // and LengthOfStay(365, Low, true), and ToList evaluates it over all encounters. The
            // second Where then requires the 65-year StartsBeforeStart check from birth and a
            // HospitalizationWithObservationLengthofStay below 365, so 364 qualifies and 365 does
            // not. Any is true when at least one encounter is left.
            if ((patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) && TemporalOps.EndsDuring(enc, period) && enc.LengthOfStay(365, TemporalBound.Low, true)).ToList()).Where(enc => (TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 65, true)) && (patient.HospitalizationWithObservationLengthofStay(enc) < 365)).ToList().Any())
            {
                // The payer test sits inside the encounter test, so it runs only for patients with
                // a qualifying encounter. HasMedicareAdvantagePayer is not called when
                // HasMedicareFFS already returns true.
                if (patient.HasMedicareFFS() || patient.HasMedicareAdvantagePayer())
                {
                    // Runs only when both nested conditions hold; on any failed path nothing is
                    // written to the result.
                    result.SetPatientPopulation();
                }
            }
        }
    }
}
