/*
 * Turns a valid, complete referral into intervention-performed events from the referral SNOMED
 * code and communication-performed events from the clinical-term SNOMED code. Each communication
 * is linked, through its source id, to the last intervention yielded for the same referral.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class PatientReferralTranslator
{
    private readonly ICodeSetService _codeSetService;

    public PatientReferralTranslator(
        ICodeSetService codeSetService)
    {
        this._codeSetService = codeSetService;
    }

    public IEnumerable<EventRef> Translate(IList<RcisReferral> referrals)
    {
        return referrals.SelectMany(Translate);
    }

    public IEnumerable<EventRef> Translate(RcisReferral referral)
    {
        if (!referral.IsValid()) {
            yield break;
        }

        if (!referral.IsComplete()) {
            yield break;
        }

        // Holds the SourceId of the last intervention yielded. It stays null when none was
        // yielded, and the communication then gets no fulfillment reference.
        string fulfillmentId = null;

        if (!string.IsNullOrEmpty(referral.ReferralSnomed)) {
            var referralCode = _codeSetService.GetCodeSetByCode(
                referral.ReferralSnomed,
                CodeSystems.SNOMED);
            // An unknown referral code ends the whole sequence, so no communication is produced
            // even when the clinical term would resolve.
            if (referralCode == null) {
                yield break;
            }

            // Only Intervention categories yield events. A code without one yields nothing here,
            // and the clinical-term step still runs.
            foreach (var category in referralCode.QdmCategories) {
                if (category == QdmCategoryType.Intervention) {
                    var referralResult = CodeSetHelpers.CreateInterventionPerformed(referral, referralCode, CodeSetHelpers.CreateProviderRef(referral.Provider));
                    fulfillmentId = referralResult.SourceId;
                    yield return referralResult;
                }
            }
        }

        if (!string.IsNullOrEmpty(referral.ClinicalTermSnomed)) {
            var referralCode = _codeSetService.GetCodeSetByCode(
                referral.ClinicalTermSnomed,
                CodeSystems.SNOMED);
            if (referralCode == null) {
                yield break;
            }

            foreach (var category in referralCode.QdmCategories) {
                if (category == QdmCategoryType.Communication) {
                    // The communication is dated by DateReviewed.
                    var communication = CodeSetHelpers.CreateCommunicationPerformed(
                        referral,
                        referralCode,
                        referral.DateReviewed);
                    if (!string.IsNullOrEmpty(fulfillmentId)) {
                        communication.FullfilmentReferenceId = fulfillmentId;
                    }

                    yield return communication;
                }
            }
        }
    }
}
