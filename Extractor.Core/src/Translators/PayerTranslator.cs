using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class PayerTranslator
    {
        private readonly ICodeSetService codeSetService;
        
        public PayerTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }
        
        /// <summary>
        /// This is a lazy iterator, so payers are produced only when the caller enumerates it, and
        /// every enumeration makes new random SourceIds.
        /// </summary>
        public IEnumerable<EventRef> Translate(Patient patient, DateTime startDate)
        {
            // ensure there is at least one SOP
            var hasPayers = false;

            foreach (var x in patient.InsurerTypes.Where(x => !string.IsNullOrEmpty(x.InsurerType)))
            {
                // Insurer types with no SOP mapping are skipped and do not count toward hasPayers.
                if (!CodeSets.SOPCodes.TryGetValue(x.InsurerType, out var insurer)) continue;
                
                hasPayers = true;
                // Since data is being extracted for quality measure of a patient for a given time period,
                // if insurance record's start date is not defined, then period start date is assigned as start date.
                // Similarly, when Insurance record's end date is not defined, it is required to have the end date for start generating start and end date.  
                yield return CreatePayerRef(insurer, x.Start() ?? startDate, x.End());
            }
            
            // Eligibility status C or D adds code 33 even when mapped insurers exist, so two
            // payers can be returned.
            if (patient.EligibilityStatus == "C" || patient.EligibilityStatus == "D")
            {
                hasPayers = true;
                    
                yield return CreatePayerRef("33", startDate);
            }

            // if no SOP, then insert missing as 9999 
            if (!hasPayers)
            {
                // Code 9999 is emitted only when neither an insurer nor the eligibility rule
                // produced a payer, so at least one payer always comes out.
                yield return CreatePayerRef("9999", startDate);
            }
        }

        /// <summary>
        /// A null end leaves the range open at the high end.
        /// </summary>
        private PayerRef CreatePayerRef(string id, DateTime start, DateTime? end = null)
        {
            return new PayerRef
            {
                SourceId = Guid.NewGuid().ToString(),
                EffectiveTime = new DateRangeRef
                {
                    Low = start,
                    High = end
                },
                ActivityCode = CodeSetHelpers.CreateCodeSetRef(codeSetService.GetCodeSetByCode(id, "2.16.840.1.113883.3.221.5"))
            };
        }
    }
}
