/*
 * Turns visits into one flat list of event references. For each visit it runs the sub-translators
 * over the visit's collections and joins their output. It then picks out the encounter refs that
 * carry the encounter template and hands that list to attribute attachers, which enrich those
 * encounter objects in place. After that it prunes encounters with bad or missing times and
 * duplicates of admission-file encounters. Each remaining non-encounter activity with no
 * fulfilment reference is linked to the first surviving encounter. The list overload stores the
 * reporting program in a field, and the per-visit overload reads it from there.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Extractor.Core.Domain;
using Extractor.Core.Models;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class VisitTranslator
    {
        private readonly ImmunizationTranslator immunizationTranslator;
        private readonly VisitCptTranslator visitCptTranslator;
        private readonly FaceToFaceAndWhereSeenTranslator faceTofaceAndWhereSeenTranslator;
        private readonly PatientAdmissionTranslator admissionTranslator;
        private readonly EmergencyVisitTranslator emergencyVisitTranslator;
        private readonly EncounterDiagnosis encounterDiagnosis;
        private readonly EncounterDiagnosisMeasurement encounterDiagnosisMeasurement;
        private readonly EncounterDiagnosisVDelivery encounterDiagnosisVDelivery;
        private readonly HospitalizationDischargeDisposition hospitalizationDischargeDisposition;
        private readonly ERDischargeDisposition erDischargeDisposition;
        private readonly TransferOfCareAttribute transferOfCareAttribute;
        private readonly HospitalizationAdmissionTransferOfCareAttribute hospitalizationAdmissionTransferOfCareAttribute;
        private readonly VisitLabTranslator labTranslator;
        private readonly MicroBiologiesTranslator microBiologiesTranslator;
        private readonly PurposeOfVisitTranslator purposeOfVisitTranslator;
        private readonly ProcedureTranslator procedureTranslator;
        private readonly HealthFactorsTranslator healthFactorsTranslator;
        private readonly PatientEducationTranslator educationTranslator;
        private readonly ReferralTranslator referralTranslator;
        private readonly TreatmentRegimenTranslator treatmentRegimenTranslator;
        private readonly ExamTranslator examTranslator;
        private readonly InfantFeedingTranslator infantFeedingTranslator;
        private readonly MeasurementTranslator measurementTranslator;
        private readonly RadiologyTranslator radiologyTranslator;
        private readonly AmiTranslator amiTranslator;
        private readonly VisitMedicationTranslator medicationTranslator;
        private readonly DeliveryTranslator deliveryTranslator;
        private readonly VisitDentalTranslator visitDentalTranslator;
        private readonly PatientProblemsTranslator patientProblemsTranslator;
        private readonly PatientMovementICUTransferAttribute patientMovementIcuTransferAttribute;
       private readonly EncounterInpatientProblems encounterInpatientProblems;
       private readonly VisitHSLOCCode visitHSLOCCode;
       /// <summary>
       /// Set by the list overload and read later by the per-visit overload, so calling
       /// Translate(Visit) directly uses whatever program was stored last, or the default if none
       /// was.
       /// </summary>
       private ReportingProgram ReportingProgram;

       /// <summary>
       /// Compared with EncounterRef.FileId to find encounters that came from the admission file,
       /// so that the same encounter from the visit file can be dropped.
       /// </summary>
       public string PatientAdmissionFileNumber => "405";

        public VisitTranslator(ImmunizationTranslator immunizationTranslator,
            VisitCptTranslator visitCptTranslator,
            VisitLabTranslator labTranslator,
            MicroBiologiesTranslator microBiologiesTranslator,
            PurposeOfVisitTranslator purposeOfVisitTranslator,
            ProcedureTranslator procedureTranslator,
            HealthFactorsTranslator healthFactorsTranslator,
            ReferralTranslator referralTranslator,
            PatientEducationTranslator educationTranslator,
            TreatmentRegimenTranslator treatmentRegimenTranslator,
            ExamTranslator examTranslator,
            InfantFeedingTranslator infantFeedingTranslator,
            MeasurementTranslator measurementTranslator,
            RadiologyTranslator radiologyTranslator,
            AmiTranslator amiTranslator,
            VisitMedicationTranslator medicationTranslator,
            DeliveryTranslator deliveryTranslator,
            FaceToFaceAndWhereSeenTranslator faceToFaceAndWhereSeenTranslator,
            PatientAdmissionTranslator admissionTranslator,
            EmergencyVisitTranslator emergencyVisitTranslator,
            EncounterDiagnosis encounterDiagnosis,
            HospitalizationDischargeDisposition hospitalizationDischargeDisposition,
            ERDischargeDisposition erDischargeDisposition,
            TransferOfCareAttribute transferOfCareAttribute,
            HospitalizationAdmissionTransferOfCareAttribute hospitalizationAdmissionTransferOfCareAttribute,
            PatientProblemsTranslator patientProblemsTranslator,
            VisitDentalTranslator visitDentalTranslator,
            PatientMovementICUTransferAttribute patientMovementIcuTransferAttribute,
            EncounterInpatientProblems encounterInpatientProblems,
           VisitHSLOCCode visitHSLOCCode,
           EncounterDiagnosisMeasurement encounterDiagnosisMeasurement,
           EncounterDiagnosisVDelivery encounterDiagnosisVDelivery)
        {
            this.immunizationTranslator = immunizationTranslator;
            this.visitCptTranslator = visitCptTranslator;
            this.labTranslator = labTranslator;
            this.microBiologiesTranslator = microBiologiesTranslator;
            this.purposeOfVisitTranslator = purposeOfVisitTranslator;
            this.procedureTranslator = procedureTranslator;
            this.healthFactorsTranslator = healthFactorsTranslator;
            this.referralTranslator = referralTranslator;
            this.educationTranslator = educationTranslator;
            this.treatmentRegimenTranslator = treatmentRegimenTranslator;
            this.examTranslator = examTranslator;
            this.infantFeedingTranslator = infantFeedingTranslator;
            this.measurementTranslator = measurementTranslator;
            this.radiologyTranslator = radiologyTranslator;
            this.amiTranslator = amiTranslator;
            this.medicationTranslator = medicationTranslator;
            // The field name differs from the parameter name in letter case, so the assignment
            // needs no this qualifier.
            faceTofaceAndWhereSeenTranslator = faceToFaceAndWhereSeenTranslator;
            this.admissionTranslator = admissionTranslator;
            this.emergencyVisitTranslator = emergencyVisitTranslator;
            this.encounterDiagnosis = encounterDiagnosis;
            this.hospitalizationDischargeDisposition = hospitalizationDischargeDisposition;
            this.erDischargeDisposition = erDischargeDisposition;
            this.deliveryTranslator = deliveryTranslator;
            this.transferOfCareAttribute = transferOfCareAttribute;
            this.hospitalizationAdmissionTransferOfCareAttribute = hospitalizationAdmissionTransferOfCareAttribute;
            this.patientProblemsTranslator = patientProblemsTranslator;
            this.patientMovementIcuTransferAttribute = patientMovementIcuTransferAttribute;
            this.encounterInpatientProblems = encounterInpatientProblems;
            this.visitDentalTranslator = visitDentalTranslator;
            this.visitHSLOCCode = visitHSLOCCode;
            this.encounterDiagnosisMeasurement = encounterDiagnosisMeasurement;
            this.encounterDiagnosisVDelivery = encounterDiagnosisVDelivery;
        }
        public IEnumerable<EventRef> Translate(IList<Visit> visits, ReportingProgram reportingProgram)
        {
            ReportingProgram = reportingProgram;
            // SelectMany is lazy, so each visit is translated only when the result is enumerated,
            // and it reads the ReportingProgram field at that moment rather than at this call.
            return visits.SelectMany(Translate);
        }

       public IEnumerable<EventRef> Translate(Visit visit)
        {
            // ToList runs every sub-translator once and gives a mutable list, which the RemoveAll
            // calls below need. Microbiologies are translated one item at a time through
            // SelectMany, and inpatient problems are cast to IProblem before their translator sees
            // them.
            var activities =
                   faceTofaceAndWhereSeenTranslator.Translate(visit)
                   .Concat(visitCptTranslator.Translate(visit.VCpts))
                   .Concat(purposeOfVisitTranslator.Translate(visit.PurposeOfVisits))
                   .Concat(examTranslator.Translate(visit.VExams))
                   .Concat(measurementTranslator.Translate(visit.VMeasurements))
                   .Concat(treatmentRegimenTranslator.Translate(visit.VTreatmentRegimens))
                   .Concat(educationTranslator.Translate(visit.VPatientEducations))
                   .Concat(referralTranslator.Translate(visit.VReferrals))
                   .Concat(healthFactorsTranslator.Translate(visit.VHealthFactors))
                   .Concat(procedureTranslator.Translate(visit.Procedures))
                   .Concat(immunizationTranslator.Translate(visit.Immunizations))
                   .Concat(amiTranslator.Translate(visit.VAmis))
                   .Concat(labTranslator.Translate(visit.VLabs))
                   .Concat(visit.VMicrobiologies.SelectMany(microBiologiesTranslator.Translate))
                   .Concat(medicationTranslator.Translate(visit.VMedications))
                   .Concat(infantFeedingTranslator.Translate(visit.VInfantFeedings))
                   .Concat(deliveryTranslator.Translate(visit.VDeliveries))
                   .Concat(radiologyTranslator.Translate(visit.VRadiologies))
                   .Concat(admissionTranslator.Translate(visit.Admissions))
                   .Concat(emergencyVisitTranslator.Translate(visit.ERVisits))
                   .Concat(visitDentalTranslator.Translate(visit.VDentalCodes))
                   .Concat(patientProblemsTranslator.Translate(visit.InpatientProblems.Select(x => (IProblem)x).ToList()))
               .ToList();
            // Entries are the same instances held in activities, because EncounterRef is a
            // reference type. Attaching attributes to them therefore changes the returned
            // activities. This list is built before any removal, so it can still hold encounters
            // that are pruned later.
            var encounters = activities.Where(ev =>
            {
                var encounterRef = ev as EncounterRef;
                return encounterRef != null
                    && encounterRef.Template == "2.16.840.1.113883.10.20.24.3.23";
            }).Select(x =>
            {
                return (EncounterRef) x;
            }).ToList();

            // We will attach the qdm ref to a specific encounter if
            // visit is EmergencyVisit or HospitalVisit
            // otherwise we will attach qdm ref to every encounter within the visit
            if (visit.IsEmergencyVisit())
            {
                erDischargeDisposition.Attach(visit.ERVisits, encounters);
                transferOfCareAttribute.Attach(visit.ERVisits,encounters);
            }

            if (visit.IsHospitalVisit())
            {
                hospitalizationDischargeDisposition.Attach(visit.VHospitalizations, encounters);
                hospitalizationAdmissionTransferOfCareAttribute.Attach(visit.VHospitalizations, encounters);
            }

            if (visit.Admissions.Count > 0)
            {
                // Runs before the duplicate removal below, so ICU transfer attributes are attached
                // to every template encounter, including ones about to be removed.
                patientMovementIcuTransferAttribute.Attach(visit.Admissions, encounters);
                // check if it has patient admission file 405 and remove non 405
                var list405 = encounters.Where(e => e.FileId == PatientAdmissionFileNumber).ToList();
                foreach (var encounterRef in list405)
                {
                    // For each admission-file encounter, this removes the visit-file template
                    // encounters with the same activity code. For example, if encounter A has
                    // FileId 405 and code C, and encounter B has visit.FileNumber and code C, then
                    // B is dropped from activities and A stays.
                    activities.RemoveAll(x =>
                    {
                        var encounter = x as EncounterRef;
                        return encounter != null && 
                               encounter.Template == "2.16.840.1.113883.10.20.24.3.23" && 
                               encounter.FileId == visit.FileNumber && 
                               encounter.ActivityCode.Code == encounterRef.ActivityCode.Code;
                    });
                }
            }            
            // The purposes of the visit and of its child visits are merged with Union, so entries
            // that compare equal are attached only once.
            encounterDiagnosis.Attach(visit.PurposeOfVisits.Union(visit.ChildVisits.SelectMany(x => x.PurposeOfVisits)),
                encounters);

            encounterInpatientProblems.Attach(visit.InpatientProblems, encounters);
           
           encounterDiagnosisMeasurement.Attach(visit.VMeasurements, encounters);
           
           encounterDiagnosisVDelivery.Attach(visit.VDeliveries, encounters);
           
           // Applies to every EncounterRef, whatever its template. One is removed only when it has
           // an end before its start: low 10:00 with high 09:00 is dropped, while a missing high
           // is kept here.
           activities.RemoveAll(x =>
            {
                var eventRef = x as EncounterRef;
                if (eventRef != null)
                {
                    if (x.EffectiveTime.High.HasValue)
                    {
                        return x.EffectiveTime.High.Value < x.EffectiveTime.Low;
                    }
                }

                return false;
            });
          
            // for ED or Hospital visits, drop encounters performed without an end time
            if (visit.IsEmergencyVisit() ||
                visit.IsHospitalVisit() ||
                    visit.Admissions.Count > 0)
            {
                // This pass covers ER visits, hospital visits and visits with admissions. Here a
                // template encounter with no end time is removed, even though it passed the check
                // above.
                activities.RemoveAll(x =>
                {
                    var eventRef = x as EncounterRef;
                    return eventRef != null &&
                    eventRef.Template == "2.16.840.1.113883.10.20.24.3.23" && !x.EffectiveTime.High.HasValue;
                });

            }

            // Re-selected after pruning, so only surviving encounters count. The first of them
            // becomes the anchor for linking.
            var encounterPerformed = activities.Where(ev =>
            {
                var encounterRef = ev as EncounterRef;
                return encounterRef != null
                    && encounterRef.Template == "2.16.840.1.113883.10.20.24.3.23";
            }).Select(x =>
            {
                return (EncounterRef)x;
            }).ToList();

            var encounterRefPerformed = encounterPerformed.FirstOrDefault();            
                       
            // for UDSPlus, ignore encouters not in the reporting window
            if (encounterRefPerformed == null && 
                ReportingProgram == ReportingProgram.UDSPlus)
            {
                // Under UDSPlus, a visit with no surviving encounter contributes nothing, and all
                // its other activities are discarded too.
                return new List<EventRef>();
            }

            if (encounterRefPerformed != null)
            {
                // Any ActivityRef whose template is not the encounter template counts as a
                // non-encounter here. Refs that already have a FullfilmentReferenceId keep it, and
                // the rest get the anchor encounter's SourceId.
                var encounters2 = activities.Where(ev => 
                    ev is ActivityRef v && v.Template != "2.16.840.1.113883.10.20.24.3.23");
                foreach (var encounter in encounters2)
                {
                    var evAsNonEnc = encounter as ActivityRef;
                    if (evAsNonEnc != null && string.IsNullOrEmpty(evAsNonEnc.FullfilmentReferenceId))
                    {
                        evAsNonEnc.FullfilmentReferenceId = encounterRefPerformed.SourceId;
                    }
                }
            }
            
            // NSQIP
            if (!string.IsNullOrEmpty(visit.HSLOCCode) && encounters != null)
            {
                // Uses the encounter list built before pruning, so removed encounters can also be
                // given the HSLOC data.
                visitHSLOCCode.Attach(visit, encounters);
            }

            // The returned list holds the pruned activities, including encounters enriched in
            // place by the attachers above.
            return activities;
        }
    }
}
