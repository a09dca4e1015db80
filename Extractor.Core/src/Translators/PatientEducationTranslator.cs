/*
 * Translates patient education records into intervention and communication events. Records that
 * are invalid or refused yield nothing. Otherwise the SNOMED topic, the SNOMED list and the LOINC
 * list are each resolved through the code set service and merged. Each resolved code yields events
 * per QDM category: Intervention gives both a performed and an ordered intervention with the same
 * provider, and Communication gives a performed communication.
 */
using Extractor.Core.Domain;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Transforms;
using static Extractor.Core.Transforms.CodeSetHelpers;

namespace Extractor.Core.Translators
{
    public class PatientEducationTranslator : IVisitTranslator<VPatientEducation>
    {
        private readonly ICodeSetService codeSetService;

        public PatientEducationTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IEnumerable<VPatientEducation> educations)
        {
            return educations.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VPatientEducation patientEducation)
        {
            if (!patientEducation.IsValid())
                yield break;

            // The refusal check comes before any lookup, so a refused education produces no event
            // of any kind.
            if (patientEducation.IsRefused())
                yield break;

            // The single topic is wrapped in a collection expression so it goes through the same
            // list form as the other two lookups.
            var snomedCode = codeSetService.GetCodeSetByCode([patientEducation.SnomedTopic], "2.16.840.1.113883.6.96");
            var snomedCodes = codeSetService.GetCodeSetByCode(patientEducation.Snomeds, "2.16.840.1.113883.6.96");
            var loincs = codeSetService.GetCodeSetByCode(patientEducation.Loincs, "2.16.840.1.113883.6.1");           
            var codes = snomedCode.Union(snomedCodes).Union(loincs).ToList();
            
            foreach (var code in codes)
            {
                foreach (var category in code.QdmCategories)
                {
                    switch (category)
                    {
                        // One category entry yields two events here, so the output can hold more
                        // events than categories.
                        case "Intervention":
                            yield return CodeSetHelpers.CreateInterventionPerformed(patientEducation, code, CodeSetHelpers.CreateProviderRef(patientEducation.Provider));
                            yield return CodeSetHelpers.CreateInterventionOrder(patientEducation, code, CodeSetHelpers.CreateProviderRef(patientEducation.Provider));
                            break;
                        case "Communication":
                            yield return CodeSetHelpers.CreateCommunicationPerformed(patientEducation, code);
                            break;
                    }
                }
            }
        }
    }
}
