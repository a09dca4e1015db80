/*
 * Turns a dental visit record into encounter events. The record's DentalCode is looked up in a
 * single code system. Each returned code set with an Encounter category yields one encounter, but
 * only when the visit counts as an encounter visit. The encounter is built as in the CPT
 * translator, except that no modifier code set is passed.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Services;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class VisitDentalTranslator : IVisitTranslator<VDental>
    {
        private readonly ICodeSetService codeSetService;
        private readonly ICodeMapper codeMapper;

        public VisitDentalTranslator(ICodeSetService codeSetService, ICodeMapper codeMapper)
        {
            this.codeSetService = codeSetService;
            this.codeMapper = codeMapper;
        }

        /// <summary>
        /// Returns each record's events in order. Lookups run only as the result is enumerated.
        /// </summary>
        public IEnumerable<EventRef> Translate(IEnumerable<VDental> cpts)
        {
            return cpts.SelectMany(this.Translate);
        }

        /// <summary>
        /// Runs as an iterator. An invalid record yields nothing. Encounter is the only handled
        /// category, so code sets without it yield no events.
        /// </summary>
        public IEnumerable<EventRef> Translate(VDental vCpt)
        {
            if (!vCpt.IsValid()) yield break;

            var codeSets = codeSetService.GetCodeSetByCode(new[] { vCpt.DentalCode }, "2.16.840.1.113883.6.13");

            foreach (var cs in codeSets)
            {
                foreach (var category in cs.QdmCategories)
                {
                    switch (category)
                    {
                        case "Encounter":
                            // continue moves to the next category, so a visit that is not an
                            // encounter visit produces no events at all.
                            if (!vCpt.IsEncounterVisit()) continue;

                            EncounterRef encounter;
                            // When the visit or its High end is missing, the encounter gets no end
                            // value; otherwise High.Value is passed as the end. Virtual is copied
                            // only when a visit exists.
                            if (vCpt.Visit == null || vCpt.Visit?.High == null)
                            {
                                encounter = CodeSetHelpers.CreateEncounterPerformed(vCpt, cs, CodeSetHelpers.CreateEncounterClass(vCpt.Visit), null);
                            }
                            else
                            {
                                encounter = CodeSetHelpers.CreateEncounterPerformed(vCpt, cs, CodeSetHelpers.CreateEncounterClass(vCpt.Visit), null, vCpt.Visit.High.Value);
                            }

                            if (vCpt.Visit != null)
                                encounter.Virtual = vCpt.Visit.IsVirtual;

                            yield return encounter;
                            break;
                    }
                }
            }
        }
    }
}
