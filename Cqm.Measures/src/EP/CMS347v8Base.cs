/*
 * Decides, for one patient and measurement period, whether a statin-therapy measure's denominator
 * exception, denominator exclusion and numerator apply, on top of LogicEvaluator. The nested query
 * class answers each clinical question from the patient record. It filters diagnoses, procedures,
 * labs, assessments, encounters, interventions and medications by coded activity and by time
 * windows built from the period, and most answers are computed once and kept in nullable backing
 * fields. Three cohort properties combine the age, LDL, hypercholesterolemia, diabetes, risk and
 * ASCVD answers. The evaluator overrides read the Query field, which must already hold a query for
 * the same patient and period, while the exclusion check reads its own arguments.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Abstract base for the measure logic: it holds the shared query type, the coded activity
    /// constants and the exception, exclusion and numerator rules, while leaving the Query field
    /// for a derived evaluator to assign.
    /// </summary>
    abstract class CMS347v8Base : LogicEvaluator
    {
        /// <summary>
        /// Per-patient question set over the patient's encounters and record. Backing fields are
        /// never reset here, so one instance answers only for the patient and period it was built
        /// with.
        /// </summary>
        protected class CMS347v8Query : EncounterQuery
        {
            /// <summary>
            /// Lazily built window; null until DaysOfMeasurementPeriod is first read.
            /// </summary>
            private DateRangeRef _daysOfMeasurementPeriod;

            /// <summary>
            /// Widens the period to whole days: the low bound drops its time of day, and the high
            /// bound moves to the last second of its own day. A high of some day at 14:00 becomes
            /// midnight that day, plus one day, minus one second, giving 23:59:59 on the same day.
            /// A null high leaves the window open-ended.
            /// </summary>
            public DateRangeRef DaysOfMeasurementPeriod => _daysOfMeasurementPeriod ??= new DateRangeRef(_period.EffectiveTime.Low.Date, _period.EffectiveTime.High == null ? null : _period.EffectiveTime.High.Value.Date.AddDays(1).AddSeconds(-1));

            /// <summary>
            /// Same period object passed to the constructor, kept here because
            /// IsAged20To75AtStartOfMeasurementPeriod reads it rather than the base period.
            /// </summary>
            MeasurementPeriod _measurementPeriod;

            public CMS347v8Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
                _measurementPeriod = period;
            }

            /// <summary>
            /// Lazily built open-ended window starting at the end of the period.
            /// </summary>
            private DateRangeRef _periodEnded;

            /// <summary>
            /// Starts at midnight after the period's last day and has no end. Unlike
            /// DaysOfMeasurementPeriod it dereferences High.Value with no null check, so reading it
            /// needs a period with a high bound.
            /// </summary>
            public DateRangeRef PeriodEnded => _periodEnded ??= new DateRangeRef(_period.EffectiveTime.High.Value.Date.AddDays(1), null);

            /// <summary>
            /// Null means not yet evaluated; a stored false is kept and not recomputed.
            /// </summary>
            private bool? _existsAscvdDiagnosisOrProcedureBeforeEndOfMeasurementPeriod;

            /// <summary>
            /// Looks for cardiovascular disease evidence recorded at any time up to the end of the
            /// period, with no lower bound.
            /// </summary>
            public bool ExistsAscvdDiagnosisOrProcedureBeforeEndOfMeasurementPeriod
            {
                get
                {
                    // True when a diagnosis matches one of the five listed value-set constants or
                    // the single extra code in the second array, or when a procedure matches one
                    // of four procedure constants. In both cases the item is compared with the
                    // start of PeriodEnded. The diagnosis test short-circuits the procedure scan.
                    return _existsAscvdDiagnosisOrProcedureBeforeEndOfMeasurementPeriod ??= _patient.Diagnosis.Any(d => d.StartsBeforeStart(this.PeriodEnded) && d.HasActivity(
                            new[]
                            {
                                Diagnosis_MyocardialInfarction,
                                Diagnosis_CerebrovascularDiseaseStrokeTIA,
                                Diagnosis_AtherosclerosisPeripheralArterialDisease,
                                Diagnosis_IschemicHeartDiseaseOrRelatedDiagnosis,
                                Diagnosis_StableandUnstableAngina
                            },
                            new[]
                            {
                                Diagnosis_SubsequentNonStElevationMyocardialInfarctionIcd10
                            }
                        ))
                       || _patient.ProceduresPerformed.Any(pp => pp.StartsBeforeStart(this.PeriodEnded) && pp.HasActivity(
                            ProcedurePerformed_PCI,
                            ProcedurePerformed_CabgSurgeries,
                            ProcedurePerformed_CarotidIntervention,
                            ProcedurePerformed_CabgOrPciProcedure
                        ));
                }
            }

            /// <summary>
            /// Not cached: every read rescans the lab results.
            /// </summary>
            public bool ExistsLdlResultGte190
            {
                get
                {
                    return _patient.LaboratoryTestPerformed.Any(ltp => ltp.StartsBeforeStart(this.PeriodEnded)
                                                                    && ltp.HasActivity(LaboratoryTestPerformed_LDLCholesterol)
                                                                    && ltp.Result != null
                                                                    && !ltp.Result.IsTypeST
                                                                    && ltp.Result.Value.ToDouble() >= 190
                                                                );
                }
            }

            private bool? _hasAdverseReactionToStatin;

            /// <summary>
            /// Adverse events must fall within the whole-day period window (During), which is
            /// stricter than the Overlaps test used for allergies below.
            /// </summary>
            public bool HasAdverseReactionToStatin => _hasAdverseReactionToStatin ??= _patient.AdverseEvent.Any(ae => ae.During(this.DaysOfMeasurementPeriod)
                                                                                                                      && ae.HasActivity(AdverseEvent_StatinAllergen)
            );

            private bool? _hasAllergyToStatin;
            /// <summary>
            /// The allergen constant holds the same value as the adverse-event one, but here an
            /// allergy only has to overlap the period window, not fit inside it.
            /// </summary>
            public bool HasAllergyToStatin => _hasAllergyToStatin ??= _patient.AllergyIntolerance.Any(ai => ai.HasActivity(AllergyIntolerance_StatinAllergen)
                                                                                                          && ai.Overlaps(this.DaysOfMeasurementPeriod)
            );

            public bool HasDiabetesDiagnosis
            {
                get
                {
                    // Not cached; rescans diagnoses on each read. It is read by two cohort rules
                    // and so can run more than once per evaluation.
                    return _patient.Diagnosis.Any(d => d.Overlaps(this.DaysOfMeasurementPeriod)
                                                    && d.HasActivity(Diagnosis_Diabetes)
                    );
                }
            }

            private bool? _hasEsrdDiagnosis;

            /// <summary>
            /// Any diagnosis from the end-stage renal disease value set that overlaps the whole-day
            /// window.
            /// </summary>
            public bool HasEsrdDiagnosis => _hasEsrdDiagnosis ??= _patient.Diagnosis.Any(d => d.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                            && d.HasActivity(Diagnosis_EndStageRenalDisease)
            );

            private bool? _hasHepatitisOrLiverDiseaseDiagnosis;

            /// <summary>
            /// One overlapping diagnosis from any of the three value sets is enough.
            /// </summary>
            public bool HasHepatitisOrLiverDiseaseDiagnosis => _hasHepatitisOrLiverDiseaseDiagnosis ??= _patient.Diagnosis.Any(d => d.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                                                                   && d.HasActivity(Diagnosis_HepatitisA,
                                                                                                                                                    Diagnosis_HepatitisB,
                                                                                                                                                    Diagnosis_LiverDisease
                                                                                                                                   )
            );

            private bool? _hasHospiceServices;

            /// <summary>
            /// Cached OR of six sources, checked in order with short-circuiting. First come
            /// inpatient encounters ending in the window whose discharge code is one of the two
            /// discharge constants (null discharge codes are skipped), then hospice encounters
            /// overlapping the window. Next, while at least one encounter exists in _encounters, an
            /// assessment overlapping the window whose result value equals the yes constant. After
            /// that come hospice intervention orders starting in the window, hospice interventions
            /// performed overlapping it, and hospice diagnoses overlapping it.
            /// </summary>
            public bool HasHospiceServices => _hasHospiceServices ??= InpatientEncountersEndingDuringPeriod.Any(enc => enc.DischargeCode != null && enc.DischargeCode.Code.In(Procedure_DischargeToHomeForHospiceCareSnomedCode, Procedure_DischargeToHealthcareFacilityForHospiceCareSnomedCode)
                                                                                                                  )
                                                   || _encounters.Any(enc => enc.HasActivity(EncounterPerformed_Hospice)
                                                                              && enc.Overlaps(this.DaysOfMeasurementPeriod)
                                              )
                                                   || _encounters.Any(enc => _patient.AssessmentPerformed.Any(ap => ap.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                                                 && ap.HasActivity(AssessmentPerformed_HospiceCareMinimumDataSetLoinc)
                                                                                                                 && ap.Result != null
                                                                                                                 && ap.Result.Value == Code_QualifierValueYesSnomed
                                                                                                   )
                                              )
                                                   || _patient.InterventionOrders.Any(io => io.StartsDuring(this.DaysOfMeasurementPeriod)
                                                                                         && io.HasActivity(InterventionOrder_HospiceCareAmbulatory)
                                              )
                                                   || _patient.InterventionPerformed.Any(ip => ip.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                            && ip.HasActivity(InterventionPerformed_HospiceCareAmbulatory)
                                              )
                                                   || _patient.Diagnosis.Any(d => d.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                  && d.HasActivity(Diagnosis_Hospice)
                                              );

            public bool HasHypercholesterolemiaDiagnosis
            {
                get
                {
                    // Not cached. Unlike diabetes, this diagnosis has no lower bound: any matching
                    // diagnosis compared with the start of PeriodEnded qualifies, so it can come
                    // from before the period.
                    return _patient.Diagnosis.Any(d => d.StartsBeforeStart(this.PeriodEnded)
                                                    && d.HasActivity(Diagnosis_FamilialHypercholesterolemia)
                    );
                }
            }

            /// <summary>
            /// Null until the first read of HasMedicalReasonForNotOrderingStatinTherapy.
            /// </summary>
            private bool? _hasMedicalReasonForNotOrderingStatinTherapy;

            public bool HasMedicalReasonForNotOrderingStatinTherapy
            {
                get
                {
                    // Only computed when the cache is empty, so the encounter and order scans run
                    // once per instance.
                    if (_hasMedicalReasonForNotOrderingStatinTherapy == null)
                    {
                        // Collects statin orders of any intensity that carry the medical-reason
                        // negation, i.e. records of not ordering for a medical reason. ToList
                        // materializes them once, so the per-encounter check below does not
                        // refilter the orders for every encounter.
                        var medicalReasonNotOrdered = _patient.MedicationsOrdered.Where(mo => mo.HasNegationReason(NotDone_MedicalReason) && mo.HasActivity(MedicationOrder_LowIntensityStatinTherapy, MedicationOrder_ModerateIntensityStatinTherapy, MedicationOrder_HighIntensityStatinTherapy)).ToList();
                        // A reason only counts when it starts on the same day as a qualifying
                        // encounter. With no qualifying encounters, or no negated orders, the
                        // result is false.
                        _hasMedicalReasonForNotOrderingStatinTherapy = QualifyingEncounterDuringDayOfMeasurementPeriod.Any(enc => medicalReasonNotOrdered.Any(noe => noe.StartsDuringDayOf(enc)));
                    }

                    // The null guard makes an unset cache read as false, though the block above
                    // always sets it first.
                    return _hasMedicalReasonForNotOrderingStatinTherapy != null && _hasMedicalReasonForNotOrderingStatinTherapy.Value;
                }
            }

            private bool? _hasPalliativeCareInMeasurementPeriod;

            /// <summary>
            /// Cached OR of four sources, each limited to the whole-day window by Overlaps. The
            /// questionnaire assessment is matched with HasActivityCode, whereas diagnoses,
            /// encounters and interventions performed use HasActivity, so they are matched through
            /// their constants' value sets.
            /// </summary>
            public bool HasPalliativeCareInMeasurementPeriod => _hasPalliativeCareInMeasurementPeriod ??= _patient.AssessmentPerformed.Any(ap => ap.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                                                                                                                  && ap.HasActivityCode(AssessmentPerformed_FunctionalAssessmentOfChronicIllnessTherapyPalliativeCareQuestionnaireLoinc)
                                                                                                                                                        )
                                                                                                                                       || _patient.Diagnosis.Any(d => d.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                                                                                                      && d.HasActivity(Diagnosis_PalliativeCare)
                                                                                                                                                        )
                                                                                                                                       || _encounters.Any(enc => enc.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                                                                                                     && enc.HasActivity(EncounterPerformed_PalliativeCare)
                                                                                                                                                        )
                                                                                                                                       || _patient.InterventionPerformed.Any(ip => ip.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                                                                                                    && ip.HasActivity(InterventionPerformed_PalliativeCare
                                                                                                                                                        )
                                                                                                                                   );

            /// <summary>
            /// Inpatient encounters whose end falls inside the whole-day window, built through
            /// GetOrBuild with the property name as key. HasHospiceServices reads it for discharge
            /// codes.
            /// </summary>
            public List<EncounterRef> InpatientEncountersEndingDuringPeriod => GetOrBuild(
                new QueryBuilder(
                    () =>
                    {
                        var encs = new List<EncounterRef>();
                        // Filters the base query's _encounters, not the raw patient list, so any
                        // filtering done by EncounterQuery already applies.
                        encs.AddRange(_encounters.Where(enc => enc.EndsDuring(this.DaysOfMeasurementPeriod) && enc.HasActivity(EncounterPerformed_Inpatient)
                        ));
                        return encs;
                    }
                ),
                nameof(InpatientEncountersEndingDuringPeriod)
            );

            /// <summary>
            /// First cohort: aged 20 to 75 at the period start, with either an LDL of at least 190
            /// or a familial hypercholesterolemia diagnosis, and no ASCVD evidence. Either of the
            /// middle two conditions is enough.
            /// </summary>
            public bool
                IsAge20To75WithLdlResultGte190OrHypercholesterolemiaWithoutAscvd =>
                IsAged20To75AtStartOfMeasurementPeriod && (
                    ExistsLdlResultGte190 || HasHypercholesterolemiaDiagnosis
                ) && !ExistsAscvdDiagnosisOrProcedureBeforeEndOfMeasurementPeriod;

            /// <summary>
            /// Second cohort: aged 40 to 75 with a high ten-year risk score, and none of ASCVD,
            /// hypercholesterolemia, LDL at least 190 or diabetes, so it cannot overlap the first
            /// or third cohort. The age check runs first and skips the uncached scans for patients
            /// outside the range.
            /// </summary>
            public bool
                IsAge40To75AndHaveA10YearCvdRiskOfHighWithoutAscvdAndHighLdlAndDiabetes =>
                _patient.AgeAtStartBetween(_period, 40, 75)
                && TenYearCvdRiskIsHigh
                && !ExistsAscvdDiagnosisOrProcedureBeforeEndOfMeasurementPeriod
                && !HasHypercholesterolemiaDiagnosis
                && !ExistsLdlResultGte190
                && !HasDiabetesDiagnosis;

            /// <summary>
            /// Third cohort: aged 40 to 75 with diabetes and none of ASCVD, LDL at least 190 or
            /// hypercholesterolemia. The diabetes requirement here and its negation in the second
            /// cohort keep the two apart.
            /// </summary>
            public bool
                IsAge40To75WithDiabetesWithoutAscvdOrLdlGte190OrHypercholesterolemia =>
                _patient.AgeAtStartBetween(_period, 40, 75)
                && HasDiabetesDiagnosis
                && !ExistsAscvdDiagnosisOrProcedureBeforeEndOfMeasurementPeriod
                && !ExistsLdlResultGte190
                && !HasHypercholesterolemiaDiagnosis;

            /// <summary>
            /// The age bounds are passed straight to AgeAtStartBetween, so whether 20 and 75 are
            /// inclusive depends on that method.
            /// </summary>
            public bool IsAged20To75AtStartOfMeasurementPeriod =>
                _patient.AgeAtStartBetween(_measurementPeriod, 20, 75);

            /// <summary>
            /// Null until MedicationsActiveDuringMeasurementPeriod is first read.
            /// </summary>
            private bool? _medicationsActiveDuringMeasurementPeriod;

            /// <summary>
            /// Any active statin medication of the three intensities overlapping the whole-day
            /// window satisfies it. These constants share their values with the matching order
            /// constants, so order and active records are matched against the same identifiers.
            /// </summary>
            public bool MedicationsActiveDuringMeasurementPeriod => _medicationsActiveDuringMeasurementPeriod ??= _patient.MedicationsActive.Any(ma => ma.Overlaps(this.DaysOfMeasurementPeriod)
                                                                                                                                                       && ma.HasActivity(MedicationActive_LowIntensityStatinTherapy,
                                                                                                                                                                         MedicationActive_ModerateIntensityStatinTherapy,
                                                                                                                                                                         MedicationActive_HighIntensityStatinTherapy
                                                                                                                                                       )
            );

            /// <summary>
            /// Outpatient-type encounters lying wholly within the whole-day window, used as anchors
            /// for the medical-reason check. Built through GetOrBuild under the property name.
            /// </summary>
            public List<EncounterRef> QualifyingEncounterDuringDayOfMeasurementPeriod => GetOrBuild(
                new QueryBuilder(
                    () =>
                    {
                        var encs = new List<EncounterRef>();
                        // During, not Overlaps, is required here, so an encounter running past the
                        // window's end is left out. The second array adds one code constant next
                        // to the seven value-set constants in the first.
                        encs.AddRange(_encounters.Where(enc => enc.During(this.DaysOfMeasurementPeriod) &&
                                                               enc.HasActivity(new[]
                                                                               {
                                                                                   EncounterPerformed_AnnualWellnessVisit,
                                                                                   EncounterPerformed_OfficeVisit,
                                                                                   EncounterPerformed_OutpatientConsultation,
                                                                                   EncounterPerformed_OutpatientEncountersforPreventiveCare,
                                                                                   EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp,
                                                                                   EncounterPerformed_PreventiveCareServicesIndividualCounseling,
                                                                                   EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp
                                                                               },
                                                                               new[]
                                                                               {
                                                                                   EncounterPerformed_UnlistedPreventiveMedicineServiceCpt
                                                                               }
                                                                              )
                        ));
                        return encs;
                    }
                ),
                nameof(QualifyingEncounterDuringDayOfMeasurementPeriod)
            );

            /// <summary>
            /// Null until StatinTherapyOrderedDuringMeasurementPeriod is first read.
            /// </summary>
            private bool? _statinTherapyOrderedDuringMeasurementPeriod;

            /// <summary>
            /// Only orders that start inside the whole-day window count. These are the same three
            /// statin constants used by the medical-reason check, but without any negation filter.
            /// </summary>
            public bool StatinTherapyOrderedDuringMeasurementPeriod => _statinTherapyOrderedDuringMeasurementPeriod ??= _patient.MedicationsOrdered.Any(mo => mo.StartsDuring(this.DaysOfMeasurementPeriod)
                                                                                                                                                          && mo.HasActivity(MedicationOrder_LowIntensityStatinTherapy,
                                                                                                                                                                            MedicationOrder_ModerateIntensityStatinTherapy,
                                                                                                                                                                            MedicationOrder_HighIntensityStatinTherapy
                                                                                                                                                          )
            );

            /// <summary>
            /// Not cached. An assessment counts only if it lies within the window, carries one of
            /// the two risk codes, and has a non-null result value not of ST type.
            /// </summary>
            public bool TenYearCvdRiskIsHigh => _patient.AssessmentPerformed.Any(ap =>
            {
                // The null-conditional on Result covers both a missing result and a missing value
                // before IsTypeST is read.
                if (ap.During(this.DaysOfMeasurementPeriod) && ap.HasActivityCode(Code_CardiovascularDisease10YRisk, Code_CardiovascularDisease10YRiskAccAhaPooledCohortByGoff2013) && ap.Result?.Value != null && !ap.Result.IsTypeST)
                    return ap.Result.Value.ToDouble() >= 20;
                return false;
            });
        }

        /// <summary>
        /// Must be assigned a query for the evaluated patient and period before
        /// DenominatorException or Numerator runs, since both dereference it.
        /// </summary>
        protected CMS347v8Query Query;

        /// <summary>
        /// Adverse-event and allergy statin constants hold the same identifier, as do the two
        /// hospice intervention constants and each statin intensity's order and active pair.
        /// </summary>
        protected const string AdverseEvent_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        protected const string AllergyIntolerance_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        protected const string AssessmentPerformed_FunctionalAssessmentOfChronicIllnessTherapyPalliativeCareQuestionnaireLoinc = "71007-9";
        protected const string AssessmentPerformed_HospiceCareMinimumDataSetLoinc = "45755-6";
        protected const string Code_CardiovascularDisease10YRisk = "99055-6";
        protected const string Code_CardiovascularDisease10YRiskAccAhaPooledCohortByGoff2013 = "79423-0";
        protected const string Code_QualifierValueYesSnomed = "373066001";
        protected const string Diagnosis_AtherosclerosisPeripheralArterialDisease = "2.16.840.1.113762.1.4.1047.21";
        /// <summary>
        /// Read only by DenominatorExclusion, together with the rhabdomyolysis constant.
        /// </summary>
        protected const string Diagnosis_Breastfeeding = "2.16.840.1.113762.1.4.1047.73";
        protected const string Diagnosis_CerebrovascularDiseaseStrokeTIA = "2.16.840.1.113762.1.4.1047.44";
        protected const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        protected const string Diagnosis_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";
        protected const string Diagnosis_FamilialHypercholesterolemia = "2.16.840.1.113762.1.4.1047.100";
        protected const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";
        protected const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.67.1.101.1.269";
        protected const string Diagnosis_Hospice = "2.16.840.1.113883.3.464.1003.1165";
        protected const string Diagnosis_IschemicHeartDiseaseOrRelatedDiagnosis = "2.16.840.1.113762.1.4.1047.46";
        protected const string Diagnosis_LiverDisease = "2.16.840.1.113762.1.4.1047.42";
        protected const string Diagnosis_MyocardialInfarction = "2.16.840.1.113762.1.4.1108.101";
        protected const string Diagnosis_PalliativeCare = "2.16.840.1.113883.3.464.1003.1167";
        protected const string Diagnosis_Rhabdomyolysis = "2.16.840.1.113762.1.4.1047.102";
        protected const string Diagnosis_StableandUnstableAngina = "2.16.840.1.113762.1.4.1047.47";
        protected const string Diagnosis_StatinAssociatedMuscleSymptoms = "2.16.840.1.113762.1.4.1108.85";
        /// <summary>
        /// Passed in HasActivity's second array rather than the value-set array, next to value-set
        /// identifiers.
        /// </summary>
        protected const string Diagnosis_SubsequentNonStElevationMyocardialInfarctionIcd10 = "I22.2";
        /// <summary>
        /// Also passed in HasActivity's second array, beside the encounter value sets.
        /// </summary>
        protected const string EncounterPerformed_UnlistedPreventiveMedicineServiceCpt = "99429";
        protected const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        protected const string EncounterPerformed_Hospice = "2.16.840.1.113883.3.464.1003.1003";
        protected const string EncounterPerformed_Inpatient = "2.16.840.1.113883.3.666.5.307";
        protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        protected const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        protected const string EncounterPerformed_OutpatientEncountersforPreventiveCare = "2.16.840.1.113883.3.526.3.1576";
        protected const string EncounterPerformed_PalliativeCare = "2.16.840.1.113883.3.464.1003.101.12.1090";
        protected const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        protected const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        protected const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        protected const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        protected const string InterventionPerformed_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        protected const string InterventionPerformed_PalliativeCare = "2.16.840.1.113883.3.464.1003.198.12.1135";
        protected const string LaboratoryTestPerformed_LDLCholesterol = "2.16.840.1.113883.3.526.3.1573";
        protected const string MedicationActive_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
        protected const string MedicationActive_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
        protected const string MedicationActive_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
        protected const string MedicationOrder_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";
        protected const string MedicationOrder_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";
        protected const string MedicationOrder_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";
        protected const string NotDone_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        protected const string ProcedurePerformed_CabgOrPciProcedure = "2.16.840.1.113762.1.4.1138.566";
        protected const string ProcedurePerformed_CabgSurgeries = "2.16.840.1.113883.3.666.5.694";
        protected const string ProcedurePerformed_CarotidIntervention = "2.16.840.1.113883.3.117.1.7.1.204";
        protected const string ProcedurePerformed_PCI = "2.16.840.1.113762.1.4.1045.67";

        /// <summary>
        /// Compared against the discharge code's Code through In, not against value sets.
        /// </summary>
        protected const string Procedure_DischargeToHealthcareFacilityForHospiceCareSnomedCode = "428371000124100";
        protected const string Procedure_DischargeToHomeForHospiceCareSnomedCode = "428361000124107";

        /// <summary>
        /// Sets the exception flag to 1 when any one of seven query answers holds. The checks
        /// short-circuit in the order listed, so later, costlier checks such as the medical-reason
        /// scan run only when earlier ones are false. Nothing is written when none applies.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (this.Query.HasAllergyToStatin
                || this.Query.HasHospiceServices
                || this.Query.HasPalliativeCareInMeasurementPeriod
                || this.Query.HasHepatitisOrLiverDiseaseDiagnosis
                || this.Query.HasEsrdDiagnosis
                || this.Query.HasAdverseReactionToStatin
                || this.Query.HasMedicalReasonForNotOrderingStatinTherapy)
            {
                result.SetDenominatorException(1);
            }
        }

        /// <summary>
        /// Works without the Query field and uses the method's own patient and period arguments.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Matches a diagnosis whose activity code's value sets contain either constant and
            // which overlaps the period's days. It checks ValueSets directly instead of calling
            // HasActivity.
            if (patient.Diagnosis.Any(d => d.OverlapsDayOf(period) && d.ActivityCode.ValueSets.ContainsAny(Diagnosis_Breastfeeding, Diagnosis_Rhabdomyolysis)))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Sets the numerator to 1 when statin therapy was ordered in the window or an active
        /// statin overlaps it. Nothing is written otherwise.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The order check runs first; the active-medication scan runs only when no qualifying
            // order is found.
            if (this.Query.StatinTherapyOrderedDuringMeasurementPeriod || this.Query.MedicationsActiveDuringMeasurementPeriod)
            {
                result.SetNumerator(1);
            }
        }
    }
}
