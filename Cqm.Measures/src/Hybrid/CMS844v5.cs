/*
 * Decides whether a patient belongs to the Patient Population of the CMS844v5 ratio measure. The
 * measure evaluator sets the identifier, ratio scoring and patient subject, and adds one
 * population evaluator. Its PatientPopulation override uses one condition: a payer test, then a
 * single Any over performed encounters. That scan looks for an inpatient stay whose stay length,
 * which includes outpatient surgery services, is under 365. The stay must also pass EndsDuring for
 * the period, with AgeAtStart inside the 65 to 94 range.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.Hybrid
{
    /// <summary>
    /// Evaluator for CMS844v5
    /// </summary>
    public class CMS844v5Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Adds one logic evaluator, the Population1 class below, which makes the per-patient
        /// decision.
        /// </summary>
        public CMS844v5Evaluator()
        {
            MeasureId = "CMS844v5";
            Scoring = MeasureScoring.Ratio;
            Subject = MeasureSubject.Patient;
            AddLogic(new CMS844v5Population1Evaluator());
        }
    }

    /// <summary>
    /// Evaluator for Population 1 of CMS844
    /// </summary>
    public class CMS844v5Population1Evaluator : LogicEvaluator
    {
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        /// <summary>
        /// Inpatient value set identifier, checked on each encounter through HasActivity.
        /// </summary>
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string LaboratoryTestPerformed_BicarbonateLabTest = "2.16.840.1.113762.1.4.1045.139";
        private const string LaboratoryTestPerformed_CreatinineLabTest = "2.16.840.1.113883.3.666.5.2363";
        private const string LaboratoryTestPerformed_HematocritLabTest = "2.16.840.1.113762.1.4.1045.114";
        private const string LaboratoryTestPerformed_PlateletCountLabTest = "2.16.840.1.113762.1.4.1045.127";
        private const string LaboratoryTestPerformed_SodiumLabTest = "2.16.840.1.113762.1.4.1045.119";
        private const string LaboratoryTestPerformed_WhiteBloodCellsCountLabTest = "2.16.840.1.113762.1.4.1045.129";
        private const string PatientCharacteristic_MedicareAdvantagePayer = "2.16.840.1.113762.1.4.1104.12";
        private const string PatientCharacteristic_MedicareFFSPayer = "2.16.840.1.113762.1.4.1104.10";
        private const string PatientCharacteristic_Payer = "2.16.840.1.114222.4.11.3591";
        private const string PhysicalExamPerformed_BodyTemperature = "2.16.840.1.113762.1.4.1045.152";
        private const string PhysicalExamPerformed_HeartRate = "2.16.840.1.113762.1.4.1045.149";
        private const string PhysicalExamPerformed_OxygenSaturationByPulseOximetry = "2.16.840.1.113762.1.4.1045.151";
        private const string PhysicalExamPerformed_SystolicBloodPressure = "2.16.840.1.113762.1.4.1045.163";
        public CMS844v5Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// CMS HQMF title: Patient Population
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // With the payer test first, a patient failing both payer checks never has encounters
            // scanned, and Any stops at the first passing encounter. Per encounter, HasActivity
            // gates the rest. The observation and outpatient-surgery stay must be below 365, so
            // 364 passes and 365 fails. The encounter must then pass EndsDuring. AgeAtStart is
            // cast to double for Between(65, 94, true, true): an age of 70 passes, while 64 and 95
            // fall outside the range.
            if ((patient.HasMedicareFFS() || patient.HasMedicareAdvantagePayer()) && patient.EncountersPerformed.Any(enc => enc.HasActivity(EncounterPerformed_EncounterInpatient) && ((patient.HospitalizationWithObservationAndOutpatientSurgeryServiceLengthOfStay(enc)) < 365) && TemporalOps.EndsDuring(enc, period) && ((double)patient.AgeAtStart(enc)).Between(65, 94, true, true)))
            {
                result.SetPatientPopulation();
            }
        }
    }
}
