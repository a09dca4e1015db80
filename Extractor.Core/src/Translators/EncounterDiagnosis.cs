/*
 * Adds diagnoses to encounters from valid purpose-of-visit records. Each record's codes are
 * resolved across three code systems. A resolved code becomes a diagnosis when it is in the
 * "Condition/Diagnosis/Problem" category, or in the "General" category and also in the
 * singleton-delivery value set. It is added to each encounter that does not already carry a
 * diagnosis with the same code value. Rank 1 marks a primary purpose of visit, and 0 marks any
 * other.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class EncounterDiagnosis : IEncounterAttributes<VPurposeOfVisit>
    {
        private readonly ICodeSetService codeSetService;

        public EncounterDiagnosis(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public void Attach(IEnumerable<VPurposeOfVisit> purposeOfVisits, IList<EncounterRef> encounters)
        {
            // Records that fail IsValid contribute nothing.
            foreach (var item in purposeOfVisits.Where(x => x.IsValid()))
            {
                Attach(item, encounters);
            }
        }

        private void Attach(VPurposeOfVisit purposeOfVisit, IList<EncounterRef> encounters)
        {
            //get diagnosis code
            var codeSets = codeSetService.GetCodeSetByCode(purposeOfVisit.PovCodes, new string[] { "2.16.840.1.113883.6.96", "2.16.840.1.113883.6.90", "2.16.840.1.113883.6.103" });
            foreach (var code in codeSets)
            {
                // A code listed under both handled categories reaches both cases, but the
                // duplicate check stops a second copy on the same encounter.
                foreach (var category in code.QdmCategories)
                {
                    switch (category)
                    {
                        case "Condition/Diagnosis/Problem":
                            foreach (var encounter in encounters)
                            {
                                // Matching uses only the code value, not the code system.
                                // Diagnoses without an activity code never match. On an empty
                                // Diagnosis list, All returns true, so the diagnosis is added.
                                if (encounter.Diagnosis.All(d => d.ActivityCode?.Code != code.Code))
                                {
                                    var diagnosis = CodeSetHelpers.CreateEncounterDiagnosisRef(purposeOfVisit, code);
                                    diagnosis.PresentOnAdmission = purposeOfVisit.PresentOnAdmission;
                                    // Whichever record first adds a code fixes its rank. A later
                                    // primary record with the same code is skipped by the check
                                    // above and does not raise the rank.
                                    diagnosis.Rank = purposeOfVisit.IsPrimary() ? 1 : 0;

                                    encounter.Diagnosis.Add(diagnosis);
                                }
                            }
                            break;
                        case "General":
                            // "General" codes outside the singleton-delivery value set are
                            // ignored, as are any categories not named in this switch.
                            if (code.ValueSets.Contains(ValueSets.Diagnosis_DeliveryOfSingleton))
                            {
                                foreach (var encounter in encounters)
                                {
                                    if (encounter.Diagnosis.All(d => d.ActivityCode?.Code != code.Code))
                                    {
                                        var diagnosis = CodeSetHelpers.CreateEncounterDiagnosisRef(purposeOfVisit, code);
                                        diagnosis.PresentOnAdmission = purposeOfVisit.PresentOnAdmission;
                                        diagnosis.Rank = purposeOfVisit.IsPrimary() ? 1 : 0;

                                        encounter.Diagnosis.Add(diagnosis);
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }
    }
}
