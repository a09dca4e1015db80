/*
 * Converts patient allergy records into allergy/intolerance, adverse event or diagnosis events.
 * Codes come from two lookups: the RxNorm list resolved directly, and the RxNorm list plus the
 * reactant, run through the code mapper and resolved as SNOMED. The merged codes each emit one
 * event per recognized QDM category. Invalid allergies yield nothing.
 */
using Extractor.Core.Domain;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Transforms;
using static Extractor.Core.Transforms.CodeSetHelpers;
using Extractor.Core.Services;

namespace Extractor.Core.Translators
{
    public class PatientAllergiesTranslator
    {
        private readonly ICodeSetService codeSetService;
        private readonly ICodeMapper codeMapper;

        public PatientAllergiesTranslator(ICodeSetService codeSetService, ICodeMapper codeMapper)
        {
            this.codeSetService = codeSetService;
            this.codeMapper = codeMapper;
        }

        public IEnumerable<EventRef> Translate(IList<PatientAllergies> allergies)
        {
            return allergies.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(PatientAllergies allergy)
        {
            if (!allergy.IsValid())
                yield break;

            var allergyCodesRxNorm = codeSetService.GetCodeSetByCode(allergy.RxNorms, "2.16.840.1.113883.6.88");

            // The list is a copy, so adding the reactant leaves allergy.RxNorms unchanged.
            var codes = new List<string>(allergy.RxNorms);

            if (!string.IsNullOrEmpty(allergy.Reactant))
                codes.Add(allergy.Reactant);

            // The mapped values, not the raw RxNorm and reactant strings, are what get looked up
            // in the SNOMED system.
            var convertedSnomedsToRxNorm = codeSetService.GetCodeSetByCode(codeMapper.Map(codes), "2.16.840.1.113883.6.96");

            // A code found by both lookups is kept once if the code set type's equality treats the
            // two as equal.
            var allergyCodes = allergyCodesRxNorm.Union(convertedSnomedsToRxNorm).ToList();
            
            foreach (var code in allergyCodes)
            {
                foreach (var category in code.QdmCategories)
                {
                    switch (category)
                    {
                        case "Allergy/Intolerance":
                            yield return CreateAllergyIntolerance(allergy, code);
                            break;
                        case "Adverse Event":
                            yield return CreateAdverseEvent(allergy, code);
                            break;
                        case "Condition/Diagnosis/Problem":
                            yield return CodeSetHelpers.CreateDiagnosisRef(allergy, code);
                            break;
                        // Categories other than the three above produce nothing.
                        default:
                            break;
                    }
                }
            }
        }
    }
}
