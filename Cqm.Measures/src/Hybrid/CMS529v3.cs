/*
 * Decides whether a patient belongs to the Patient Population of the CMS529v3 ratio measure. The
 * measure evaluator sets the identifier, ratio scoring and patient subject, and adds one
 * population evaluator. That evaluator's PatientPopulation override reads the patient's performed
 * encounters, birth time and payer data. It marks the result when at least one inpatient encounter
 * passes the period, stay-length and age checks and HasMedicare also returns true. Otherwise the
 * result is left as it was.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.Hybrid
{
    /// <summary>
    /// Evaluator for CMS529v3
    /// </summary>
    public class CMS529v3Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Adds one logic evaluator, the Population1 class below, whose PatientPopulation check
        /// decides membership for each patient.
        /// </summary>
        public CMS529v3Evaluator()
        {
            MeasureId = "CMS529v3";
            Scoring = MeasureScoring.Ratio;
            Subject = MeasureSubject.Patient;
            AddLogic(new CMS529v3Population1Evaluator());
        }
    }

    /// <summary>
    /// Evaluator for Population 1 of CMS529
    /// </summary>
    public class CMS529v3Population1Evaluator : LogicEvaluator
    {
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        /// <summary>
        /// Value set identifier that the population check looks for in each encounter's activity
        /// code value sets, to pick out inpatient encounters.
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
        public CMS529v3Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// CMS HQMF title: Patient Population
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Works in two filtering passes. The first keeps encounters whose activity code value
            // sets contain the inpatient identifier, that pass EndsDuring for the period and that
            // pass LengthOfStay(365, Low, true); ToList runs it over every encounter. The second
            // keeps encounters that pass the 65-year StartsBeforeStart check from birth and whose
            // HospitalizationWithObservationLengthofStay is below 365: 364 passes and 365 fails.
            // Because && short-circuits, HasMedicare is called only when some encounter survives
            // both passes.
            if ((patient.EncountersPerformed.Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) && TemporalOps.EndsDuring(enc, period) && enc.LengthOfStay(365, TemporalBound.Low, true)).ToList()).Where(enc => (TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 65, true)) && ((patient.HospitalizationWithObservationLengthofStay(enc)) < 365)).ToList().Any() && patient.HasMedicare())
            {
                result.SetPatientPopulation();
            }
        }
    }
}
