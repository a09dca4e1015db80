/*
 * Turns vaccine contraindication records into allergy/intolerance and diagnosis events. A Reason
 * of "4", or a reason text equal to anaphylaxis in any letter case, first runs the CVX code
 * through the code mapper. Any new results are appended to the record's own Snomeds list, changing
 * the input object. The CVX code and that list are then resolved through the code set service and
 * merged. Each resolved code emits one event per recognized QDM category.
 */
using Extractor.Core.Domain;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Transforms;
using static Extractor.Core.Transforms.CodeSetHelpers;
using Extractor.Core.Services;

namespace Extractor.Core.Translators
{
    public class PatientBiContraindicationTranslator
    {
        private readonly ICodeSetService codeSetService;
        private readonly ICodeMapper codeMapper;

        public PatientBiContraindicationTranslator(ICodeSetService codeSetService, ICodeMapper codeMapper)
        {
            this.codeSetService = codeSetService;
            this.codeMapper = codeMapper;
        }

        public IEnumerable<EventRef> Translate(IList<PatientBiContraindication> contraindications)
        {
            return contraindications.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(PatientBiContraindication contraindication)
        {
            // A null ReasonText does not qualify unless Reason is "4".
            if (contraindication.Reason == "4" 
                || contraindication.ReasonText?.ToLower() == "anaphylaxis")
            {
                // Only the CVX code is mapped; the results feed the SNOMED lookup below through
                // the record's Snomeds list.
                var snomeds = codeMapper.Map(new[] 
                { 
                    contraindication.CVXCode 
                });

                if (snomeds != null &&
                    snomeds.Count() > 0)
                {
                    // Mapped values already in Snomeds are skipped, so translating the same record
                    // twice does not add them again.
                    contraindication.Snomeds.AddRange(snomeds.Where((smd) => {
                        return !contraindication.Snomeds.Contains(smd);
                    }));
                }
            }

            // The CVX lookup runs whether or not the mapping branch above ran.
            var immunizations = codeSetService.GetCodeSetByCode(
                new[] { contraindication.CVXCode },
                "2.16.840.1.113883.12.292");

            var snomedCts = codeSetService.GetCodeSetByCode(contraindication.Snomeds, "2.16.840.1.113883.6.96");

            var codes = immunizations.Union(snomedCts).ToList();

            if (codes != null)
            {
                // An empty merge ends enumeration with no events.
                if (!codes.Any())
                    yield break;

                foreach (var code in codes)
                {
                    foreach (var category in code.QdmCategories)
                    {
                        switch (category)
                        {
                            case "Allergy/Intolerance":
                                yield return CreateAllergyIntolerance(contraindication, code);
                                break;
                            case "Condition/Diagnosis/Problem":
                                yield return CodeSetHelpers.CreateDiagnosisRef(contraindication, code);
                                break;
                            // Categories other than the two above produce nothing.
                            default:
                                break;
                        }
                    }
                }               
            }            
        }      
    }
}
