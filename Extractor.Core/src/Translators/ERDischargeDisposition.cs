/*
 * Sets a discharge code on performed encounters from an emergency-room visit's disposition-of-care
 * letter. Attach looks only at the first visit, maps "E" and "T" to code sets fetched from the
 * code-set service, and copies the resulting reference onto each encounter passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class ERDischargeDisposition : IEncounterAttributes<ERVisit>
    {
        private readonly ICodeSetService codeSetService;

        public ERDischargeDisposition(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public void Attach(IEnumerable<ERVisit> erVisits, IList<EncounterRef> encounters)
        {
            // Only the first visit counts. Later visits in the sequence are ignored, and an empty
            // sequence leaves the encounters untouched.
            var item = erVisits.FirstOrDefault();
            if (item != null)
            {
                Attach(item, encounters);
            }
        }

        private void Attach(ERVisit erVisit, IEnumerable<EncounterRef> performedEncounters)
        {
            if (erVisit.DispositionOfCare != null)
            {
                // Both lookups run whenever a disposition is present, even when the letter matches
                // neither case below.
                var dispositionOfCareTransferSnomed = codeSetService.GetCodeSetByCode("434781000124105", "2.16.840.1.113883.6.96");
                var dispositionOfCareExpiredSnomed = codeSetService.GetCodeSetByCode("371828006", "2.16.840.1.113883.6.96");

                // Any other letter, or a lookup that returned null, gives a null code, so the
                // encounters keep whatever discharge code they already had.
                var dischargeCode = erVisit.DispositionOfCare switch
                {
                    "E" => dispositionOfCareExpiredSnomed is null ? null : CodeSetHelpers.CreateCodeSetRef(dispositionOfCareExpiredSnomed),
                    "T" => dispositionOfCareTransferSnomed is null ? null : CodeSetHelpers.CreateCodeSetRef(dispositionOfCareTransferSnomed),
                    _ => null
                };

                if (dischargeCode != null)
                {
                    foreach (var encounter in performedEncounters)
                    {
                        // The one reference built above is assigned to every encounter, so all of
                        // them share the same instance.
                        encounter.DischargeCode = dischargeCode;
                    }
                }
            }
        }
    }
}
