/*
 * Maps treatment-regimen visit records to QDM events by resolving the record's code in the
 * code-set service under one code-system OID. Each QDM category on the resolved code yields at
 * most one event. Intervention becomes an order or a performed intervention depending on value-set
 * membership, and Communication, Device and Procedure map to their own event kinds. Other
 * categories are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class TreatmentRegimenTranslator(ICodeSetService codeSetService) : IVisitTranslator<VTreatmentRegimen>
{
    public IEnumerable<EventRef> Translate(IEnumerable<VTreatmentRegimen> regimens)
    {
        return regimens.SelectMany(Translate);
    }

    /// <summary>
    /// This is an iterator, so the validity check and the lookup run only when the sequence is
    /// enumerated. An invalid record or an unknown code yields an empty sequence.
    /// </summary>
    public IEnumerable<EventRef> Translate(VTreatmentRegimen treatmentRegimen)
    {
        if (treatmentRegimen.IsValid() is false)
        {
            yield break;
        }

        var snomedCode = codeSetService.GetCodeSetByCode(treatmentRegimen.SnomedCode, ["2.16.840.1.113883.6.96"]);

        if (snomedCode is null)
        {
            yield break;
        }

        foreach (var category in snomedCode.QdmCategories)
        {
            switch (category)
            {
                case "Intervention":
                {
                    // Membership in any of these five value sets marks the code as an order. For
                    // example, a code listed in InterventionOrder_FollowUpWithin4Weeks produces an
                    // intervention order, while an Intervention code outside all five produces an
                    // intervention-performed event.
                    if (snomedCode.ValueSets.Contains(ValueSets.InterventionOrder_HospitalDietitianReferral)
                        || snomedCode.ValueSets.Contains(ValueSets.Intervention_AboveNormalFollowup)
                        || snomedCode.ValueSets.Contains(ValueSets.Intervention_BelowNormalFollowup)
                        || snomedCode.ValueSets.Contains(ValueSets.InterventionOrder_FollowUpWithin4Weeks)
                        || snomedCode.ValueSets.Contains(ValueSets.InterventionOrder_FollowUpWithinOneYear))
                    {
                        yield return treatmentRegimen.CreateInterventionOrder(snomedCode, treatmentRegimen.Provider.CreateProviderRef());
                        // This break leaves the switch, which skips the performed branch below;
                        // the loop then moves on to the next category.
                        break;
                    }
                    yield return treatmentRegimen.CreateInterventionPerformed(snomedCode, treatmentRegimen.Provider.CreateProviderRef());
                    break;
                }
                case "Communication":
                    yield return treatmentRegimen.CreateCommunicationPerformed(snomedCode);
                    break;
                case "Device":
                    yield return treatmentRegimen.CreateDeviceApplied(snomedCode);
                    break;
                case "Procedure":
                    yield return treatmentRegimen.CreateProcedurePerformed(snomedCode, treatmentRegimen.Provider.CreateProviderRef());
                    break;
            }
        }
    }
}
