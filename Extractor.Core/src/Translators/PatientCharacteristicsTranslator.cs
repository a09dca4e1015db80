/*
 * Derives patient-level events from demographic fields, then appends payer events from the payer
 * translator. A non-empty gestational age becomes an assessment with a trimmed quantity in weeks,
 * and a non-empty birth weight one in grams. A death date becomes a patient-expired activity. Each
 * helper returns null when its fixed code does not resolve in the code set service, and that null
 * is still yielded into the sequence.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using static Extractor.Core.Transforms.CodeSetHelpers;

namespace Extractor.Core.Translators
{
    public class PatientCharacteristicsTranslator
    {
        private readonly ICodeSetService codeSetService;
        private readonly PayerTranslator payerTranslator;

        public PatientCharacteristicsTranslator(ICodeSetService codeSetService, PayerTranslator payerTranslator)
        {
            this.codeSetService = codeSetService;
            this.payerTranslator = payerTranslator;
        }

        public IEnumerable<EventRef> Translate(Domain.Patient patient, DateTime periodStartDate)
        {
            if (!string.IsNullOrEmpty(patient.GestationalAgeWeeks))
                yield return TranslateGestation(patient);

            if (!string.IsNullOrEmpty(patient.BirthWeightInGrams))
                yield return TranslateBirthWeight(patient);

            if (patient.DateOfDeath.HasValue)
                yield return TranslatePatientHasExpired(patient);

            // periodStartDate is used only by the payer translator, whose events always follow the
            // characteristic events.
            foreach (var payer in payerTranslator.Translate(patient, periodStartDate))
                yield return payer;
        }

        private EventRef TranslateBirthWeight(Domain.Patient patient)
        {
            var code = codeSetService.GetCodeSetByCode("8339-4", "2.16.840.1.113883.6.1");
            if (code != null)
            {
                // The text is trimmed but not parsed, so the result value keeps whatever
                // characters the field holds; the gestation result below works the same way.
                var result = CreateResultRef("PQ", patient.BirthWeightInGrams.Trim(), "g");
                var assessmentPerf = CodeSetHelpers.CreateAssessmentPerformed(patient, code, result, null);
                return assessmentPerf;
            }
            return null;
        }

        private EventRef TranslateGestation(Domain.Patient patient)
        {
            var code = codeSetService.GetCodeSetByCode("76516-4", "2.16.840.1.113883.6.1");
            if (code != null)
            {
                var result = CreateResultRef("PQ", patient.GestationalAgeWeeks.Trim(), "weeks");
                var assessmentPerf = CodeSetHelpers.CreateAssessmentPerformed(patient, code, result, null);
                return assessmentPerf;
            }
            return null;
        }

        private EventRef TranslatePatientHasExpired(Domain.Patient patient)
        {
            var code = codeSetService.GetCodeSetByCode("419099009", "2.16.840.1.113883.6.96");  // Patient Expired
            if (code != null)
            {
                // SourceId joins the patient id and a fresh GUID with "||", so each call yields a
                // distinct id even for the same patient. The effective time sets only a Low bound,
                // the death date.
                var death = new ActivityRef()
                {
                    SourceId = $"{patient.Id}||{Guid.NewGuid()}",
                    EffectiveTime = new DateRangeRef() { Low = patient.DateOfDeath.Value },
                    ActivityCode = CodeSetHelpers.CreateCodeSetRef(code),
                    Template = "2.16.840.1.113883.10.20.24.3.54"
                };
                return death;
            }
            return null;
        }
    }
}
