/*
 * Turns lab orders into laboratory-test-order events dated by each order's Low value. Each
 * "Laboratory Test" entry in the QDM categories of the order's resolved LOINC code yields one
 * event.
 */
using Extractor.Core.Domain;
using Cqm.Models.Qrda;
using Cqm.Services;
using static Extractor.Core.Transforms.CodeSetHelpers;

namespace Extractor.Core.Translators
{
    public class PatientLabOrderTranslator
    {
        private readonly ICodeSetService codeSetService;

        public PatientLabOrderTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IList<LabOrder> labOrders)
        {
            return labOrders.SelectMany(Translate);            
        }

        public IEnumerable<EventRef> Translate(LabOrder labOrder)
        {
            // An unresolved LoincCode ends the sequence with no events, and categories other than
            // "Laboratory Test" are ignored.
            var code = codeSetService.GetCodeSetByCode(labOrder.LoincCode, "2.16.840.1.113883.6.1");
            if (code == null)
                yield break;
            foreach (var category in code.QdmCategories)
            {
                if (category == "Laboratory Test")
                    yield return CreateLaboratoryTestOrder(labOrder, code, labOrder.Low);
            }
        }
    }
}
