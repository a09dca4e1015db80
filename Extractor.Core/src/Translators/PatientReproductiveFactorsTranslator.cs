/*
 * Turns valid reproductive-factor records into assessment-performed events, one for each LOINC
 * code that is set on the record and returned by a single batched code lookup. Premature births,
 * full-term births, parity and gravida produce integer results. Each of these is dated by its own
 * update time when present and otherwise by ObtainedDate. The EDD produces a timestamp result
 * chosen from several optional dates. Any measurement whose chosen time is the default DateTime is
 * skipped.
 */
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class PatientReproductiveFactorsTranslator
{
    private readonly ICodeSetService _codeSetService;

    public PatientReproductiveFactorsTranslator(ICodeSetService codeSetService)
    {
        _codeSetService = codeSetService;
    }

    public IEnumerable<EventRef> Translate(IList<ReproductiveFactors> factors)
    {
        return factors.SelectMany(Translate);
    }

    public IEnumerable<EventRef> Translate(ReproductiveFactors factor)
    {
        if (!factor.IsValid()) {
            yield break;
        }

        // All five codes go in one call, and each result is matched back by Code. A code that is
        // set on the record but not returned by the service is skipped without error.
        var codes = _codeSetService.GetCodeSetByCode(
            new[] {
                factor.PrematureBirthsLoinc,
                factor.TotalPregGravidaLoinc,
                factor.TotalBirthParityLoinc,
                factor.FullTermBirthsLoinc,
                factor.EddLoinc,
            },
            CodeSystems.LOINC);

        // Events are yielded in the order premature births, full-term births, parity, gravida,
        // EDD, which differs from the order of the lookup array.
        if (!string.IsNullOrEmpty(factor.PrematureBirthsLoinc)) {
            // FirstOrDefault takes the first match, so duplicate entries in the lookup result
            // still give one event per measurement.
            var code = codes.FirstOrDefault(c => c.Code == factor.PrematureBirthsLoinc);
            if (code != null) {
                // For example, if PrematureBirthsUpdated is null and ObtainedDate is set, the
                // event is dated by ObtainedDate. If both are unset, time is the default and no
                // event is yielded.
                var time = factor.PrematureBirthsUpdated.HasValue ? factor.PrematureBirthsUpdated.Value : factor.ObtainedDate;
                if (time != default(DateTime)) {
                    // The count is written as its ToString text under the INT result type.
                    var value = new ResultRef { ResultType = "INT", Value = factor.PrematureBirths.ToString() };
                    yield return CodeSetHelpers.CreateAssessmentPerformedRef(factor, code, time, value);
                }
            }
        }

        if (!string.IsNullOrEmpty(factor.FullTermBirthsLoinc)) {
            var code = codes.FirstOrDefault(c => c.Code == factor.FullTermBirthsLoinc);
            if (code != null) {
                var time = factor.FullTermBirthsUpdated.HasValue
                    ? factor.FullTermBirthsUpdated.Value
                    : factor.ObtainedDate;
                if (time != default(DateTime)) {
                    var value = new ResultRef { ResultType = "INT", Value = factor.FullTermBirths.ToString() };
                    yield return CodeSetHelpers.CreateAssessmentPerformedRef(factor, code, time, value);
                }
            }
        }

        if (!string.IsNullOrEmpty(factor.TotalBirthParityLoinc)) {
            var code = codes.FirstOrDefault(c => c.Code == factor.TotalBirthParityLoinc);
            if (code != null) {
                // Parity has no update time of its own, so it is always dated by ObtainedDate.
                var time = factor.ObtainedDate;
                if (time != default(DateTime)) {
                    var value = new ResultRef { ResultType = "INT", Value = factor.TotalParity.ToString() };
                    yield return CodeSetHelpers.CreateAssessmentPerformedRef(factor, code, time, value);
                }
            }
        }

        if (!string.IsNullOrEmpty(factor.TotalPregGravidaLoinc)) {
            var code = codes.FirstOrDefault(c => c.Code == factor.TotalPregGravidaLoinc);
            if (code != null) {
                // Gravida is dated by TotalPregUpdated, the update time of the pregnancy count.
                var time = factor.TotalPregUpdated.HasValue
                    ? factor.TotalPregUpdated.Value
                    : factor.ObtainedDate;
                if (time != default(DateTime)) {
                    var value = new ResultRef { ResultType = "INT", Value = factor.TotalPregnancies.ToString() };
                    yield return CodeSetHelpers.CreateAssessmentPerformedRef(factor, code, time, value);
                }
            }
        }

        if (!string.IsNullOrEmpty(factor.EddLoinc)) {
            var code = codes.FirstOrDefault(c => c.Code == factor.EddLoinc);
            if (code != null) {
                // Precedence is EddLMP, then EddLMPEntered, then DefinitiveEdd, then
                // EddUltrasound, then ObtainedDate; the first one with a value is used.
                var time = factor.EddLMP.HasValue
                    ? factor.EddLMP.Value
                    : factor.EddLMPEntered.HasValue
                        ? factor.EddLMPEntered.Value
                        : factor.DefinitiveEdd.HasValue
                            ? factor.DefinitiveEdd.Value
                            : factor.EddUltrasound.HasValue
                                ? factor.EddUltrasound.Value
                                : factor.ObtainedDate;
                if (time != default(DateTime)) {
                    // The chosen date becomes the result value, formatted to the second with a
                    // fixed +0000 suffix. A time of 08:05:09 ends the value in 080509+0000.
                    var value = CodeSetHelpers.CreateResultRef("TS", time.ToString("yyyyMMddHHmmss") + "+0000", "");
                    // The event itself is dated by ObtainedDate whenever that is set, so the
                    // chosen EDD date appears only as the value. Only when ObtainedDate is the
                    // default does the event fall back to the chosen date.
                    yield return CodeSetHelpers.CreateAssessmentPerformedRef(
                        factor,
                        code,
                        factor.ObtainedDate == default(DateTime) ? time : factor.ObtainedDate,
                        value);
                }
            }
        }
    }
}
