/*
 * Turns valid exam records into performed-event references, with results produced lazily through
 * yield. Each exam's Snomeds and Loincs are resolved against one code system each. Codes in the
 * "Attribute" or "General" category are set aside, and the first of them supplies a value. Each
 * remaining code yields one event per handled category: procedure, intervention, assessment,
 * diagnostic study or physical exam. An invalid exam yields an empty sequence.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class ExamTranslator : IVisitTranslator<VExam>
    {
        private readonly ICodeSetService codeSetService;

        public ExamTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IEnumerable<VExam> exams)
        {
            // Lookups for each exam run only when enumeration reaches it, so repeated enumeration
            // repeats the lookups.
            return exams.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VExam exam)
        {
            if (exam.IsValid())
            {
                var snomedCodes = codeSetService.GetCodeSetByCode(exam.Snomeds, "2.16.840.1.113883.6.96");
                var loincs = codeSetService.GetCodeSetByCode(exam.Loincs, "2.16.840.1.113883.6.1");
                // Union drops duplicates by the code-set type's equality, and ToList fixes the
                // combined list before it is filtered twice.
                var codeSets = snomedCodes.Union(loincs).ToList();

                // Only the first "Attribute" or "General" code becomes the value. Any others are
                // dropped.
                var valueCode = codeSets.Where(x => x.QdmCategories.Any(a => a == "Attribute" || a== "General")).FirstOrDefault();

                // A code listing "Attribute" or "General" is excluded even if it also lists an
                // event category, so it never produces an event of its own.
                var codesSetForEvent = codeSets.Except(codeSets.Where(x => x.QdmCategories.Any(a => a == "Attribute" || a == "General")).ToList());

                foreach (var code in codesSetForEvent)
                {
                    // A code with several handled categories yields one event per category.
                    // Unlisted categories yield nothing.
                    foreach (var category in code.QdmCategories)
                    {
                        switch (category)
                        {
                            case "Procedure":
                                yield return CodeSetHelpers.CreateProcedurePerformed(exam, code, CodeSetHelpers.CreateProviderRef(exam.Provider));
                                break;
                            case "Intervention":
                                yield return CodeSetHelpers.CreateInterventionPerformed(exam, code, CodeSetHelpers.CreateProviderRef(exam.Provider));
                                break;
                            case "Assessment":
                                ResultRef resultCode = null;
                                if (valueCode != null)
                                {
                                    // The assessment gets a result typed "CD" only when a value
                                    // code exists. Otherwise it is passed a null result.
                                    resultCode = CodeSetHelpers.CreateResultRef(valueCode, resultType: "CD");
                                }
                                yield return CodeSetHelpers.CreateAssessmentPerformed(exam, code, resultCode, CodeSetHelpers.CreateProviderRef(exam.Provider));
                                break;
                            case "Diagnostic Study":
                                // This branch calls CreateResultRef with valueCode whether or not
                                // it is null, and gives no result type.
                                var result = CodeSetHelpers.CreateResultRef(valueCode);
                                yield return CodeSetHelpers.CreateDiagnosticStudyPerformed(exam, code, result);
                                break;
                            case "Physical Exam":
                                // The physical exam event takes the raw value code rather than a
                                // result reference. Its time falls back to exam.Low when
                                // EventDateTime is null.
                                yield return CodeSetHelpers.CreatePhysicalExamPerformed(exam, code, valueCode, exam.EventDateTime ?? exam.Low, CodeSetHelpers.CreateProviderRef(exam.Provider));
                                break;
                        }
                    }
                }
            }
        }
    }
}
