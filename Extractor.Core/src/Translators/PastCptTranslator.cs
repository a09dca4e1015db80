/*
 * Maps each CPT record to QDM events from three lookups: its CPT code, its SNOMED list and its
 * LOINC list. The resolved codes are merged, and each emits one event per matching QDM category.
 * Diagnostic Study, Procedure, Encounter and Symptom each select a builder, and any other category
 * is skipped. Encounters are emitted only for encounter visits.
 */
using Extractor.Core.Domain;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Transforms;
using static Extractor.Core.Transforms.CodeSetHelpers;

namespace Extractor.Core.Translators
{
    public class PastCptTranslator
    {
        private readonly ICodeSetService codeSetService;

        public PastCptTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IEnumerable<VCpt> cpts)
        {
            return cpts.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VCpt vCpt)
        {
            if (!vCpt.IsValid())
                yield break;

            var codeString = new List<string>
            {
                vCpt.CptCode
            };

            // The single CPT code goes in a list so it can be looked up under both code systems
            // passed here.
            var cpts = codeSetService.GetCodeSetByCode(codeString, "2.16.840.1.113883.6.12", "2.16.840.1.113883.6.285");
            var snomedCts = codeSetService.GetCodeSetByCode(vCpt.Snomeds, "2.16.840.1.113883.6.96");
            var loincs = codeSetService.GetCodeSetByCode(vCpt.Loincs, "2.16.840.1.113883.6.1");
            // Union drops repeats using the code set type's equality. A code returned by more than
            // one lookup therefore produces events once, but only if that equality treats the
            // copies as equal.
            var codes = cpts.Union(snomedCts).Union(loincs).ToList();

            foreach (var code in codes)
            {
                foreach (var category in code.QdmCategories)
                {
                    switch (category)
                    {
                        case "Diagnostic Study":
                            yield return CodeSetHelpers.CreateDiagnosticStudyPerformed(vCpt, code);
                            break;
                        case "Procedure":
                            yield return CodeSetHelpers.CreateProcedurePerformed(vCpt, code, CodeSetHelpers.CreateProviderRef(vCpt.Provider));
                            break;
                        case "Encounter":
                            if (!vCpt.IsEncounterVisit())
                                break;

                            // With no visit or no High value, the encounter is built without an
                            // end time; otherwise High.Value is passed as the end.
                            var encounter = vCpt.Visit?.High == null ?
                                CodeSetHelpers.CreateEncounterPerformed(vCpt,
                                code, CodeSetHelpers.CreateEncounterClass(vCpt.Visit), null) :
                                CodeSetHelpers.CreateEncounterPerformed(vCpt, code, CodeSetHelpers.CreateEncounterClass(vCpt.Visit), null, vCpt.Visit.High.Value);
                            
                            // The virtual flag is copied only when a visit exists; otherwise the
                            // encounter keeps its default.
                            if (vCpt.Visit != null)
                                encounter.Virtual = vCpt.Visit.IsVirtual;

                            yield return encounter;
                            break;
                        case "Symptom":
                            yield return CreateSymptom(vCpt, code);
                            break;
                    }
                }
            }
        }
    }
}
