/*
 * Decides whether a patient belongs to the Patient Population of the CMS844v4 ratio measure. The
 * measure evaluator sets the identifier, ratio scoring and patient subject, and adds one
 * population evaluator. Its PatientPopulation override first filters the patient's performed
 * encounters for an inpatient stay in the period that passes the stay-length checks. That stay
 * must also pass the year checks from birth at 65 and 94. Only then does it require either
 * HasMedicareFFS or HasMedicareAdvantagePayer, and it marks the result when both stages succeed.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.Hybrid
{
    /// <summary>
    /// Evaluator for CMS844v4
    /// </summary>
    public class CMS844v4Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Adds one logic evaluator, the Population1 class below, which decides membership for each
        /// patient.
        /// </summary>
        public CMS844v4Evaluator()
        {
            MeasureId = "CMS844v4";
            Scoring = MeasureScoring.Ratio;
            Subject = MeasureSubject.Patient;
            AddLogic(new CMS844v4Population1Evaluator());
        }
    }

    /// <summary>
    /// Evaluator for Population 1 of CMS844
    /// </summary>
    public class CMS844v4Population1Evaluator : LogicEvaluator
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
        private const string LaboratoryTestPerformed_HematocritLabTest = "2.16.840.1.113762.1.4.1045.114";
        private const string LaboratoryTestPerformed_PlateletCountLabTest = "2.16.840.1.113762.1.4.1045.127";
        private const string LaboratoryTestPerformed_SodiumLabTest = "2.16.840.1.113762.1.4.1045.119";
        private const string LaboratoryTestPerformed_WhiteBloodCellsCountLabTest = "2.16.840.1.113762.1.4.1045.129";
        private const string PhysicalExamPerformed_BodyTemperature = "2.16.840.1.113762.1.4.1045.152";
        private const string PhysicalExamPerformed_HeartRate = "2.16.840.1.113762.1.4.1045.149";
        private const string PhysicalExamPerformed_OxygenSaturationByPulseOximetry = "2.16.840.1.113762.1.4.1045.151";
        private const string PhysicalExamPerformed_SystolicBloodPressure = "2.16.840.1.113762.1.4.1045.163";
        private const string PatientCharacteristic_Payer = "2.16.840.1.114222.4.11.3591";
        private const string PatientCharacteristic_MedicareFFSPayer = "2.16.840.1.113762.1.4.1104.10";
        private const string PatientCharacteristic_MedicareAdvantagePayer = "2.16.840.1.113762.1.4.1104.12";
        public CMS844v4Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// CMS HQMF title: Patient Population
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The first Where keeps inpatient-coded encounters that pass EndsDuring for the period
            // and LengthOfStay(365, Low, true); ToList evaluates it over all encounters. The
            // second Where requires StartsBeforeStart from birth at 65 years with
            // TemporalBound.Low and at 94 years with TemporalBound.High. It also requires a
            // HospitalizationWithObservationLengthofStay under 365, so 364 qualifies and 365 does
            // not.
            if ((patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) && TemporalOps.EndsDuring(enc, period) && enc.LengthOfStay(365, TemporalBound.Low, true)).ToList()).Where(enc => (TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 65, true)) && (TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.High, 94, true)) && (patient.HospitalizationWithObservationLengthofStay(enc) < 365)).ToList().Any())
            {
                // Reached only when some encounter qualified; either payer test is enough, and
                // HasMedicareAdvantagePayer is skipped when HasMedicareFFS is true.
                if (patient.HasMedicareFFS() || patient.HasMedicareAdvantagePayer())
                {
                    // Written only on the path where both the encounter and payer tests pass;
                    // otherwise the result keeps its incoming state.
                    result.SetPatientPopulation();
                }
            }
        }
    }
}
