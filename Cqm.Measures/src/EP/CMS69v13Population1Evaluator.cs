/*
 * Scores one population of a BMI screening-and-follow-up measure for a single patient.
 * PatientPopulation builds a CMS69v13Query for the patient and period and stores it in Query. The
 * exclusion, exception and numerator overrides then read boolean properties from that same
 * instance, so PatientPopulation must be called first for each patient. The query filters the
 * patient's encounters, exams, interventions, medication orders and diagnoses, and caches most
 * intermediate lists in private fields on first access. BMI results are split into low, normal and
 * high bands, and a follow-up activity counts only when a matching reason or diagnosis ties it to
 * the band.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    public class CMS69v13Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Identifiers and codes matched by HasActivity, HasActivityCode, HasReason and
        /// HasNegationReason. Some pairs hold identical values, such as Diagnosis_OverweightOrObese
        /// and Reason_OverweightOrObese, so they match the same records.
        /// </summary>
        private const string ActCode_Virtual = "VR";
        private const string AssessmentPerformed_FunctionalAssessmentofChronicIllnessTherapyCode = "71007-9";
        private const string AssessmentPerformed_HospiceCareMinimumDataSetCode = "45755-6";
        private const string Diagnosis_Pregnancy = "2.16.840.1.113883.3.526.3.378";
        private const string Diagnosis_OverweightOrObese = "2.16.840.1.113762.1.4.1047.502";
        private const string Diagnosis_Underweight = "2.16.840.1.113883.3.526.3.1563";
        private const string EncounterPerformed_EncounterToEvaluateBMI = "2.16.840.1.113883.3.600.1.1751";
        private const string EncounterPerformed_PalliativeCareEncounter = "2.16.840.1.113883.3.464.1003.101.12.1090";
        private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionOrder_FollowUpForAboveNormalBmi = "2.16.840.1.113883.3.600.1.1525";
        private const string InterventionOrder_FollowUpForBelowNormalBmi = "2.16.840.1.113883.3.600.1.1528";
        private const string InterventionOrder_ReferralsWhereWeightAssessmentMayOccur = "2.16.840.1.113883.3.600.1.1527";
        private const string InterventionPerformed_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionPerformed_FollowUpForAboveNormalBmi = "2.16.840.1.113883.3.600.1.1525";
        private const string InterventionPerformed_FollowUpForBelowNormalBmi = "2.16.840.1.113883.3.600.1.1528";
        private const string InterventionPerformed_PalliativeCareIntervention = "2.16.840.1.113883.3.464.1003.198.12.1135";
        private const string MedicationsForAboveNormalBmi = "2.16.840.1.113883.3.526.3.1561";
        private const string MedicationsForBelowNormalBmi = "2.16.840.1.113883.3.526.3.1562";
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        private const string PatientDeclined = "2.16.840.1.113883.3.526.3.1582";
        private const string PhysicalExamPerformed_BodyMassIndexRatio_Code = "39156-5";
        private const string Qualifier_Yes = "373066001";
        private const string Reason_OverweightOrObese = "2.16.840.1.113762.1.4.1047.502";
        private const string Reason_Underweight = "2.16.840.1.113883.3.526.3.1563";

        /// <summary>
        /// Per-patient state shared by all overrides. It is replaced on each PatientPopulation
        /// call, so results from one patient do not carry into the next as long as that call comes
        /// first.
        /// </summary>
        private CMS69v13Query Query;

        public CMS69v13Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Excepted when a BMI-related follow-up was declined for a medical reason, or when the BMI
        /// exam itself carries a medical or patient-declined negation reason. Both checks require
        /// the same day as a qualifying encounter.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (Query.HasMedicalReasonForNotDocumentingFollowUpPlanForLowOrHighBmi || Query.HasMedicalReasonOrPatientReasonForNotPerformingBmiExam)
            {
                result.SetDenominatorException();
            }
        }

        /// <summary>
        /// Hospice and palliative care are checked over the whole period through patient extension
        /// methods. Pregnancy counts only when it overlaps the day of a qualifying encounter.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period) || Query.IsPregnantDuringDayOfMeasurementPeriod)
            {
                result.SetDenominatorExclusion();
            }
        }

        /// <summary>
        /// Met by a high BMI with matching follow-up, a low BMI with matching follow-up, or only
        /// normal-range results. HasNormalBmi is false whenever any high or low reading exists, so
        /// an abnormal reading without follow-up is not offset by a normal one.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (Query.HasHighBmiAndFollowUpProvided || Query.HasLowBmiAndFollowUpProvided || Query.HasNormalBmi)
            {
                result.SetNumerator();
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Built before any other check so that every later property reads data scoped to this
            // patient and period.
            Query = new CMS69v13Query(patient, period);

            // Age is taken at the start of the period, so a patient who turns 18 during it is not
            // counted. At least one qualifying encounter is also required.
            if (patient.AgeAtStart(period) >= 18 && Query.QualifyingEncounterDuringDayOfMeasurementPeriod.Any())
            {
                result.SetPatientPopulation();
            }
        }

        /// <summary>
        /// Lazily computed views over one patient's record. Each list property fills its backing
        /// field once and returns the same list afterwards, so a caller that changes a returned
        /// list changes what later reads see.
        /// </summary>
        private class CMS69v13Query : EncounterQuery
        {
            private List<PhysicalExamPerformedRef> _bmiDuringMeasurementPeriod;
            private List<PhysicalExamPerformedRef> _documentedHighBmiDuringMeasurementPeriod;
            private List<PhysicalExamPerformedRef> _documentedLowBmiDuringMeasurementPeriod;
            private List<ActivityRef> _highBmiInterventionsOrdered;
            private List<ActivityRef> _highBmiInterventionsPerformed;
            private List<ActivityRef> _lowBmiInterventionsOrdered;
            private List<ActivityRef> _lowBmiInterventionsPerformed;

            public CMS69v13Query(PatientRoot patient, MeasurementPeriod period)
                : base(patient, period) { }

            public List<PhysicalExamPerformedRef> BmiDuringMeasurementPeriod
            {
                get
                {
                    // Keeps only non-negated BMI exams inside the period. Negated BMI exams are
                    // examined separately by
                    // HasMedicalReasonOrPatientReasonForNotPerformingBmiExam.
                    if (_bmiDuringMeasurementPeriod == null)
                    {
                        _bmiDuringMeasurementPeriod = new List<PhysicalExamPerformedRef>();
                        _bmiDuringMeasurementPeriod.AddRange(
                            _patient.PhysicalExamsPerformed
                            .Where(pep => !pep.Negation && pep.HasActivityCode(PhysicalExamPerformed_BodyMassIndexRatio_Code) && pep.During(_period))
                            );
                    }
                    return _bmiDuringMeasurementPeriod;
                }
            }

            public List<PhysicalExamPerformedRef> DocumentedHighBmiDuringMeasurementPeriod
            {
                get
                {
                    if (_documentedHighBmiDuringMeasurementPeriod == null)
                    {
                        _documentedHighBmiDuringMeasurementPeriod = new List<PhysicalExamPerformedRef>();
                        _documentedHighBmiDuringMeasurementPeriod.AddRange(
                            BmiDuringMeasurementPeriod.Select(pep =>
                            {
                                // Pairs each exam with its numeric result. A missing Result gives
                                // null, and null compared with 25 is false, so exams without a
                                // value never count as high. A result of exactly 25 is high; 24.9
                                // is not.
                                return new { pep = pep, result = pep.Result?.Value.ToDouble() };
                            })
                            .Where(a => a.result >= 25)
                            .Select(a => a.pep)
                            );
                    }
                    return _documentedHighBmiDuringMeasurementPeriod;
                }
            }

            public List<PhysicalExamPerformedRef> DocumentedLowBmiDuringMeasurementPeriod
            {
                get
                {
                    if (_documentedLowBmiDuringMeasurementPeriod == null)
                    {
                        _documentedLowBmiDuringMeasurementPeriod = new List<PhysicalExamPerformedRef>();
                        _documentedLowBmiDuringMeasurementPeriod.AddRange(
                            BmiDuringMeasurementPeriod.Select(pep =>
                            {
                                // Low means below 18.5 but not zero. A null result passes the != 0
                                // test but fails < 18.5, so it is excluded as well. Example: 18.4
                                // is low, 18.5 is not, and 0 is left out of the low list.
                                return new { pep = pep, result = pep.Result?.Value.ToDouble() };
                            })
                            .Where(a => a.result != 0 && a.result < 18.5)
                            .Select(a => a.pep)
                            );
                    }
                    return _documentedLowBmiDuringMeasurementPeriod;
                }
            }

            /// <summary>
            /// Requires at least one high reading plus any matching ordered or performed follow-up
            /// within the period. The follow-up need not fall on the same date as the reading.
            /// Union drops entries that are equal under the element type's equality.
            /// </summary>
            public bool HasHighBmiAndFollowUpProvided
            {
                get
                {
                    return DocumentedHighBmiDuringMeasurementPeriod.Count > 0
                        && HighBmiInterventionsOrdered.Union(HighBmiInterventionsPerformed).Any(intervention => intervention.During(_period));
                }
            }

            public bool HasLowBmiAndFollowUpProvided
            {
                get
                {
                    return DocumentedLowBmiDuringMeasurementPeriod.Count > 0
                        && LowBmiInterventionsOrdered.Union(LowBmiInterventionsPerformed).Any(intervention => intervention.During(_period));
                }
            }

            /// <summary>
            /// Combines refused intervention orders, refused performed interventions and negated
            /// medication orders from the follow-up sets. The final Where applies to the union of
            /// all three sources, keeping entries whose negation reason is MedicalReason and that
            /// start on the same day as a qualifying encounter. Medication orders are filtered on
            /// Negation explicitly because the same MedicationsOrdered list is also read for
            /// positive orders in HighBmiInterventionsOrdered. The result is recomputed on every
            /// read.
            /// </summary>
            public bool HasMedicalReasonForNotDocumentingFollowUpPlanForLowOrHighBmi
            {
                get
                {
                    return _patient.InterventionOrdersRefusals.Where(io => io.HasActivity(InterventionOrder_FollowUpForAboveNormalBmi, InterventionOrder_FollowUpForBelowNormalBmi, InterventionOrder_ReferralsWhereWeightAssessmentMayOccur))
                        .Union(_patient.InterventionPerformedRefusals.Where(ip => ip.HasActivity(InterventionOrder_FollowUpForAboveNormalBmi, InterventionOrder_FollowUpForBelowNormalBmi)))
                        .Union(_patient.MedicationsOrdered.Where(mo => mo.Negation && mo.HasActivity(MedicationsForAboveNormalBmi, MedicationsForBelowNormalBmi))).Where(x => x.HasNegationReason(MedicalReason) && QualifyingEncounterDuringDayOfMeasurementPeriod.Any(enc => x.StartsSameDay(enc)))
                        .Any();
                }
            }

            public bool HasMedicalReasonOrPatientReasonForNotPerformingBmiExam
            {
                get
                {
                    // Unlike BmiDuringMeasurementPeriod, this scans all BMI exams regardless of
                    // the Negation flag. It relies on a MedicalReason or PatientDeclined negation
                    // reason being present, and the same-day encounter test ties it to the period.
                    return _patient.PhysicalExamsPerformed.Where(pep => pep.HasActivityCode(PhysicalExamPerformed_BodyMassIndexRatio_Code) && (pep.HasNegationReason(MedicalReason) || pep.HasNegationReason(PatientDeclined)) && QualifyingEncounterDuringDayOfMeasurementPeriod.Any(enc => pep.StartsSameDay(enc)))
                        .Any();
                }
            }

            public bool HasNormalBmi
            {
                get
                {
                    // Any high or low reading rules out a normal result, even if another reading
                    // is in range. Example: readings 22 and 27 return false here. A reading of 0
                    // is in neither abnormal list, so readings 0 and 22 still reach the loop and
                    // return true.
                    if (DocumentedHighBmiDuringMeasurementPeriod.Count > 0 || DocumentedLowBmiDuringMeasurementPeriod.Count > 0)
                    {
                        return false;
                    }

                    foreach (PhysicalExamPerformedRef bmi in BmiDuringMeasurementPeriod)
                    {
                        double? bmiResult = bmi.Result?.Value.ToDouble();

                        // The normal band runs from 18.5 inclusive to 25 exclusive. Null results
                        // fail both comparisons and are skipped.
                        if (bmiResult >= 18.5 && bmiResult < 25)
                        {
                            return true;
                        }
                    }

                    return false;
                }
            }

            public List<ActivityRef> HighBmiInterventionsOrdered
            {
                get
                {
                    if (_highBmiInterventionsOrdered == null)
                    {
                        _highBmiInterventionsOrdered = new List<ActivityRef>();
                        // An order counts when its activity is an above-normal follow-up or a
                        // referral, and it is justified either by an overweight reason on the
                        // order or by an overweight diagnosis active on its date. Each source
                        // calls HasDiagnosisExtendingThrough, with the overload picked by the
                        // element's static type.
                        _highBmiInterventionsOrdered.AddRange(
                            _patient.InterventionOrders.Where(io => io.HasActivity(InterventionOrder_FollowUpForAboveNormalBmi, InterventionOrder_ReferralsWhereWeightAssessmentMayOccur) && (io.HasReason(Reason_OverweightOrObese) || HasDiagnosisExtendingThrough(io, Diagnosis_OverweightOrObese)))
                            .Union(_patient.MedicationsOrdered.Where(mo => mo.HasActivity(MedicationsForAboveNormalBmi) && (mo.HasReason(Reason_OverweightOrObese) || HasDiagnosisExtendingThrough(mo, Diagnosis_OverweightOrObese))))
                            );
                    }
                    return _highBmiInterventionsOrdered;
                }
            }

            public List<ActivityRef> HighBmiInterventionsPerformed
            {
                get
                {
                    if (_highBmiInterventionsPerformed == null)
                    {
                        _highBmiInterventionsPerformed = new List<ActivityRef>();
                        // The diagnosis test is written inline here and compares against the
                        // intervention's own timing. LowBmiInterventionsPerformed instead uses
                        // HasDiagnosisExtendingThrough and the DayOf window.
                        _highBmiInterventionsPerformed.AddRange(
                            _patient.InterventionPerformed.Where(ip => ip.HasActivity(InterventionPerformed_FollowUpForAboveNormalBmi) && (ip.HasReason(Reason_OverweightOrObese) || _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_OverweightOrObese) && d.StartsBeforeEnd(ip) && !d.EndsBeforeEnd(ip))))
                            );
                    }
                    return _highBmiInterventionsPerformed;
                }
            }

            public bool IsPregnantDuringDayOfMeasurementPeriod
            {
                get
                {
                    // The diagnosis must overlap the calendar day of some qualifying encounter;
                    // falling anywhere in the period is not enough.
                    return _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Pregnancy) && QualifyingEncounterDuringDayOfMeasurementPeriod.Any(enc => d.OverlapsDayOf(enc)));
                }
            }

            public List<ActivityRef> LowBmiInterventionsOrdered
            {
                get
                {
                    if (_lowBmiInterventionsOrdered == null)
                    {
                        _lowBmiInterventionsOrdered = new List<ActivityRef>();
                        // Mirrors HighBmiInterventionsOrdered using below-normal follow-up and
                        // underweight reasons and diagnoses. Referrals appear in both lists, so
                        // one referral can count toward either band depending on its reason or
                        // diagnosis.
                        _lowBmiInterventionsOrdered.AddRange(
                            _patient.InterventionOrders.Where(io => io.HasActivity(InterventionOrder_FollowUpForBelowNormalBmi, InterventionOrder_ReferralsWhereWeightAssessmentMayOccur) && (io.HasReason(Reason_Underweight) || HasDiagnosisExtendingThrough(io, Diagnosis_Underweight)))
                            .Union(_patient.MedicationsOrdered.Where(mo => mo.HasActivity(MedicationsForBelowNormalBmi) && (mo.HasReason(Reason_Underweight) || HasDiagnosisExtendingThrough(mo, Diagnosis_Underweight))))
                            );
                    }
                    return _lowBmiInterventionsOrdered;
                }
            }

            public List<ActivityRef> LowBmiInterventionsPerformed
            {
                get
                {
                    if (_lowBmiInterventionsPerformed == null)
                    {
                        _lowBmiInterventionsPerformed = new List<ActivityRef>();
                        _lowBmiInterventionsPerformed.AddRange(
                            _patient.InterventionPerformed.Where(ip => ip.HasActivity(InterventionPerformed_FollowUpForBelowNormalBmi) && (ip.HasReason(Reason_Underweight) || HasDiagnosisExtendingThrough(ip, Diagnosis_Underweight)))
                            );
                    }
                    return _lowBmiInterventionsPerformed;
                }
            }

            public List<EncounterRef> QualifyingEncounterDuringDayOfMeasurementPeriod
            {
                // Built by the builder below through the base class's GetOrBuild. Many properties
                // read this list, including every same-day check.
                get { return GetOrBuild(_buildQualifyingEncounterDuringDayOfMeasurementPeriod); }
            }

            private List<EncounterRef> _buildQualifyingEncounterDuringDayOfMeasurementPeriod()
            {
                var list = new List<EncounterRef>();
                // Keeps encounters from EncounterPerformed_EncounterToEvaluateBMI that fall within
                // the period and whose Virtual flag is false.
                list.AddRange(
                    _encounters.Where(enc => enc.HasActivity(EncounterPerformed_EncounterToEvaluateBMI) && enc.During(_period) && !enc.Virtual)
                );

                return list;
            }

            private bool HasDiagnosisExtendingThrough(MedicationRef mo, string diagnosisValueSet)
            {
                // Needs an AuthorDate. The diagnosis must start before midnight following the
                // author's calendar day, and must either stay open (no High) or end at or after
                // the author time. Example: for an order authored at 10:00, a diagnosis starting
                // at 23:00 that same day and still open qualifies, while one that ended at 09:00
                // that day does not.
                return mo.AuthorDate != null && _patient.Diagnosis.Any(d => d.HasActivity(diagnosisValueSet) && d.EffectiveTime.Low < mo.AuthorDate.Value.Date.AddDays(1) && (d.EffectiveTime.High == null || d.EffectiveTime.High.Value >= (mo.AuthorDate.Value)));
            }

            private bool HasDiagnosisExtendingThrough(ResultActivityRef io, string diagnosisValueSet)
            {
                // Matches a diagnosis that starts concurrently with the activity. It also matches
                // one that starts before the end of the activity's DayOf() window and does not end
                // before that window ends.
                return _patient.Diagnosis.Any(d => d.HasActivity(diagnosisValueSet) && (d.StartsConcurrent(io) || (d.StartsBeforeEnd(io.DayOf()) && !d.EndsBeforeEnd(io.DayOf()))));
            }
        }
    }
}
