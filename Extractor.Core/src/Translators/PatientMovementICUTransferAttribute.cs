/*
 * Adds location participants to encounters that were already built for an admission. An encounter
 * matches when its activity code is one fixed SNOMED code or its value sets contain one fixed OID.
 * Three independent steps can each add a participant. The first adds an ICU unit code when the
 * admission is an ICU transfer, timed by the first ICU movement. The second adds the admission's
 * own HSLOC, looked up in SNOMED. The third adds the first movement's HSLOC, looked up in the
 * HSLOC code system.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class PatientMovementICUTransferAttribute : IEncounterAttributes<PatientAdmission>
{
    private readonly ICodeSetService _codeSetService;

    public PatientMovementICUTransferAttribute(ICodeSetService codeSetService)
    {
        _codeSetService = codeSetService;
    }

    /// <summary>
    /// Only the first admission is used. First throws on an empty sequence, so at least one
    /// admission must be passed.
    /// </summary>
    public void Attach(IEnumerable<PatientAdmission> admissions, IList<EncounterRef> encounters)
    {
        Attach(admissions.First(), encounters);
    }

    public void Attach(PatientAdmission admission, IEnumerable<EncounterRef> encounters)
    {
        if (admission.IsICUTransfer) {
            var unitCode = _codeSetService.GetCodeSetByCode(
                "309904001",
                CodeSystems.SNOMED);
            // Encounters that already have a participant with the ICU unit code are skipped, so
            // repeated calls do not add it twice.
            var matchedEncounters = encounters
                .Where(z => (z.ActivityCode.Code == "32485007"
                            || z.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.666.5.307"))
                            && z.Participants.All(p => p.ActivityCode.Code != "309904001"));
            foreach (var encounter in matchedEncounters) {
                if (unitCode != null) {
                    var codeset = CodeSetHelpers.CreateParticipantRef(admission, unitCode, "LOC");
                    // Without an ICU movement, the participant keeps whatever time
                    // CreateParticipantRef set on it.
                    var move = admission.Movements?.FirstOrDefault(m => m.IsICU);
                    if (move != null) {
                        codeset.EffectiveTime.Low = move.Low;
                        codeset.EffectiveTime.High = move.High;
                    }
                    encounter.Participants.Add(codeset);
                }
            }
        }

        // Unlike the ICU step, this step and the next one do not check for an existing
        // participant, so each call with a resolved code adds another one.
        if (!string.IsNullOrEmpty(admission.HSLOC)) {
            var unitCode = _codeSetService.GetCodeSetByCode(
                admission.HSLOC,
                CodeSystems.SNOMED);
            var matchedEncounters = encounters.Where(z =>
                z.ActivityCode.Code == "32485007"
                || z.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.666.5.307"));
            foreach (var encounter in matchedEncounters) {
                if (unitCode != null) {
                    encounter.Participants.Add(CodeSetHelpers.CreateParticipantRef(admission, unitCode, "LOC"));
                }
            }
        }

        // This participant is built from the movement instead of the admission, so its details
        // come from that movement.
        var move2 = admission.Movements?.FirstOrDefault(x => !string.IsNullOrEmpty(x.HSLOC));
        if (move2 != null && !string.IsNullOrEmpty(move2.HSLOC)) {
            var unitCode = _codeSetService.GetCodeSetByCode(
                move2.HSLOC,
                CodeSystems.HSLOC);
            var matchedEncounters = encounters.Where(z =>
                z.ActivityCode.Code == "32485007"
                || z.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.666.5.307"));
            foreach (var encounter in matchedEncounters) {
                if (unitCode != null) {
                    encounter.Participants.Add(CodeSetHelpers.CreateParticipantRef(move2, unitCode, "LOC"));
                }
            }
        }
    }
}
