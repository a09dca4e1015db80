/*
 * Turns BCMA medication log entries into medication-administered events. The entry's RxNorm code
 * selects the code set, and the route comes first from the injection site text, then from the
 * entry's SNOMED route code. Lookups run lazily as the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;

namespace Extractor.Core.Translators
{
    public class BcmaMedicationLogTranslator
    {
        private readonly ICodeSetService codeSetService;

        public BcmaMedicationLogTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IList<BcmaMedicationLog> unitDoses)
        {
            return unitDoses.SelectMany(Translate);
        }

        private IEnumerable<EventRef> Translate(BcmaMedicationLog bcmaLog)
        {
            if (!bcmaLog.IsValid())
            {
                yield break;
            }

            // The dispensed RxNorm code takes precedence, and the ordered one is used only when
            // none was dispensed; with neither, the entry yields nothing.
            string medicationCode = !string.IsNullOrEmpty(bcmaLog.DispensedRxNorm) ? bcmaLog.DispensedRxNorm : bcmaLog.OrderedRxNorm;
            if (string.IsNullOrEmpty(medicationCode))
            {
                yield break;
            }

            var codeSet = codeSetService.GetCodeSetByCode(medicationCode, new[] { CodeSystems.RXNORM });
            if (codeSet == null)
            {
                yield break;
            }

            // Looked up once per entry, before the category loop, and used only as a fallback in
            // TranslateMedication.
            CodeRootRef medRoute = null;
            if (!string.IsNullOrEmpty(bcmaLog.RouteSNOMED))
            {
                medRoute = codeSetService.GetCodeSetByCode(bcmaLog.RouteSNOMED, new[] { CodeSystems.SNOMED });
            }

            // One event per Medication entry in the code set's categories; other categories are
            // ignored.
            foreach (var qdmCategory in codeSet.QdmCategories)
            {
                if (qdmCategory == QdmCategoryType.Medication)
                {
                    var entry = TranslateMedication(bcmaLog, codeSet, medRoute);
                    yield return entry;
                }
            }
        }

        private EventRef TranslateMedication(BcmaMedicationLog bcma, CodeRootRef codeSet, CodeRootRef medRoute)
        {
            var ma = CodeSetHelpers.CreateMedicationAdministered(bcma, codeSet);
            // A route derived from the injection site wins over the SNOMED route code.
            ma.RouteCode = CalculateMedicationRoute(bcma);
            if (ma.RouteCode == null && medRoute != null)
            {
                ma.RouteCode = CodeSetHelpers.CreateCodeSetRef(medRoute);
            }

            return ma;
        }

        private CodeSetRef CalculateMedicationRoute(BcmaMedicationLog bcma)
        {
            if (string.IsNullOrEmpty(bcma.InjectionSite))
            {
                return null;
            }

            // Prefix checks run after trimming and are case-sensitive, with IV tested first: ' IV
            // left arm' gives intravenous, 'Arm, left' gives subcutaneous, and 'arm' gives no
            // route.
            var site = bcma.InjectionSite.Trim();
            if (IsIVRoute(site))
            {
                return CodeSetHelpers.CreateCodeSetRef(
                    codeSetService.GetCodeSetByCode(CodeSets.IntravenousRoute, new[] { CodeSystems.SNOMED })
                );
            }

            if (IsSubcutaneousRoute(site))
            {
                return CodeSetHelpers.CreateCodeSetRef(
                    codeSetService.GetCodeSetByCode(CodeSets.SubcutaneousRoute, new[] { CodeSystems.SNOMED })
                );
            }

            return null;
        }

        private static bool IsIVRoute(string site)
        {
            return site.StartsWith("IV");
        }

        private static bool IsSubcutaneousRoute(string site)
        {
            return site.StartsWith("Abdomen")
                || site.StartsWith("Arm")
                || site.StartsWith("Forearm")
                || site.StartsWith("Buttocks");
        }
    }
}
