/*
 * Decides whether a patient counts for CMS165v13 population 1 by checking age, a hypertension
 * diagnosis, qualifying encounters, exclusions, and the blood pressure readings from the latest
 * day that has both a systolic and a diastolic reading. PatientPopulation builds a CMS165v13Query
 * for the patient and stores it in Query. DenominatorExclusion and Numerator then read that same
 * object, so PatientPopulation has to run first for each patient. The query caches its encounter
 * lists, filtered readings and chosen day in nullable fields on first read. This means each one is
 * built once per patient.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// CMS165v13Population1Evaluator evaluates CMS165v13 population 1.
    /// </summary>
    public partial class CMS165v13Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Constants ending in Code hold single codes, and the blood pressure ones are matched with
        /// HasActivityCode. The dotted identifiers are passed to HasActivity, which takes several
        /// at once.
        /// </summary>
        private const string AssessmentPerformed_FacitPalCareQuestionnaireCode = "71007-9";
        private const string AssessmentPerformed_HospiceCareCode = "45755-6";
        private const string AssessmentPerformed_HousingStatusCode = "71802-3";
        private const string AssessmentPerformed_MedicalEquipmentUsedCode = "98181-1";
        private const string AssessmentResult_YesCode = "373066001";
        private const string DeviceOrder_FrailtyDevice = "2.16.840.1.113883.3.464.1003.118.12.1300";
        private const string Diagnosis_AdvancedIllness = "2.16.840.1.113883.3.464.1003.110.12.1082";
        private const string Diagnosis_Frailty = "2.16.840.1.113883.3.464.1003.113.12.1074";
        private const string Diagnosis_Hospice = "2.16.840.1.113883.3.464.1003.1165";
        private const string Diagnosis_PalliativeCare = "2.16.840.1.113883.3.464.1003.1167";
        private const string DiagnosisActive_ChronicKidneyDiseaseStage5 = "2.16.840.1.113883.3.526.3.1002";
        private const string DiagnosisActive_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";
        private const string DiagnosisActive_EssentialHypertension = "2.16.840.1.113883.3.464.1003.104.12.1011";
        private const string DiagnosisActive_Pregnancy = "2.16.840.1.113883.3.526.3.378";
        private const string DiagnosisActive_KidneyTransplantRecipient = "2.16.840.1.113883.3.464.1003.109.12.1029";
        private const string Discharge_ToHealthcareFacilityForHospiceCareCode = "428371000124100";
        private const string Discharge_ToHomeForHospiceCareCode = "428361000124107";
        private const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_ESRDMonthlyOutpatientServices = "2.16.840.1.113883.3.464.1003.109.12.1014";
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_Frailty = "2.16.840.1.113883.3.464.1003.101.12.1088";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_Hospice = "2.16.840.1.113883.3.464.1003.1003";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_PalliativeCare = "2.16.840.1.113883.3.464.1003.101.12.1090";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string EncounterPerformed_PreventiveCare_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCare_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string HousingStatus_LivesInNursingHomeCode = "160734000";
        private const string InterventionOrdered_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionPerformed_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionPerformed_PalliativeCare = "2.16.840.1.113883.3.464.1003.198.12.1135";
        private const string MedicationsActive_DementiaMedications = "2.16.840.1.113883.3.464.1003.196.12.1510";
        private const string PhysicalExamPerformed_DiastolicBloodPressureCode = "8462-4";
        private const string PhysicalExamPerformed_SystolicBloodPressureCode = "8480-6";
        private const string ProcedurePerformed_DialysisServices = "2.16.840.1.113883.3.464.1003.109.12.1013";
        private const string ProcedurePerformed_KidneyTransplant = "2.16.840.1.113883.3.464.1003.109.12.1012";
        private const string Symptom_Frailty = "2.16.840.1.113883.3.464.1003.113.12.1075";

        /// <summary>
        /// Replaced for every patient in PatientPopulation, so no cached value carries over from
        /// the previous patient.
        /// </summary>
        private CMS165v13Query Query;

        public CMS165v13Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Any single condition excludes the patient. The Query-based checks depend on the object
        /// built in PatientPopulation for this same patient.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.HasHospice(period)
                || Query.HasPregnancyOrRenalDiagnosis
                || Query.HasEndStageRenalDiseaseProcedures
                || Query.HasEndStageRenalDiseaseEncounter
                || patient.AIFrailLTCFIsAge66To80WithAdvancedIllnessAndFrailtyOrIs81OlderWithFrailty(period)
                || patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period)
                || patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Both properties use the same most recent day that has both a systolic and a
            // diastolic reading, so the two values come from one calendar day.
            if (Query.HasSystolicBloodPressureLessThan140 && Query.HasDiastolicBloodPressureLessThan90)
            {
                result.SetNumerator(1);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS165v13Query(patient, period);

            if (patient.AgeAtEndBetween(period, 18, 85)
                && Query.HasEssentialHypertensionDiagnosis
                && Query.HasQualifyingEncounters)
            {
                result.SetPatientPopulation(1);
            }
        }

        private partial class CMS165v13Query : EncounterQuery
        {
            private List<EncounterRef> _bpReadingDisqualifyingEncounters = null;
            private DateRangeRef _mostRecentBloodPressureDay = null;
            private List<PhysicalExamPerformedRef> _qualifyingDiastolicBloodPressureReadingsChronological = null;
            private List<PhysicalExamPerformedRef> _qualifyingSystolicBloodPressureReadingsChronological = null;

            public CMS165v13Query(PatientRoot patient, MeasurementPeriod period) : base (patient, period)
            { }

            public List<EncounterRef> BpReadingDisqualifyingEncounters
            {
                get
                {
                    // Union drops entries that appear in both lists, so a stay that matches both
                    // inpatient and emergency is listed once.
                    return _bpReadingDisqualifyingEncounters ??= new List<EncounterRef>(InpatientEncounters.Union(EmergencyDepartmentEandMVisits));
                }
            }

            public List<EncounterRef> EmergencyDepartmentEandMVisits
            {
                get
                {
                    return GetOrBuild(_buildEmergencyDepartmentEandMVisits, "EmergencyDepartmentEandMVisits");
                }
            }

            public bool HasDiastolicBloodPressureLessThan90
            {
                get
                {
                    // Keeps the diastolic readings that start within the chosen day and takes the
                    // lowest value. For example, readings of 92 and 88 on that day give 88.
                    var mostRecentDiastolicBloodPressureReading = QualifyingDiastolicBloodPressureReadingsChronological
                        .Where(pep => TemporalOps.StartsDuring(pep, MostRecentBloodPressureDay))
                        .OrderBy(pep => pep.Result.Value.ToDouble())
                        .FirstOrDefault();
                    
                    // If no reading falls in the day, the result is false. Otherwise, in the
                    // example above, 88 < 90 gives true.
                    return mostRecentDiastolicBloodPressureReading != null
                            && mostRecentDiastolicBloodPressureReading.Result.Value.ToDouble() < Convert.ToDouble(90);
                }
            }

            public bool HasEndStageRenalDiseaseEncounter
            {
                get
                {
                    // An encounter counts when it has the ESRD monthly outpatient services
                    // activity and starts before the period's end, at minute precision.
                    return _encounters.Any(enc => TemporalOps.StartsBeforeEnd(enc, _period, TemporalUnit.Minute, TemporalBound.Low, 0, true) && enc.HasActivity(EncounterPerformed_ESRDMonthlyOutpatientServices));
                }
            }

            public bool HasEndStageRenalDiseaseProcedures
            {
                get
                {
                    // Matches kidney transplant or dialysis procedures that end before the
                    // period's end, at minute precision.
                    return _patient.ProceduresPerformed.Any(pp => TemporalOps.EndsBeforeEnd(pp, _period, TemporalUnit.Minute, TemporalBound.Low, 0, false)
                        && pp.HasActivity(ProcedurePerformed_KidneyTransplant, ProcedurePerformed_DialysisServices));
                }
            }

            public bool HasEssentialHypertensionDiagnosis
            {
                get
                {
                    // The window runs from the period start to six months after it. For a period
                    // starting January 1, that is January 1 to July 1. Any overlapping essential
                    // hypertension diagnosis qualifies.
                    var diagnosisRange = new DateRangeRef(_period.EffectiveTime.Low, _period.EffectiveTime.Low.AddMonths(6));
                    return _patient.Diagnosis.Any(d => d.Overlaps(diagnosisRange) && d.HasActivity(DiagnosisActive_EssentialHypertension));
                }
            }

            public bool HasPregnancyOrRenalDiagnosis
            {
                get
                {
                    // One overlapping diagnosis from any of the four identifiers is enough.
                    return _patient.Diagnosis.Any(d => d.Overlaps(_period) && d.HasActivity(DiagnosisActive_Pregnancy, DiagnosisActive_EndStageRenalDisease, DiagnosisActive_KidneyTransplantRecipient, DiagnosisActive_ChronicKidneyDiseaseStage5));
                }
            }

            public bool HasQualifyingEncounters
            {
                get
                {
                    // An encounter must fall entirely during the period and match at least one of
                    // the seven visit types.
                    return _encounters.Any(enc => enc.During(_period) && enc.HasActivity(EncounterPerformed_OfficeVisit, EncounterPerformed_AnnualWellnessVisit, EncounterPerformed_PreventiveCare_EstablishedOfficeVisit18up, EncounterPerformed_PreventiveCare_InitialOfficeVisit18up, EncounterPerformed_HomeHealthcareServices, EncounterPerformed_VirtualEncounter, EncounterPerformed_TelephoneVisits));
                }
            }

            public bool HasSystolicBloodPressureLessThan140
            {
                get
                {
                    // MostRecentBloodPressureDay always sets a value before returning, so when no
                    // day is found the placeholder range is what the filter below sees.
                    if (MostRecentBloodPressureDay == null)
                    {
                        return false;
                    }
                    // Takes the lowest systolic value on the chosen day. For example, readings of
                    // 150 and 138 give 138, and 138 < 140 yields true.
                    var mostRecentSystolicBloodPressureReading = QualifyingSystolicBloodPressureReadingsChronological
                        .Where(pep => TemporalOps.StartsDuring(pep, MostRecentBloodPressureDay))
                        .OrderBy(pep => pep.Result.Value.ToDouble())
                        .FirstOrDefault();
                    
                    return mostRecentSystolicBloodPressureReading != null
                            && mostRecentSystolicBloodPressureReading.Result.Value.ToDouble() < Convert.ToDouble(140);
                }
            }

            public List<EncounterRef> InpatientEncounters
            {
                get
                {
                    return GetOrBuild(_buildInpatientEncounters, "InpatientEncounters");
                }
            }

            /// <summary>
            /// Computed once and cached. When no day has both readings, it falls back to a
            /// one-instant range one day after DateTime.MinValue rather than null.
            /// </summary>
            public DateRangeRef MostRecentBloodPressureDay
            {
                get
                {
                    if (_mostRecentBloodPressureDay == null)
                    {
                        var dias = QualifyingDiastolicBloodPressureReadingsChronological;
                        // Because the systolic list is in start-time order, LastOrDefault picks
                        // the latest systolic reading whose calendar date also has a diastolic
                        // reading.
                        var mostRecentSys = QualifyingSystolicBloodPressureReadingsChronological.LastOrDefault(s => dias.Any(d => d.EffectiveTime.Low.Date == s.EffectiveTime.Low.Date));
                        // The range covers the whole day. A reading at 14:30 on March 5 gives
                        // March 5 00:00:00 through 23:59:59.
                        _mostRecentBloodPressureDay = mostRecentSys != null
                            ? new DateRangeRef(mostRecentSys.EffectiveTime.Low.Date, mostRecentSys.EffectiveTime.Low.Date.AddDays(1d).AddSeconds(-1d))
                            : new DateRangeRef(DateTime.MinValue.AddDays(1), DateTime.MinValue.AddDays(1));
                    }
                    return _mostRecentBloodPressureDay;
                }
            }

            private List<PhysicalExamPerformedRef> QualifyingDiastolicBloodPressureReadingsChronological
            {
                get
                {
                    // Sorting by start time is what lets MostRecentBloodPressureDay use
                    // LastOrDefault to find the latest day.
                    return _qualifyingDiastolicBloodPressureReadingsChronological ??= new List<PhysicalExamPerformedRef>(_patient.PhysicalExamsPerformed.Where(IsQualifyingDiastolicBloodPressureReading).OrderBy(pep => pep.EffectiveTime.Low));
                }
            }

            private List<PhysicalExamPerformedRef> QualifyingSystolicBloodPressureReadingsChronological
            {
                get
                {
                    return _qualifyingSystolicBloodPressureReadingsChronological ??= new List<PhysicalExamPerformedRef>(_patient.PhysicalExamsPerformed.Where(IsQualifyingSystolicBloodPressureReading).OrderBy(pep => pep.EffectiveTime.Low));
                }
            }

            private List<EncounterRef> _buildEmergencyDepartmentEandMVisits()
            {
                var result = new List<EncounterRef>();
                // Keeps encounters that fall during the period and have the emergency department
                // evaluation and management activity.
                result.AddRange(_encounters.Where(enc => enc.During(_period) && enc.HasActivity(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)));
                return result;
            }

            /// <summary>
            /// A diastolic reading with a result, taken in the period and not during an inpatient
            /// stay or emergency visit.
            /// </summary>
            private bool IsQualifyingDiastolicBloodPressureReading(PhysicalExamPerformedRef pep)
                => pep.HasActivityCode(PhysicalExamPerformed_DiastolicBloodPressureCode) && IsQualifyingBloodPressureReading(pep);

            private bool IsQualifyingSystolicBloodPressureReading(PhysicalExamPerformedRef pep)
                => pep.HasActivityCode(PhysicalExamPerformed_SystolicBloodPressureCode) && IsQualifyingBloodPressureReading(pep);

            /// <summary>
            /// A reading must have a result, start during the period, and not start during any
            /// inpatient or emergency encounter. Reading BpReadingDisqualifyingEncounters here
            /// builds that list on first use.
            /// </summary>
            private bool IsQualifyingBloodPressureReading(PhysicalExamPerformedRef pep)
                => pep.Result != null && pep.StartsDuring(_period) && !BpReadingDisqualifyingEncounters.Any(enc => pep.StartsDuring(enc));

            private List<EncounterRef> _buildInpatientEncounters()
            {
                var result = new List<EncounterRef>();
                // Keeps encounters that fall during the period and have the inpatient encounter
                // activity.
                result.AddRange(_encounters.Where(enc => enc.During(_period) && enc.HasActivity(EncounterPerformed_EncounterInpatient)));
                return result;
            }
        }
    }
}
