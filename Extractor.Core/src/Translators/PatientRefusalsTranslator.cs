/*
 * Turns patient refusal records into negated QRDA event entries. Translate gathers candidate
 * service codes from three places: the record's refused-service code, its delimited code set, and
 * its pointer file and value pair. It looks these codes up across several code systems and
 * resolves a reason code, which a mapped code may override. For each looked-up code it emits
 * entries per QDM category and distinct value set, choosing a builder by category, and each
 * builder passes its entry through Negate, which flags it negated and attaches the reason. Output
 * is lazy: no lookup runs until the returned sequence is enumerated.
 */
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Services;
using Extractor.Core.Transforms;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Core.Translators
{
    public class PatientRefusalsTranslator
    {
        /// <summary>
        /// Resolves raw code strings into code-set results carrying QDM categories and measure
        /// value sets; used both for the refused services and for the reason.
        /// </summary>
        private readonly ICodeSetService codeSetService;
        /// <summary>
        /// Maps the collected service codes to alternative codes whose first entry can replace the
        /// refusal reason.
        /// </summary>
        private readonly ICodeMapper codeMapper;

        public PatientRefusalsTranslator(ICodeSetService codeSetService, ICodeMapper codeMapper)
        {
            this.codeSetService = codeSetService;
            this.codeMapper = codeMapper;
        }

        /// <summary>
        /// Flattens the per-refusal sequences in list order; refusals that fail validation
        /// contribute nothing rather than stopping the rest.
        /// </summary>
        public IEnumerable<EventRef> Translate(IList<PatientRefusalServiceNmi> refusals) => refusals.SelectMany(Translate);

        /// <summary>
        /// Because this is an iterator, the validity check and every lookup below run only when the
        /// caller enumerates the result, and again on each re-enumeration.
        /// </summary>
        public IEnumerable<EventRef> Translate(PatientRefusalServiceNmi refusal)
        {
            // A refusal without a reason-not-done code cannot be negated, so it yields nothing at
            // all.
            if (!refusal.IsValid() || string.IsNullOrEmpty(refusal.ReasonNotDoneCode))
            {
                yield break;
            }
            // Codes are not de-duplicated here, so a refused-service code repeated in the code set
            // is passed to the lookup twice.
            var codes = new List<string>();
            if (!string.IsNullOrEmpty(refusal.RefusedServiceCode))
            {
                codes.Add(refusal.RefusedServiceCode);
            }
            // Appends codes parsed from the code set and pointer fields after the direct
            // refused-service code, so the direct code stays first.
            codes.AddRange(GetRefusedServiceCodeByRefusalType(refusal));

            // The service codes are searched across six code systems, while the reason below is
            // searched in only one of them.
            var results = codeSetService.GetCodeSetByCode(codes, "2.16.840.1.113883.6.96", "2.16.840.1.113883.6.1", "2.16.840.1.113883.6.88", "2.16.840.1.113883.12.292", "2.16.840.1.113883.6.12", "2.16.840.1.113883.6.285");
            var reason = codeSetService.GetCodeSetByCode(refusal.ReasonNotDoneCode, "2.16.840.1.113883.6.96");

            // When the mapper returns any code, only its first code is tried; if that lookup finds
            // nothing, the original reason is kept.
            var mappedCodes = codeMapper.Map(codes);
            if (mappedCodes.Any())
            {
                var mappedResults = codeSetService.GetCodeSetByCode(mappedCodes.First(), "2.16.840.1.113883.6.96");
                if (mappedResults != null)
                {
                    reason = mappedResults;
                }
            }
            // Without a resolved reason no entry can carry a negation reason, so the whole refusal
            // yields nothing even when service codes matched.
            if (reason == null)
            {
                yield break;
            }

            // Each looked-up code can fan out into several entries: one pass per QDM category, and
            // within it one pass per distinct value set.
            foreach (var result in results)
            {
                foreach (var category in result.QdmCategories)
                {
                    // For example, measures (Medication, A), (Medication, A), (Medication, B) give
                    // value sets A and B, so the Medication branch runs twice.
                    var measures = result.Measures.Where(x => x.QdmCategory == category).Select(x => x.ValueSet).Distinct();
                    foreach (var valueSet in measures)
                    {
                        // Each entry gets a fresh code carrying exactly one measure, the first one
                        // matching this category and value set, so Negate can later alter this
                        // code without touching other entries.
                        var code = new CodeRootRef
                        {
                            Code = result.Code,
                            CodeSystem = result.CodeSystem,
                            CodeSystemName = result.CodeSystemName,
                            Id = result.Id,
                            Name = result.Name,
                            Measures = new List<MeasureQdmRef>
                            {
                                result.Measures.First(x => x.QdmCategory == category && x.ValueSet == valueSet)
                            }
                        };
                        // Categories not listed here produce no entry; the case strings must match
                        // the lookup's category text exactly, including case and spaces.
                        switch (category)
                        {
                            case "Medication":
                                // A medication refusal always yields an order-style entry; the two
                                // checks below may add discharge and administered entries for the
                                // same code when its value sets appear in the matching ValueSets
                                // lists.
                                yield return TranslateMedication(refusal, code, reason, "2.16.840.1.113883.10.20.24.3.47");
                                if (ValueSets.MedicationDischargeValueSets.Any(code.ValueSets.Contains)) yield return TranslateMedication(refusal, code, reason, "2.16.840.1.113883.10.20.24.3.105");
                                if (ValueSets.MedicationAdministeredValueSets.Any(code.ValueSets.Contains)) yield return TranslateMedication(refusal, code, reason, "2.16.840.1.113883.10.20.24.3.42");
                                break;
                            case "Intervention":
                                yield return TranslateInterventionPerformedRef(refusal, code, reason);
                                break;
                            case "Immunization":
                                yield return TranslateResultActivityRef(refusal, code, reason, "2.16.840.1.113883.10.20.24.3.31");
                                // The immunization helper returns a sequence, so its entries are
                                // forwarded one by one after the template-specific entry above.
                                foreach (var popValue in TranslateImmunizationAdministered(refusal, code, reason)) 
                                {
                                    yield return popValue;
                                }
                                break;
                            case "Communication":
                                yield return TranslateCommunicationRef(refusal, code, reason);
                                break;
                            case "Assessment":
                                yield return TranslateAssessmentPerformed(refusal, code, reason);
                                break;
                            case "Physical Exam":
                                yield return TranslatePhysicalExamPerformed(refusal, code, reason);
                                break;
                            case "Diagnostic Study":
                                yield return TranslateResultActivityRef(refusal, code, reason, "2.16.840.1.113883.10.20.24.3.18");
                                // Only these two codes also produce an order entry alongside the
                                // diagnostic study entry.
                                if (code.Code == "34534-8" || code.Code == "11524-6") yield return TranslateDiagnosticStudyOrderRef(refusal, code, reason);
                                break;
                            case "Procedure":
                                yield return TranslateProcedure(refusal, code, reason);
                                break;
                            case "Device":
                                yield return TranslateDevice(refusal, code, reason);
                                break;
                            case "Laboratory Test":
                                // Laboratory tests yield two entries: an order dated from the
                                // refusal's Low value and a template-based refusal entry.
                                yield return TranslateLaboratoryTestOrder(refusal, code, reason);
                                yield return TranslateResultActivityRef(refusal, code, reason, "2.16.840.1.113883.10.20.24.3.9");
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The template string picks the builder; an unrecognised template falls back to the same
        /// order builder as the first case, so the method never returns null from the switch.
        /// </summary>
        private MedicationRef TranslateMedication(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation, string template)
        {
            MedicationRef medicationRef;
            switch (template)
            {
                case "2.16.840.1.113883.10.20.24.3.47":
                    medicationRef = CodeSetHelpers.CreateMedicationOrder(refusalServiceNmi, code);
                    break;
                case "2.16.840.1.113883.10.20.24.3.105":
                    medicationRef = CodeSetHelpers.CreateMedicationDischarged(refusalServiceNmi, code, refusalServiceNmi.Low);
                    break;
                case "2.16.840.1.113883.10.20.24.3.42":
                    medicationRef = CodeSetHelpers.CreateMedicationAdministered(refusalServiceNmi, code);
                    break;
                default:
                    medicationRef = CodeSetHelpers.CreateMedicationOrder(refusalServiceNmi, code);
                    break;
            }
            Negate(refusalServiceNmi, negation, medicationRef);
            return medicationRef;
        }
        private EventRef TranslateProcedure(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var activity = CodeSetHelpers.CreateProcedurePerformed(refusalServiceNmi, code);
            Negate(refusalServiceNmi, negation, activity);
            return activity;

        }

        /// <summary>
        /// Device refusals are built with the same procedure-performed helper as
        /// TranslateProcedure, so both categories produce the same kind of entry.
        /// </summary>
        private EventRef TranslateDevice(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var activity = CodeSetHelpers.CreateProcedurePerformed(refusalServiceNmi, code);
            Negate(refusalServiceNmi, negation, activity);
            return activity;
        }
        private ResultActivityRef TranslateCommunicationRef(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var activity = CodeSetHelpers.CreateCommunicationPerformed(refusalServiceNmi, code);
            Negate(refusalServiceNmi, negation, activity);
            return activity;
        }

        /// <summary>
        /// CreateRefusal stamps the given template id; for the two template ids checked below, the
        /// entry additionally gets a result typed CD after negation.
        /// </summary>
        private ResultActivityRef TranslateResultActivityRef(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation, string templateId)
        {
            var activity = CodeSetHelpers.CreateRefusal(refusalServiceNmi, code, templateId);
            Negate(refusalServiceNmi, negation, activity);
            if (templateId == "2.16.840.1.113883.10.20.24.3.18" || templateId == "2.16.840.1.113883.10.20.24.3.59")
            {
                activity.Result = new ResultRef
                {
                    ResultType = "CD"
                };
            }
            return activity;
        }

        private ResultActivityRef TranslateInterventionPerformedRef(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var entry = CodeSetHelpers.CreateInterventionPerformed(refusalServiceNmi, code);
            Negate(refusalServiceNmi, negation, entry);
            return entry;
        }

        /// <summary>
        /// Written as an iterator yielding one entry so the caller can forward it with foreach; the
        /// entry is created only when enumerated.
        /// </summary>
        private IEnumerable<ResultActivityRef> TranslateImmunizationAdministered(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var entry = CodeSetHelpers.CreateRefusal(refusalServiceNmi, code, "2.16.840.1.113883.10.20.24.3.140");
            Negate(refusalServiceNmi, negation, entry);
            yield return entry;
        }
        private OrderActivityRef TranslateDiagnosticStudyOrderRef(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var activity = CodeSetHelpers.CreateDiagnosticStudyOrder(refusalServiceNmi, code);
            Negate(refusalServiceNmi, negation, activity);
            return activity;
        }
        private OrderActivityRef TranslateLaboratoryTestOrder(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var activity = CodeSetHelpers.CreateLaboratoryTestOrder(refusalServiceNmi, code, refusalServiceNmi.Low);
            Negate(refusalServiceNmi, negation, activity);
            return activity;
        }
        /// <summary>
        /// The result is assigned again after Negate, so the entry leaves this method with a
        /// CD-typed result whatever the create call stored.
        /// </summary>
        private PhysicalExamPerformedRef TranslatePhysicalExamPerformed(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var activity = CodeSetHelpers.CreatePhysicalExamPerformed(refusalServiceNmi, code, new ResultRef { ResultType = "CD" });
            Negate(refusalServiceNmi, negation, activity);
            activity.Result = new ResultRef
            {
                ResultType = "CD"
            };
            return activity;
        }
        /// <summary>
        /// Same pattern as the physical exam builder: a CD-typed result is passed in and set again
        /// after Negate.
        /// </summary>
        private AssessmentPerformedRef TranslateAssessmentPerformed(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef code, CodeRootRef negation)
        {
            var activity = CodeSetHelpers.CreateAssessmentPerformed(refusalServiceNmi, code, new ResultRef { ResultType = "CD" });
            Negate(refusalServiceNmi, negation, activity);
            activity.Result = new ResultRef
            {
                ResultType = "CD"
            };
            return activity;
        }

        /// <summary>
        /// Marks the entry negated with a reason built from the resolved reason code, then rewrites
        /// its source id and clears the activity code unless the code is a direct reference.
        /// </summary>
        private static void Negate(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef negation, ResultActivityRef entry)
        {
            entry.Negation = true;
            entry.NegationReason = CodeSetHelpers.CreateReasonRef(refusalServiceNmi, negation);
            // Entries whose value sets include the direct-reference marker keep their code; a null
            // code is left as is because there is nothing to substitute in the source id.
            if (!entry.ActivityCode.ValueSets.Contains("direct-reference-code") && entry.ActivityCode.Code != null)
            {
                entry.SourceId = entry.SourceId.Replace(entry.ActivityCode.Code, entry.ActivityCode.Code + '-' + entry.ActivityCode.ValueSets.FirstOrDefault()?.Split('.').LastOrDefault());
                entry.ActivityCode.Code = null;
            }
        }

        /// <summary>
        /// Identical to the overload above, applied to order entries.
        /// </summary>
        private static void Negate(PatientRefusalServiceNmi refusalServiceNmi, CodeRootRef negation, OrderActivityRef entry)
        {
            entry.Negation = true;
            entry.NegationReason = CodeSetHelpers.CreateReasonRef(refusalServiceNmi, negation);
            if (!entry.ActivityCode.ValueSets.Contains("direct-reference-code") && entry.ActivityCode.Code != null)
            {
                entry.SourceId = entry.SourceId.Replace(entry.ActivityCode.Code, entry.ActivityCode.Code + '-' + entry.ActivityCode.ValueSets.FirstOrDefault()?.Split('.').LastOrDefault());
                entry.ActivityCode.Code = null;
            }
        }

        /// <summary>
        /// Builds extra service codes from the code set text and from the pointer file and value
        /// pair; returns an empty list when neither yields anything.
        /// </summary>
        private List<string> GetRefusedServiceCodeByRefusalType(PatientRefusalServiceNmi refusal)
        {
            var codes = new List<string>();
            if (!string.IsNullOrEmpty(refusal.CodeSet))
            {
                // With '~' each segment must contain '^' to count, and its second field is taken:
                // "a^111~b^222~c" gives 111 and 222, while c is dropped.
                if (refusal.CodeSet.Contains('~'))
                {
                    var refusalSets = refusal.CodeSet.Split('~');
                    foreach (string set in refusalSets)
                    {
                        if (refusalSets.Length > 1 && set.Contains('^'))
                        {
                            var code = set.Split('^')[1];
                            if (!string.IsNullOrEmpty(code)) codes.Add(code);
                        }
                    }
                }
                else if (refusal.CodeSet.Contains('^'))
                {
                    // A single segment with '^' contributes its second field, so "a^111^z" gives
                    // 111; an empty second field such as "a^^z" adds nothing.
                    var code = refusal.CodeSet.Split('^')[1];
                    if (!string.IsNullOrEmpty(code)) codes.Add(code);
                }
                else
                {
                    // A code set with neither delimiter is taken whole as one code.
                    codes.Add(refusal.CodeSet);
                }
            }
            // Without a pointer file, only the codes parsed from the code set are returned.
            if (string.IsNullOrEmpty(refusal.PointerFile))
            {
                return codes;
            }
            // The pointer file is trimmed before matching, but the pointer value is compared
            // exactly, so a value with surrounding spaces matches no case.
            switch (refusal.PointerFile.Trim())
            {
                case "9999999.07":
                    switch (refusal.PointerValue)
                    {
                        case "62":
                            codes.Add("39156-5");
                            break;
                        case "41":
                            // Age picks between two codes: 18 or older gets the first, 12 to 17
                            // the second, and under 12 adds nothing; for example age 15 adds
                            // 73831-0.
                            if (refusal.AGE >= 18)
                            {
                                codes.Add("73832-8");
                            }
                            else if (refusal.AGE >= 12)
                            {
                                codes.Add("73831-0");
                            }
                            break;
                        case "42":
                            if (refusal.AGE >= 18)
                            {
                                codes.Add("73832-8");
                            }
                            else if (refusal.AGE >= 12)
                            {
                                codes.Add("73831-0");
                            }
                            break;
                        case "61":
                            if (refusal.AGE >= 18)
                            {
                                codes.Add("73832-8");
                            }
                            else if (refusal.AGE >= 12)
                            {
                                codes.Add("73831-0");
                            }
                            break;
                        case "84":
                            if (refusal.AGE >= 18)
                            {
                                codes.Add("73832-8");
                            }
                            else if (refusal.AGE >= 12)
                            {
                                codes.Add("73831-0");
                            }
                            break;
                        // One pointer value adds two codes, so this refusal can yield entries for
                        // both.
                        case "4":
                            codes.Add("8462-4"); /* Diastolic Blood Pressure */
                            codes.Add("8480-6"); /* Systolic Blood Pressure */
                            break;
                    }
                    break;
                case "9999999.15":
                    switch (refusal.PointerValue)
                    {
                        case "36":
                            if (refusal.AGE >= 18)
                            {
                                codes.Add("73832-8");
                            }
                            else if (refusal.AGE >= 12)
                            {
                                codes.Add("73831-0");
                            }
                            break;
                    }
                    break;
                case "9999999.09":
                    switch (refusal.PointerValue)
                    {
                        case "2562":
                            codes.Add("69981-0");
                            break;
                    }
                    break;
                // For these two pointer files the pointer value itself is used as the service
                // code, without translation.
                case "81":
                    codes.Add(refusal.PointerValue);
                    break;
                case "9002318.4":
                    codes.Add(refusal.PointerValue);
                    break;
            }
            return codes;
        }
    }
}
