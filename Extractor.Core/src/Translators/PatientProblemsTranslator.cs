/*
 * Turns patient problem records into clinical event references. Each problem's codes are looked up
 * in the code-set service, and one event is emitted for each matching code set and QDM category.
 * Diagnosis categories go through TranslateProblem, which adds an optional laterality target site
 * and a shared severity code. Other categories go to CodeSetHelpers factories. Results come from
 * iterators, so lookups run only when a caller enumerates them, and again on each re-enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

// ReSharper disable LoopCanBeConvertedToQuery

namespace Extractor.Core.Translators
{
    public class PatientProblemsTranslator
    {
        private readonly ICodeSetService codeSetService; 

        public PatientProblemsTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        /// <summary>
        /// Flattens the per-problem sequences in list order. Because SelectMany and the iterator
        /// below are deferred, no service call happens until the result is enumerated, and an empty
        /// list yields an empty sequence.
        /// </summary>
        public IEnumerable<EventRef> Translate(IList<IProblem> problems)
        {
            return problems.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(IProblem problem)
        {
            // Invalid problems produce an empty sequence rather than an error.
            if (!problem.IsValid())
            {
                yield break;
            }
            
            // some intervention codes are never qualified with a 'Condition/Diagnosis/Problem' QDM qualifier, leaving us with just a CMS child code logic ('DataCriteria')
            // Example are certain CMS24 exclusions in V11.1 and CMS 32 
            //  Examples: Valuesets: 2.16.840.1.113762.1.4.1045.131' (V3) & '2.16.840.1.113883.3.464.1003.105.12.1105' (V4)
            //  Example codes: G9710 & S8095
            var codeSets = codeSetService.GetCodeSetByCode(problem.ProblemCodes, "2.16.840.1.113883.6.96",
                "2.16.840.1.113883.6.90", "2.16.840.1.113883.6.103");
            // Severity is chosen once per problem and attached to every diagnosis event it
            // produces. When several severity codes match, the last matched code set wins; when
            // none match, it stays null.
            CodeRootRef severity = null;
            if (problem.SeverityCodes != null && problem.SeverityCodes.Any())
            {
                var severityCodesetRefs = codeSetService.GetCodeSetByCode(problem.SeverityCodes, "2.16.840.1.113883.6.96",
                    "2.16.840.1.113883.6.90", "2.16.840.1.113883.6.103");
                if (severityCodesetRefs.Any())
                {
                    severity = severityCodesetRefs.LastOrDefault();
                }
            }

            // One problem can yield several events. A code set with both the
            // 'Condition/Diagnosis/Problem' and 'Intervention' categories produces a diagnosis and
            // an intervention order. Two matching code sets with one category each produce two
            // events. Categories not listed in the switch are skipped.
            foreach (var codeSet in codeSets)
            {
                foreach (var category in codeSet.QdmCategories)
                {
                    switch (category)
                    {
                        case "Condition/Diagnosis/Problem":
                            yield return TranslateProblem(problem, codeSet, severity);
                            break;
                        
                        // not sure this always right, what if we encounter an intervention with a diagnosis??
                        case "General":
                            // 'General' code sets count as diagnoses only when they belong to the
                            // Diagnosis_DeliveryOfSingleton value set; any other 'General' code
                            // set yields nothing.
                            if (!codeSet.ValueSets.Contains(ValueSets.Diagnosis_DeliveryOfSingleton)) break;
                            yield return TranslateProblem(problem, codeSet, severity);
                            break;

                        case "Intervention":
                            yield return CodeSetHelpers.CreateInterventionOrder(problem, codeSet);
                            break;
                        
                        case "Symptom":
                            yield return CodeSetHelpers.CreateSymptom(problem, codeSet);
                            break;
                        
                        case "Procedure":
                            yield return CodeSetHelpers.CreateProcedurePerformed(problem, codeSet);
                            break;
                        
                        case "Encounter":
                            // No visit is passed for the encounter class, and the encounter end
                            // falls back to the problem's Low time when High is null.
                            yield return CodeSetHelpers.CreateEncounterPerformed(
                                problem, codeSet, CodeSetHelpers.CreateEncounterClass(null), null,
                                problem.High ?? problem.Low);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the diagnosis event and enriches it. The laterality lookup searches only the
        /// first code-system identifier, so a laterality code from another system leaves
        /// TargetSiteCode unset.
        /// </summary>
        private EventRef TranslateProblem(IProblem problem, CodeRootRef codeSet, CodeRootRef severityCodeSet)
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
