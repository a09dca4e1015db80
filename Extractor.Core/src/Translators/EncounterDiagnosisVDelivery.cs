/*
 * Adds diagnoses to encounters from the newborns of valid delivery records. For each valid
 * newborn, its EgaAtDeliverySnomed code is resolved against three code systems into a single code
 * set. When that code set is in the "Condition/Diagnosis/Problem" category, it is added with rank
 * 0 to each encounter that lacks a diagnosis with the same code value.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class EncounterDiagnosisVDelivery : IEncounterAttributes<VDelivery>
    {
        private readonly ICodeSetService codeSetService;

        public EncounterDiagnosisVDelivery(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public void Attach(IEnumerable<VDelivery> purposeOfVisits, IList<EncounterRef> encounters)
        {
            foreach (var item in purposeOfVisits.Where(x => x.IsValid()))
            {
                // Both the delivery and the newborn must pass IsValid. A delivery with no valid
                // newborns adds nothing.
                foreach (var newborn in item.Newborns.Where(x => x.IsValid()))
                {
                    Attach(newborn, encounters);
                }
            }
        }

        private void Attach(VDeliveryNewborn purposeOfVisit, IList<EncounterRef> encounters)
        {
            var code = codeSetService.GetCodeSetByCode(purposeOfVisit.EgaAtDeliverySnomed, new string[] { "2.16.840.1.113883.6.96", "2.16.840.1.113883.6.90", "2.16.840.1.113883.6.103" });
            // A code that cannot be resolved gives null and is skipped.
            if (code != null)
            {
                foreach (var category in code.QdmCategories)
                {
                    switch (category)
                    {
                        case "Condition/Diagnosis/Problem":
                            foreach (var encounter in encounters)
                            {
                                // When several newborns share the same code, each encounter
                                // receives it only once. The first newborn to add it supplies the
                                // diagnosis.
                                if (encounter.Diagnosis.All(d => d.ActivityCode?.Code != code.Code))
                                {
                                    var diagnosis = CodeSetHelpers.CreateEncounterDiagnosisRef(purposeOfVisit, code);
                                    diagnosis.Rank = 0;

                                    encounter.Diagnosis.Add(diagnosis);
                                }
                            }
                            break;
                    }
                }
            }
        }
    }
}
