/*
 * Turns patient admissions into encounter events. An observation-unit admission yields an
 * encounter built on one fixed SNOMED code, and a discharged day-surgery admission that has a
 * discharge code yields one built on another fixed SNOMED code. Each encounter comes from the code
 * set service and CodeSetHelpers, and then gets a discharge code when the mapped code resolves in
 * SNOMED with an Attribute or General QDM category. An admission flagged as both kinds can yield
 * two encounters, with the observation encounter first. The list overload flattens the
 * per-admission results lazily, so no lookup runs until the sequence is enumerated.
 */
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Services;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class PatientAdmissionTranslator
{
    private readonly ICodeSetService _codeSetService;
    private readonly ICodeMapper _codeMapper;

    public PatientAdmissionTranslator(ICodeSetService codeSetService, ICodeMapper codeMapper)
    {
        _codeSetService = codeSetService;
        _codeMapper = codeMapper;
    }

    public IEnumerable<EventRef> Translate(IList<PatientAdmission> admissions)
    {
        return admissions.SelectMany(Translate);
    }

    public IEnumerable<EventRef> Translate(PatientAdmission admission)
    {
        return CreateEncounterRef(admission);
    }

    private IEnumerable<EncounterRef> CreateEncounterRef(PatientAdmission admission)
    {
        /* Observation Unit */
        if (admission.IsObservation) {
            // Null when the fixed SNOMED code is not known to the code set service; the discharge
            // step is then skipped and this block yields nothing.
            var encounter = TranslateObservationUnit(admission);

            /* Discharge Code */
            if (encounter != null && admission.IsDischarged && !string.IsNullOrEmpty(admission.DischargeCode)) {
                // The raw discharge code is first mapped to a SNOMED code. If the mapping is empty
                // or does not resolve, the encounter is still yielded, just without a discharge
                // code.
                var code = _codeMapper.DischargeCodeMap(admission.DischargeCode);
                if (!string.IsNullOrEmpty(code)) {
                    var dischargeCode = _codeSetService.GetCodeSetByCode(code, CodeSystems.SNOMED);
                    if (dischargeCode != null) {
                        // Only codes carrying an Attribute or General category are attached; a
                        // code with neither category leaves DischargeCode unset.
                        if (dischargeCode.QdmCategories.Contains(QdmCategoryType.Attribute)
                            || dischargeCode.QdmCategories.Contains(QdmCategoryType.General)) {
                            var discharge = CodeSetHelpers.CreateCodeSetRef(dischargeCode);
                            encounter.DischargeCode = discharge;
                        }
                    }
                }
            }

            if (encounter != null) {
                yield return encounter;
            }
        }

        /* Day Surgery */
        if (admission.IsDaySurgery && admission.IsDischarged && !string.IsNullOrEmpty(admission.DischargeCode)) {
            // The builder returns null when code 110468005 does not resolve, and then no
            // event is yielded.
            var encounter = TranslateDaysurgeryUnit(admission);
            if (encounter == null) {
                // yield break ends the whole sequence. This block is the last step, so an
                // observation encounter that was already yielded is unaffected.
                yield break;
            }

            /* Discharge Code */
            if (admission.IsDischarged && !string.IsNullOrEmpty(admission.DischargeCode)) {
                var code = _codeMapper.DischargeCodeMap(admission.DischargeCode);
                if (!string.IsNullOrEmpty(code)) {
                    var dischargeCode = _codeSetService.GetCodeSetByCode(code, CodeSystems.SNOMED);
                    if (dischargeCode != null) {
                        if (dischargeCode.QdmCategories.Contains(QdmCategoryType.Attribute)
                            || dischargeCode.QdmCategories.Contains(QdmCategoryType.General)) {
                            var discharge = CodeSetHelpers.CreateCodeSetRef(dischargeCode);
                            encounter.DischargeCode = discharge;
                        }
                    }
                }
            }

            yield return encounter;
        }
    }

    /// <summary>
    /// Looks up the fixed observation SNOMED code and builds an encounter-performed event with the
    /// visit's encounter class. Returns null when the code is not found, and the caller checks for
    /// that.
    /// </summary>
    private EncounterRef TranslateObservationUnit(PatientAdmission admission)
    {
        var code = _codeSetService.GetCodeSetByCode(
            "448951000124107",
            CodeSystems.SNOMED);
        if (code != null) {
            var result = CodeSetHelpers.CreateEncounterPerformed(
                admission,
                code,
                CodeSetHelpers.CreateEncounterClass(admission.Visit),
                null);
            return result;
        }

        return null;
    }

    /// <summary>
    /// Builds the encounter the same way as TranslateObservationUnit but with the day-surgery
    /// SNOMED code. A change to how one encounter is built usually belongs in both.
    /// </summary>
    private EncounterRef TranslateDaysurgeryUnit(PatientAdmission admission)
    {
        var code = _codeSetService.GetCodeSetByCode(
            "110468005",
            CodeSystems.SNOMED);
        if (code != null) {
            var result = CodeSetHelpers.CreateEncounterPerformed(
                admission,
                code,
                CodeSetHelpers.CreateEncounterClass(admission.Visit),
                null);
            return result;
        }

        return null;
    }
}
