/*
 * Decides whether a patient belongs to the Patient Population of the CMS844v3 ratio measure. The
 * measure evaluator sets the identifier, ratio scoring and patient subject, and adds one
 * population evaluator. Its PatientPopulation override selects inpatient encounters that end in
 * the period and pass the stay-length checks. It then applies two year-based checks from birth, at
 * 65 and 94, before requiring HasMedicare. The result is marked only when an encounter survives
 * every filter and the payer test passes.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.Hybrid
{
    /// <summary>
    /// Evaluator for CMS844v3
    /// </summary>
    public class CMS844v3Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Adds one logic evaluator, the Population1 class below, which makes the per-patient
        /// decision.
        /// </summary>
        public CMS844v3Evaluator()
        {
            MeasureId = "CMS844v3";
            Scoring = MeasureScoring.Ratio;
            Subject = MeasureSubject.Patient;
            AddLogic(new CMS844v3Population1Evaluator());
        }
    }

    /// <summary>
    /// Evaluator for Population 1 of CMS844
    /// </summary>
    public class CMS844v3Population1Evaluator : LogicEvaluator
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
        public CMS844v3Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// CMS HQMF title: Patient Population
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The first pass keeps inpatient-coded encounters that pass EndsDuring for the period
            // and LengthOfStay(365, Low, true), materialized with ToList. The second pass needs
            // three things. The first is StartsBeforeStart from birth at 65 years against
            // TemporalBound.Low. The second is the same comparison at 94 years against
            // TemporalBound.High. The third is a HospitalizationWithObservationLengthofStay below
            // 365, so 364 passes and 365 fails. HasMedicare is evaluated only after Any finds a
            // surviving encounter.
            if ((patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) && TemporalOps.EndsDuring(enc, period) && enc.LengthOfStay(365, TemporalBound.Low, true)).ToList()).Where(enc => (TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 65, true)) && ((((TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.High, 94, true)) && ((patient.HospitalizationWithObservationLengthofStay(enc)) < 365))))).ToList().Any() && patient.HasMedicare())
            {
                result.SetPatientPopulation();
            }
        }
    }
}
