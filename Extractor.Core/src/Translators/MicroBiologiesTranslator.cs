/*
 * Turns one microbiology record into lab events, lazily, so the Loinc lookup runs only when the
 * result is enumerated. An invalid record, or a Loinc value the code set service does not resolve,
 * yields nothing. A visit where IsEventType is true yields a single result. Other visits yield a
 * performed test, then an order if HasOrder, then a string-typed result dated CompleteDate if
 * HasResult.
 */
using Extractor.Core.Domain;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Transforms;
using static Extractor.Core.Transforms.CodeSetHelpers;

namespace Extractor.Core.Translators
{
    public class MicroBiologiesTranslator
    {
        private readonly ICodeSetService codeSetService;

        public MicroBiologiesTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(VMicrobiology vMicro)
        {
            if (!vMicro.IsValid())
                yield break;

            var code = codeSetService.GetCodeSetByCode(vMicro.Loinc, "2.16.840.1.113883.6.1");
            if (code == null)
                yield break;

            if (vMicro.Visit.IsEventType())
            {
                // No result value or date is passed here, unlike the result built for other
                // visits.
                yield return CreateLaboratoryTestResult(vMicro, code);
            }
            else
            {
                yield return CreateLaboratoryTestPerformed(vMicro, code);

                if (vMicro.HasOrder)
                    yield return CreateLaboratoryTestOrder(vMicro, code, vMicro.OrderingDate);

                if (vMicro.HasResult)
                {
                    // A null or empty Result becomes string.Empty, so the ST result never carries
                    // null.
                    var result = string.IsNullOrEmpty(vMicro.Result) ? string.Empty : vMicro.Result;
                    yield return CreateLaboratoryTestResult(vMicro, code, CreateResultRef("ST", result, null), vMicro.CompleteDate);
                }
            }
        }
    }
}
