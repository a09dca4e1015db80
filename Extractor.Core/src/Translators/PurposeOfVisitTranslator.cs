/*
 * Converts purpose-of-visit records into event references. It uses the same lookup-and-dispatch
 * shape as PatientProblemsTranslator, but handles more QDM categories and attaches provider
 * references to interventions, assessments and procedures. Each record's codes are looked up
 * across three code-system identifiers and a shared severity is picked. One event is then emitted
 * for each matching code set and category. Diagnosis categories go through TranslateProblem;
 * everything else is built by CodeSetHelpers, and evaluation stays lazy until enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class PurposeOfVisitTranslator : IVisitTranslator<VPurposeOfVisit>
    {
        private readonly ICodeSetService codeSetService; // ICodeSetService

        public PurposeOfVisitTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        /// <summary>
        /// Concatenates per-record results in input order. Invalid records contribute nothing, and
        /// nothing is evaluated until the sequence is enumerated.
        /// </summary>
        public IEnumerable<EventRef> Translate(IEnumerable<VPurposeOfVisit> purposeOfVisits)
        {
            return purposeOfVisits.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VPurposeOfVisit purposeOfVisit)
        {
            if (!purposeOfVisit.IsValid())
            {
                yield break;
            }
            
            // some tobacco use screening and other codes are encoded as POVs (diagnosis) codes and thus do not exist in the procedure table.
            // some of these also get intervention qualifiers
            var codeSets = codeSetService.GetCodeSetByCode(purposeOfVisit.PovCodes, "2.16.840.1.113883.6.96",
                "2.16.840.1.113883.6.90", "2.16.840.1.113883.6.103");
            // When several severity codes match, the last matched code set is used for every
            // diagnosis event from this record. With no match it stays null and no severity is
            // attached.
            CodeRootRef severity = null;
            if (purposeOfVisit.SeverityCodes != null && purposeOfVisit.SeverityCodes.Any())
            {
                var severityCodesetRefs = codeSetService.GetCodeSetByCode(purposeOfVisit.SeverityCodes,
                    "2.16.840.1.113883.6.96", "2.16.840.1.113883.6.90",
                    "2.16.840.1.113883.6.103");
                if (severityCodesetRefs.Any())
                {
                    severity = severityCodesetRefs.LastOrDefault();
                }
            }

            // A code set with several categories yields one event per handled category. For
            // example, 'Intervention' plus 'Assessment' produces an intervention performed and an
            // assessment performed. Unhandled categories yield nothing.
            foreach (var codeSet in codeSets)
            {
                foreach (var category in codeSet.QdmCategories)
                {
                    switch (category)
                    {
                        case "Condition/Diagnosis/Problem":
                            yield return TranslateProblem(purposeOfVisit, codeSet, severity);
                            break;
                        
                        case "General":
                            // Only 'General' code sets in the Diagnosis_DeliveryOfSingleton value
                            // set are treated as diagnoses.
                            if (!codeSet.ValueSets.Contains(ValueSets.Diagnosis_DeliveryOfSingleton)) break;
                            yield return TranslateProblem(purposeOfVisit, codeSet, severity);
                            break;
                        
                        case "Intervention":
                            // Unlike the problem translator, interventions here are reported as
                            // performed, not ordered, and they carry the record's provider.
                            yield return CodeSetHelpers.CreateInterventionPerformed(purposeOfVisit, codeSet,
                                CodeSetHelpers.CreateProviderRef(purposeOfVisit.Provider));
                            break;
                        
                        case "Encounter":
                            // Encounter code sets are emitted only for records that
                            // IsEncounterVisit accepts. The encounter class comes from the linked
                            // visit, and the end time is the visit's High, or the record's Low
                            // when High is null.
                            if (!purposeOfVisit.IsEncounterVisit()) break;
                            var encounter = CodeSetHelpers.CreateEncounterPerformed(purposeOfVisit, codeSet,
                                CodeSetHelpers.CreateEncounterClass(purposeOfVisit.Visit), null,
                                purposeOfVisit.Visit.High ?? purposeOfVisit.Low);
                            if (purposeOfVisit.Visit != null)
                            {
                                // Copies the visit's virtual flag onto the encounter event.
                                encounter.Virtual = purposeOfVisit.Visit.IsVirtual;
                            }
                            yield return encounter;
                            break;

                        case "Communication":
                            yield return CodeSetHelpers.CreateCommunicationPerformed(purposeOfVisit, codeSet);
                            break;
                        
                        case "Assessment":
                            yield return CodeSetHelpers.CreateAssessmentPerformed(purposeOfVisit, codeSet,
                                CodeSetHelpers.CreateProviderRef(purposeOfVisit.Provider));
                            break;
                        
                        case "Symptom":
                            yield return CodeSetHelpers.CreateSymptom(purposeOfVisit, codeSet);
                            break;
                        
                        case "Procedure":
                            yield return CodeSetHelpers.CreateProcedurePerformed(purposeOfVisit, codeSet,
                                CodeSetHelpers.CreateProviderRef(purposeOfVisit.Provider));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Same enrichment as in the problem translator. Laterality is looked up only in the first
        /// code-system identifier and only for the unilateral mastectomy value set, and the shared
        /// severity is attached when present.
        /// </summary>
        private EventRef TranslateProblem(VPurposeOfVisit problem, CodeRootRef codeSet, CodeRootRef severityCodeSet)
        {
            var event_ref = CodeSetHelpers.CreateDiagnosisRef(problem, codeSet);
            if (codeSet.ValueSets.Contains(ValueSets.Diagnosis_UnilateralMastectomyUnspecifiedLaterality) &&
                !string.IsNullOrEmpty(problem.LateralitySnomedCode))
            {
                var side = codeSetService.GetCodeSetByCode(problem.LateralitySnomedCode, "2.16.840.1.113883.6.96");
                if (side != default)
                {
                    event_ref.TargetSiteCode = side.CreateCodeSetRef();
                }
            }
            if (severityCodeSet != null)
            {
                event_ref.SeverityCode = severityCodeSet.CreateCodeSetRef();
            }

            return event_ref;
        }
    }
}
