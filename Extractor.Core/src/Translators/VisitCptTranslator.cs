/*
 * Turns one visit CPT record into QDM-style events. It gathers code sets from the code-set service
 * by looking up the record's CPT code, Snomeds, Loincs and the code returned by the code mapper. A
 * few fixed code rules then adjust that collection. Each category of each code set yields one
 * event. A code set taken from the fixed vaccine codes or from the diagnosis is held in vacinne
 * and attached as the reason or result value of intervention and assessment events.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Services;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class VisitCptTranslator : IVisitTranslator<VCpt>
    {
        private readonly ICodeSetService codeSetService;
        private readonly ICodeMapper codeMapper;

        public VisitCptTranslator(ICodeSetService codeSetService, ICodeMapper codeMapper)
        {
            this.codeSetService = codeSetService;
            this.codeMapper = codeMapper;
        }

        /// <summary>
        /// Returns each record's events in order. The single-record overload is an iterator, so no
        /// lookups run until the result is enumerated.
        /// </summary>
        public IEnumerable<EventRef> Translate(IEnumerable<VCpt> cpts)
        {
            return cpts.SelectMany(this.Translate);
        }

        /// <summary>
        /// An invalid record yields nothing; otherwise each code set yields one event per
        /// recognized category, so a code set listing both Procedure and Intervention yields two
        /// events. As an iterator, the whole body, including the change to vCpt.Loincs, runs only
        /// when the caller enumerates.
        /// </summary>
        public IEnumerable<EventRef> Translate(VCpt vCpt)
        {
            if (!vCpt.IsValid()) yield break;

            CodeRootRef vacinne = null;
            string[] vaccines = { "T2042", "T2043", "T2044", "T2045", "T2046" };

            // For these fixed codes, "45755-6" is added to the record's own Loincs list, changing
            // the input, so the Loincs lookup below includes it. vacinne is fetched only when that
            // code was not already in the list.
            if (vaccines.Contains(vCpt.CptCode))
            {
                if (!vCpt.Loincs.Contains("45755-6"))
                {
                    vCpt.Loincs.Add("45755-6");
                    vacinne = this.codeSetService.GetCodeSetByCode("373066001", "2.16.840.1.113883.6.96");
                }
            }

            var codeSetsByCptCode = this.codeSetService.GetCodeSetByCode(new[] { vCpt.CptCode }, "2.16.840.1.113883.6.12", "2.16.840.1.113883.6.285", "2.16.840.1.113883.6.13");
            var codeSetsBySnomeds = this.codeSetService.GetCodeSetByCode(vCpt.Snomeds, "2.16.840.1.113883.6.96");
            var codeSetsByLoincs = this.codeSetService.GetCodeSetByCode(vCpt.Loincs, "2.16.840.1.113883.6.1");

            // A diagnosis code set whose categories include Attribute or General replaces any
            // vacinne chosen above; one without them leaves vacinne unchanged.
            if (!string.IsNullOrEmpty(vCpt.Diagnosis))
            {
                var codeSetByDiagnosis = this.codeSetService.GetCodeSetByCode(vCpt.Diagnosis, "2.16.840.1.113883.6.96");
                if (codeSetByDiagnosis != null && (codeSetByDiagnosis.QdmCategories.Contains("Attribute") || codeSetByDiagnosis.QdmCategories.Contains("General")))
                {
                    vacinne = codeSetByDiagnosis;
                }
            }

            // Keeps only the first modifier code set. It is null when none matches, and it is
            // passed to every encounter event.
            var codeSetsByModifiers = this.codeSetService.GetCodeSetByCode(vCpt.Modifiers, "2.16.840.1.113883.6.12").FirstOrDefault();

            // Union drops duplicates across the three lookups. ToList makes the collection
            // editable for the addition and removal below.
            var codeSetsRefs = codeSetsByCptCode.Union(codeSetsBySnomeds).Union(codeSetsByLoincs).ToList();

            //mapping cpt code
            var mappedCode = this.codeMapper.Map(vCpt.CptCode);

            // A mapped code with no matching code set adds nothing.
            if (!string.IsNullOrEmpty(mappedCode))
            {
                var result = this.codeSetService.GetCodeSetByCode(mappedCode, "2.16.840.1.113883.6.96");
                if (result != null)
                    codeSetsRefs.Add(result);
            }

            var cptCodesValidNow = new[]
            {
                "99443", "99442", "99441",
                "99395", "99394", "99393", "99392", "99391",
                "99385", "99384", "99383", "99382", "99381",
                "98968", "98967", "98966"
            };

            // When any gathered code set has one of these codes, the first code set with code
            // "185317003" is removed. For example, code sets with codes 99393 and 185317003 yield
            // events for 99393 only.
            if (codeSetsRefs.Any(x => cptCodesValidNow.Any(y => x.Code == y)))
            {
                var codeKindergardenSchool = codeSetsRefs.FirstOrDefault(x => x.Code == "185317003");
                if (codeKindergardenSchool != null)
                {
                    codeSetsRefs.Remove(codeKindergardenSchool);
                }
            }

            foreach (var cs in codeSetsRefs)
            {
                foreach (var category in cs.QdmCategories)
                {
                    // Categories other than the cases below yield no event.
                    switch (category)
                    {
                        case "Device":
                            yield return CodeSetHelpers.CreateDeviceApplied(vCpt, cs);
                            break;
                        case "Procedure":
                            yield return CodeSetHelpers.CreateProcedurePerformed(vCpt, cs, CodeSetHelpers.CreateProviderRef(vCpt.Provider));
                            break;
                        case "Encounter":
                            // continue moves to the next category of the same code set, so a
                            // non-encounter visit gets no encounter event but still gets its other
                            // events.
                            if (!vCpt.IsEncounterVisit()) continue;

                            EncounterRef encounter;
                            // When the visit or its High end is missing, the encounter is built
                            // without an end value; otherwise High.Value is passed as the end.
                            // Virtual is copied only when a visit exists.
                            if (vCpt.Visit == null || vCpt.Visit?.High == null)
                            {
                                encounter = CodeSetHelpers.CreateEncounterPerformed(vCpt, cs, CodeSetHelpers.CreateEncounterClass(vCpt.Visit), codeSetsByModifiers);
                            }
                            else
                            {
                                encounter = CodeSetHelpers.CreateEncounterPerformed(vCpt, cs, CodeSetHelpers.CreateEncounterClass(vCpt.Visit), codeSetsByModifiers, vCpt.Visit.High.Value);
                            }

                            if (vCpt.Visit != null)
                                encounter.Virtual = vCpt.Visit.IsVirtual;

                            yield return encounter;
                            break;
                        case "Diagnostic Study":
                            // Only these two codes become diagnostic study orders; every other
                            // code becomes a performed study.
                            if (cs.Code == "34534-8" || cs.Code == "11524-6")
                            {
                                yield return CodeSetHelpers.CreateDiagnosticStudyOrder(vCpt, cs);
                                break;
                            }

                            yield return CodeSetHelpers.CreateDiagnosticStudyPerformed(vCpt, cs);
                            break;
                        case "Intervention":
                            // When vacinne is set, it becomes the reason reference next to the
                            // provider reference.
                            if (vacinne == null)
                                yield return CodeSetHelpers.CreateInterventionPerformed(vCpt, cs, CodeSetHelpers.CreateProviderRef(vCpt.Provider));
                            else
                                yield return CodeSetHelpers.CreateInterventionPerformed(vCpt, cs, CodeSetHelpers.CreateReasonRef(vCpt, vacinne), CodeSetHelpers.CreateProviderRef(vCpt.Provider));
                            break;
                        case "Symptom":
                            yield return CodeSetHelpers.CreateSymptom(vCpt, cs);
                            break;
                        case "Assessment":
                            // observationValue stays null unless vacinne is set. In that case it
                            // carries vacinne with the type "CD".
                            ResultRef observationValue = null;
                            
                            if (vacinne != null)
                                observationValue = CodeSetHelpers.CreateResultRef(vacinne, "CD");

                            yield return CodeSetHelpers.CreateAssessmentPerformed(vCpt, cs, observationValue, CodeSetHelpers.CreateProviderRef(vCpt.Provider));
                            break;
                    }
                }
            }
        }
    }
}
