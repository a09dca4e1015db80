/*
 * Flattens non-verified orders into medication-order events. An order yields nothing when it fails
 * IsValid, has an empty RxNorm, or its RxNorm does not resolve in the code set service.
 */
using Extractor.Core.Domain;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Transforms;
using static Extractor.Core.Transforms.CodeSetHelpers;

namespace Extractor.Core.Translators
{
    public class NonVerifiedOrderTranslator
    {
        private readonly ICodeSetService codeSetService;       

        public NonVerifiedOrderTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }        

        public IEnumerable<EventRef> Translate(IList<NonVerifiedOrders> nonVerifiedOrders)
        {
            return nonVerifiedOrders.SelectMany(Translate);
        }

        private IEnumerable<EventRef> Translate(NonVerifiedOrders nonVerifiedOrder)
        {
            if (!nonVerifiedOrder.IsValid())
                yield break;

            if (string.IsNullOrEmpty(nonVerifiedOrder.RxNorm))
                yield break;

            var code = codeSetService.GetCodeSetByCode(nonVerifiedOrder.RxNorm, "2.16.840.1.113883.6.88");
            if(code == null)
                yield break;

            // Each "Medication" entry in the category list emits one order, so a repeated entry
            // emits duplicates; every other category is ignored.
            foreach (var category in code.QdmCategories)
            {
                if (category == "Medication")
                    yield return CodeSetHelpers.CreateMedicationOrder(nonVerifiedOrder, code);
            }
        }       
    }
}
