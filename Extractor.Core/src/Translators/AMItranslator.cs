/*
 * Turns AMI visit records into QRDA events: an optional EKG study, plus events for each finding
 * whose LOINC code resolves to a code set. Both methods are lazy iterators, so code set lookups
 * run only while the result is enumerated and run again on each enumeration.
 */
using System.Linq;
using System.Collections.Generic;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;

namespace Extractor.Core.Translators
{
    public class AmiTranslator : IVisitTranslator<VAmi>
    {
        readonly ICodeSetService codeSetService;

        public AmiTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }


        public IEnumerable<EventRef> Translate(IEnumerable<VAmi> amis)
        {
            // Flattens the per-visit results; an invalid visit contributes nothing.
            return amis.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VAmi vami)
        {
            if (!vami.IsValid())
            {
                yield break;
            }

            var findings = vami.Findings;

            // EKGDoneDate.Value is read unchecked, so a visit passing IsEkg needs a done date; it
            // serves as both start and end of the study.
            if (vami.IsEkg())
            {
                // The EKG code is looked up as SNOMED, not LOINC; if the service does not know it,
                // no EKG event is produced.
                var ekgCodeRef = codeSetService.GetCodeSetByCode(CodeSets.StandardElectrocardiogram, new[] { CodeSystems.SNOMED });
                if (ekgCodeRef != null)
                {
                    yield return CodeSetHelpers.CreateDiagnosticStudyPerformed(
                        vami,
                        ekgCodeRef,
                        vami.EKGDoneDate.Value,
                        vami.EKGDoneDate.Value,
                        CodeSetHelpers.CreateEmptyResultRef()
                    );
                }
            }

            foreach (var finding in findings)
            {
                // Findings without a LOINC code, or whose code the service does not know, are
                // skipped.
                if (string.IsNullOrEmpty(finding.Loinc))
                {
                    continue;
                }
                var codeSet = codeSetService.GetCodeSetByCode(finding.Loinc, new[] { CodeSystems.LOINC });
                if (codeSet == null)
                {
                    continue;
                }
                // One event per matching category: a code listed under both Procedure and
                // Diagnostic Study yields two events, and other categories yield none.
                foreach (var qdmCategory in codeSet.QdmCategories)
                {
                    switch (qdmCategory)
                    {
                        case QdmCategoryType.Procedure:
                            yield return CodeSetHelpers.CreateProcedurePerformed(
                                finding,
                                codeSet,
                                CodeSetHelpers.CreateProviderRef(vami.Provider)
                            );
                            break;
                        case "Diagnostic Study":
                            yield return CodeSetHelpers.CreateDiagnosticStudyPerformed(
                                finding,
                                codeSet
                            );
                            break;
                    }
                }
            }
        }

    }
}
