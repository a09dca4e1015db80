using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    /// <summary>
    /// Translates procedures; the SNOMED check below can add a medication event even when the
    /// procedure code itself is not found.
    /// </summary>
    public class ProcedureTranslator : IVisitTranslator<VProcedure>
    {
        private readonly ICodeSetService codeSetService;
        
        private const string cms9TotalParenteralNutritionAgentSnomed = "789708003";

        public ProcedureTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IEnumerable<VProcedure> procedures)
        {
            return procedures.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VProcedure procedure)
        {
            if (!procedure.IsValid())
            {
                yield break;
            }

            // The SNOMED check happens before the procedure-code lookup, so this medication event
            // is emitted even when the lookup returns null and stops the iterator.
            if (procedure.Snomeds.Exists(x => x.Equals(cms9TotalParenteralNutritionAgentSnomed)))
            {
                var medCode =
                    codeSetService.GetCodeSetByCode(cms9TotalParenteralNutritionAgentSnomed, "2.16.840.1.113883.6.96");
                if (medCode != default)
                {
                    yield return CodeSetHelpers.CreateMedicationAdministered(procedure, medCode);
                }
            }

            var code = codeSetService.GetCodeSetByCode(procedure.ProcedureCode, "2.16.840.1.113883.6.4");
            // A procedure code with no code set ends translation here, after any medication event
            // has already been yielded.
            if (code == null) yield break;

            // Only the "Procedure" category produces output here; every other category is ignored.
            foreach (var category in code.QdmCategories)
            {
                if (category == "Procedure")
                {
                    var p = TranslateProcedure(procedure, code);

                    // For CMS832v8, the ultracompleted/performed datetime should equal the visit date.
                    // For this to work, we need to use the procedure effective datetime starting in this version (v.11)
                    if (code.Measures.Any(x => x.Measure.StartsWith("CMS832")))
                    {
                        // The low time uses ProcedureDate, falling back to VisitDate when
                        // ProcedureDate is default; the high time is left unchanged.
                        p.EffectiveTime.Low = procedure.ProcedureDate != default
                            ? procedure.ProcedureDate
                            : procedure.VisitDate;
                    }
                    yield return p;
                }
            }
        }
        /// <summary>
        /// TranslateProcedure(proc, code)
        /// </summary>
        /// <param name="proc">This is a Procedure model containing all the pertinent
        /// information about a Procedure as it relates to the care or treatment of
        /// a patient.</param>
        /// <param name="code">An valuset used to help structure data from
        /// supplemental files and bind CQL measures to codesets.</param>
        /// <returns>A ProcedureRef containing all the information
        /// about a procedure collected when the procedure was performed or checked.</returns>
        private EventRef TranslateProcedure(VProcedure proc, CodeRootRef code)
        {
            var p = CodeSetHelpers.CreateProcedurePerformed(proc, code, CodeSetHelpers.CreateProviderRef(proc.Provider));
            // Only primary procedures get rank 1; the others keep whatever rank the helper gave
            // them.
            if (proc.IsPrimary())
            {
                p.Rank = 1;
            }

            //for CQM 834
            const string pciPerfomedValueSet = "2.16.840.1.113762.1.4.1045.67";
            // The PCI initiation time replaces the start only for this value set, and only when
            // the procedure is linked to a visit.
            if (code.ValueSets.Contains(pciPerfomedValueSet) && proc.Visit != null)
            {
                var pci = proc.Visit.VAmis.FirstOrDefault(ami => ami.IsPci());
                if (pci != null)
                {
                    if (pci.DateTimePciInitiated.HasValue)
                    {
                        p.EffectiveTime.Low = pci.DateTimePciInitiated.Value;
                        // High is raised to the new Low when needed, so the range never ends
                        // before it starts.
                        if (p.EffectiveTime.High != null && p.EffectiveTime.High.Value < p.EffectiveTime.Low)
                        {
                            p.EffectiveTime.High = p.EffectiveTime.Low;
                        }
                    }
                }
            }

            return p;
        }
    }
}
