/*
 * Evaluates the single CMS104v13 population over adult ischemic stroke inpatient encounters,
 * recording an episode count at each population step. PatientPopulation creates a CMS104v13Query
 * for the patient and period and stores it in the Query field, so it must run before the
 * exclusion, exception and numerator methods, which all read that field. The nested query class
 * builds its lists in layers: adult non-elective encounters ending in the period, then those with
 * a rank-1 ischemic stroke diagnosis, then subsets of those by discharge status, comfort measures,
 * documented reasons or contraindications. DenominatorExclusion hands its matches to the query's
 * RemoveAll after recording their count.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EH
{
    public class CMS104v13Population1Evaluator : LogicEvaluator
    {
        #region ValueSets
        /// <summary>
        /// Value set identifiers that patient entries are matched against through HasActivity,
        /// HasNegationReason or a discharge code's ValueSets.
        /// </summary>
        private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        private const string EncounterPerformed_NonElectiveInpatientEncounter = "2.16.840.1.113883.3.117.1.7.1.424";
        private const string Intervention_ComfortMeasures = "1.3.6.1.4.1.33895.1.3.0.45";
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        private const string MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy = "2.16.840.1.113762.1.4.1110.52";
        private const string MedicationDischarge_AntithromboticTherapyForIschemicStroke = "2.16.840.1.113762.1.4.1110.62";
        private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
        private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
        private const string Dischargestatus_DischargedHealthCareFacilityHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
        private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
        private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
        #endregion

        /// <summary>
        /// Holds the query for the patient being evaluated; it is assigned only in
        /// PatientPopulation and stays null until then.
        /// </summary>
        CMS104v13Query Query;

        public CMS104v13Population1Evaluator()
        {
            this.Name = "Population1";
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Union drops duplicates by the element type's default equality, so an encounter with
            // both a documented reason and a contraindication counts once: for lists {A, B} and
            // {A} the count is 2, not 3.
            var eps = Query.EncounterWithDocumentedReasonForNoAntithromboticAtDischarge.Union(
                      Query.EncounterWithPharmacologicalContraindicationsForAntithromboticTherapyAtDischarge).ToList();
        
            if (eps.Count != 0)
            {
                result.SetDenominatorException(eps.Count);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter is excluded for a listed discharge status or for comfort measures;
            // Union keeps one copy of an encounter matching both, so the exclusion count is per
            // encounter.
            var eps = Query.IschemicStrokeEncountersWithDischargeDisposition.Union(
                      Query.EncounterWithComfortMeasuresDuringHospitalization).ToList();
            
            if (eps.Count != 0)
            {
                result.SetDenominatorExclusion(eps.Count);
                // The excluded encounters reach the query's RemoveAll only after their count is
                // recorded, and only when at least one exists.
                Query.RemoveAll(eps);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter meets the numerator when any non-negated antithrombotic discharge
            // medication has an author date during that encounter.
            var eps = Query.IschemicStrokeEncounter.Where(enc =>
                        patient.MedicationsDischarge.Any(md => !md.Negation && md.HasActivity(MedicationDischarge_AntithromboticTherapyForIschemicStroke) &&
                            md.AuthorDate.During(enc))).ToList();

            if (eps.Count != 0)
            {
                result.SetNumerator(eps.Count);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Creating the query here ties every list built later to this patient and period; the
            // other methods have no query of their own.
            Query = new CMS104v13Query(patient, period);
            
            var eps = Query.IschemicStrokeEncounter;
            if (eps.Count != 0)
            {
                result.SetPatientPopulation(eps.Count);
                // The initial population is recorded both as a count on the result and as the
                // encounter list handed to the query.
                Query.SetInitialPopulation(eps);
            }
        }

        private class CMS104v13Query : EncounterQuery
        {
            private List<ResultActivityRef> _interventionComfortMeasures;
            private List<ResultActivityRef> InterventionComfortMeasures
            {
                get
                {
                    // Filled on first read and reused afterwards; entries from intervention orders
                    // and performed interventions are combined, so either kind can exclude an
                    // encounter.
                    if (_interventionComfortMeasures == null)
                    {
                        var cm = new List<ResultActivityRef>();
                        cm.AddRange(_patient.InterventionOrders.Where(io =>
                            io.HasActivity(Intervention_ComfortMeasures)));
                        cm.AddRange(_patient.InterventionPerformed.Where(ip =>
                            ip.HasActivity(Intervention_ComfortMeasures)));
                        _interventionComfortMeasures = cm;
                    }
                    return _interventionComfortMeasures;
                }
            }

            private List<MedicationRef> _reasonForNotGivingAnthithromboticAtDischarge;
            /// <summary>
            /// Negated antithrombotic discharge medications with a medical reason or patient
            /// refusal.
            /// </summary>
            private List<MedicationRef> ReasonForNotGivingAnthithromboticAtDischarge
            {
                get
                {
                    if (_reasonForNotGivingAnthithromboticAtDischarge == null)
                    {
                        var lst = new List<MedicationRef>();
                        lst.AddRange(_patient.MedicationsDischarge.Where(md =>
                            md.HasActivity(MedicationDischarge_AntithromboticTherapyForIschemicStroke) &&
                            md.HasNegationReason(Notdone_MedicalReason, Notdone_PatientRefusal)));
                        _reasonForNotGivingAnthithromboticAtDischarge = lst;
                    }
                    return _reasonForNotGivingAnthithromboticAtDischarge;
                }
            }

            public CMS104v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {

            }

            /// <summary>
            /// Each public list is obtained from GetOrBuild with its builder method and a string
            /// key matching the property name.
            /// </summary>
            public List<EncounterRef> EncounterWithComfortMeasuresDuringHospitalization =>
            GetOrBuild(new QueryBuilder(_buildEncounterWithComfortMeasuresDuringHospitalization), "EncounterWithComfortMeasuresDuringHospitalization");
            
            private List<EncounterRef> _buildEncounterWithComfortMeasuresDuringHospitalization()
            {
                var eps = new List<EncounterRef>();
                // Unlike the other subsets, the comfort-measure intervention is tested against the
                // window returned by HospitalizationWithObservation for the encounter rather than
                // the encounter itself, and it must start inside that window.
                eps.AddRange(IschemicStrokeEncounter.Where(enc =>
                             InterventionComfortMeasures.Any(cm =>
                                cm.StartsDuring(_patient.HospitalizationWithObservation(enc)))));

                return eps;
            }

            public List<EncounterRef> EncounterWithDocumentedReasonForNoAntithromboticAtDischarge =>
            GetOrBuild(new QueryBuilder(_buildEncounterWithDocumentedReasonForNoAntithromboticAtDischarge), "EncounterWithDocumentedReasonForNoAntithromboticAtDischarge");
            
            private List<EncounterRef> _buildEncounterWithDocumentedReasonForNoAntithromboticAtDischarge()
            {
                var eps = new List<EncounterRef>();
                // A reason entry without an author date is skipped by the HasValue check before
                // During is called.
                eps.AddRange(IschemicStrokeEncounter.Where(enc =>
                             ReasonForNotGivingAnthithromboticAtDischarge.Any(nda =>
                                nda.AuthorDate.HasValue && nda.AuthorDate.During(enc))));

                return eps;
            }

            public List<EncounterRef> EncounterWithPharmacologicalContraindicationsForAntithromboticTherapyAtDischarge =>
            GetOrBuild(new QueryBuilder(_buildEncounterWithPharmacologicalContraindicationsForAntithromboticTherapyAtDischarge), "EncounterWithPharmacologicalContraindicationsForAntithromboticTherapyAtDischarge");

            private List<EncounterRef> _buildEncounterWithPharmacologicalContraindicationsForAntithromboticTherapyAtDischarge()
            {
                // Contraindication medications are filtered once outside the encounter loop;
                // negated entries are excluded here.
                var pharmacologicalContraindications = _patient.MedicationsDischarge.Where(md =>
                                                       !md.Negation && md.HasActivity(MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy)).ToList();

                var eps = new List<EncounterRef>();
                // One contraindicating medication authored during an encounter is enough to place
                // that encounter in the list.
                eps.AddRange(IschemicStrokeEncounter.Where(enc =>
                             pharmacologicalContraindications.Any(pc => pc.AuthorDate.During(enc))));

                return eps;
            }

            public List<EncounterRef> IschemicStrokeEncounter =>
            GetOrBuild(new QueryBuilder(_buildIschemicStrokeEncounter), "IschemicStrokeEncounter");
            

            private List<EncounterRef> _buildIschemicStrokeEncounter()
            {
                var eps = new List<EncounterRef>();
                // Only a diagnosis ranked 1 qualifies; an encounter whose ischemic stroke
                // diagnosis has rank 2 is left out even if it passes every other test.
                eps.AddRange(NonElectiveEncounterWithAge.Where(enc => enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_IschemicStroke) && d.Rank == 1)));
                
                return eps;
            }

            public List<EncounterRef> IschemicStrokeEncountersWithDischargeDisposition =>
            GetOrBuild(new QueryBuilder(_buildIschemicStrokeEncountersWithDischargeDisposition), "IschemicStrokeEncountersWithDischargeDisposition");
            
            private List<EncounterRef> _buildIschemicStrokeEncountersWithDischargeDisposition()
            {
                var eps = new List<EncounterRef>();
                // The null check keeps encounters without a discharge code out of this list
                // instead of dereferencing null; a match on any one of the five statuses is
                // enough.
                eps.AddRange(IschemicStrokeEncounter.Where(enc => enc.DischargeCode != null &&
                                enc.DischargeCode.ValueSets.ContainsAny(new string[]{
                                                                      Dischargestatus_DischargeToAcuteCareFacility,
                                                                      Dischargestatus_LeftAgainstMedicalAdvice,
                                                                      Dischargestatus_PatientExpired,
                                                                      Dischargestatus_DischargedtoHomeforHospiceCare,
                                                                      Dischargestatus_DischargedHealthCareFacilityHospiceCare})));

                return eps;
            }

            public List<EncounterRef> NonElectiveEncounterWithAge =>
            GetOrBuild(new QueryBuilder(_buildNonElectiveEncounterWithAge), "NonElectiveEncounterWithAge");

            private List<EncounterRef> _buildNonElectiveEncounterWithAge()
            {
                var eps = new List<EncounterRef>();
                // All three tests must hold: the non-elective inpatient activity, an age of at
                // least 18 from AgeAtStart (a patient aged 17 by that measure is left out), and an
                // end inside the measurement period, so an encounter starting before the period
                // but ending in it is kept.
                eps.AddRange(_encounters.Where(enc => enc.HasActivity(EncounterPerformed_NonElectiveInpatientEncounter) &&
                                                      _patient.AgeAtStart(enc) >= 18 &&
                                                      enc.EndsDuring(_period)));

                return eps;
            }
        }
    }
}
