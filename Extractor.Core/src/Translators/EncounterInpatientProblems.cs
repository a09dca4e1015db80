/*
 * Adds or re-ranks encounter diagnoses from valid inpatient problem records. Problem codes are
 * resolved across three code systems. A code is used when it is in the
 * "Condition/Diagnosis/Problem" category, or in the "General" category and also in the
 * singleton-delivery value set. For each encounter, a missing diagnosis is created with the
 * problem's present-on-admission flag, and an existing one is reused. Rank comes from the
 * encounter's PrincipalDiagnosis: 1 when it has none, otherwise 0. An existing rank of 1 is never
 * lowered.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class EncounterInpatientProblems : IEncounterAttributes<InpatientProblems>
    {
        private readonly ICodeSetService codeSetService;

        public EncounterInpatientProblems(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public void Attach(IEnumerable<InpatientProblems> purposeOfVisits, IList<EncounterRef> encounters)
        {
            // Problems that fail IsValid are skipped.
            foreach (var item in purposeOfVisits.Where(x => x.IsValid()))
            {
                Attach(item, encounters);
            }
        }

        private void Attach(InpatientProblems inpatientProblem, IList<EncounterRef> encounters)
        {
            //get diagnosis code
            var codeSets = codeSetService.GetCodeSetByCode(inpatientProblem.ProblemCodes, new string[] { "2.16.840.1.113883.6.96", "2.16.840.1.113883.6.90", "2.16.840.1.113883.6.103" });
            foreach (var code in codeSets)
            {
                foreach (var category in code.QdmCategories)
                {
                    switch (category)
                    {
                        case "Condition/Diagnosis/Problem":
                            foreach (var encounter in encounters)
                            {
                                // The lookup matches only the code value, so a diagnosis added
                                // earlier by another translator is found and re-ranked rather than
                                // duplicated. If several match, the first is used.
                                var diagnosis = encounter.Diagnosis.FirstOrDefault(d => d.ActivityCode?.Code == code.Code);
                                if (diagnosis == null)
                                {
                                    diagnosis = CodeSetHelpers.CreateEncounterDiagnosisRef(inpatientProblem, code);
                                    diagnosis.PresentOnAdmission = inpatientProblem.PresentOnAdmission;
                                    // The rank depends on the encounter, not the problem record.
                                    // With no principal diagnosis, every newly added problem code
                                    // gets rank 1, so one encounter can hold several rank-1
                                    // diagnoses.
                                    diagnosis.Rank = encounter.PrincipalDiagnosis == null ? 1 : 0;

                                    encounter.Diagnosis.Add(diagnosis);
                                }
                                else if (diagnosis.Rank != 1)
                                {
                                    // A reused diagnosis below rank 1 is raised to 1 when the
                                    // encounter has no principal diagnosis, or set to 0 otherwise.
                                    // Its PresentOnAdmission value is left unchanged.
                                    diagnosis.Rank = encounter.PrincipalDiagnosis == null ? 1 : 0;
                                }
                            }
                            break;
                        case "General":
                            // "General" codes outside the singleton-delivery value set are
                            // ignored, and the branch below applies the same create-or-re-rank
                            // rule as above.
                            if (code.ValueSets.Contains(ValueSets.Diagnosis_DeliveryOfSingleton))
                            {
                                foreach (var encounter in encounters)
                                {
                                    var diagnosis = encounter.Diagnosis.FirstOrDefault(d => d.ActivityCode?.Code == code.Code);
                                    if(diagnosis == null)
                                    {
                                        diagnosis = CodeSetHelpers.CreateEncounterDiagnosisRef(inpatientProblem, code);
                                        diagnosis.PresentOnAdmission = inpatientProblem.PresentOnAdmission;
                                        diagnosis.Rank = encounter.PrincipalDiagnosis == null ? 1 : 0;

                                        encounter.Diagnosis.Add(diagnosis);
                                    }
                                    else if(diagnosis.Rank != 1)
                                    {
                                        diagnosis.Rank = encounter.PrincipalDiagnosis == null ? 1 : 0;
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
