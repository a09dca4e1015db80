/*
 * Adds diagnoses to encounters from valid measurement records, using each record's Snomeds list
 * resolved across three code systems. Only codes in the "Condition/Diagnosis/Problem" category are
 * attached. Each is added to every encounter that lacks a diagnosis with the same code value,
 * always with rank 0.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class EncounterDiagnosisMeasurement : IEncounterAttributes<VMeasurement>
    {
        private readonly ICodeSetService codeSetService;

        public EncounterDiagnosisMeasurement(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public void Attach(IEnumerable<VMeasurement> purposeOfVisits, IList<EncounterRef> encounters)
        {
            // Measurements that fail IsValid are skipped.
            foreach (var item in purposeOfVisits.Where(x => x.IsValid()))
            {
                Attach(item, encounters);
            }
        }

        private void Attach(VMeasurement purposeOfVisit, IList<EncounterRef> encounters)
        {
            var codeSets = codeSetService.GetCodeSetByCode(purposeOfVisit.Snomeds, new string[] { "2.16.840.1.113883.6.96", "2.16.840.1.113883.6.90", "2.16.840.1.113883.6.103" });
            foreach (var code in codeSets)
            {
                foreach(var category in code.QdmCategories)
                {
                    // Categories other than "Condition/Diagnosis/Problem" fall through the switch
                    // and add nothing.
                    switch(category)
                    {
                        case "Condition/Diagnosis/Problem":
                            foreach (var encounter in encounters)
                            {
                                // The check matches on code value alone, so a diagnosis already
                                // added by another translator with the same code blocks this one.
                                if (encounter.Diagnosis.All(d => d.ActivityCode?.Code != code.Code))
                                {
                                    var diagnosis = CodeSetHelpers.CreateEncounterDiagnosisRef(purposeOfVisit, code);
                                    // Fixed at 0, so a measurement-derived diagnosis never
                                    // receives rank 1 here.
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
