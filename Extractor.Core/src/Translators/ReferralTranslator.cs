/*
 * Turns referral records into intervention order events that carry a provider reference, one
 * referral at a time. The collection overload flattens the per-referral results, and each referral
 * yields nothing unless it is valid and its single code lookup succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class ReferralTranslator : IVisitTranslator<VReferral>
{
    private readonly ICodeSetService codeSetService;

    public ReferralTranslator(ICodeSetService codeSetService)
    {
        this.codeSetService = codeSetService;
    }

    public IEnumerable<EventRef> Translate(IEnumerable<VReferral> referrals)
    {
        return referrals.SelectMany(Translate);
    }

    public IEnumerable<EventRef> Translate(VReferral referral)
    {
        // The validity check runs before any lookup, so an invalid referral never reaches the code
        // set service.
        if (!referral.IsValid())
            yield break;

        var code = codeSetService.GetCodeSetByCode(
            referral.SnomedCode,
            "2.16.840.1.113883.6.96"
        );

        // A single-code lookup can return null, which ends the sequence with no events.
        if (code == null)
            yield break;

        foreach (var category in code.QdmCategories)
        {
            // Each Intervention entry yields an order, so a repeated category would produce a
            // duplicate event.
            if (category == "Intervention")
                yield return CodeSetHelpers.CreateInterventionOrder(
                    referral,
                    code,
                    CodeSetHelpers.CreateProviderRef(referral.Provider)
                );
        }
    }
}
