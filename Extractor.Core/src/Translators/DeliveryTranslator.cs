/*
 * Turns delivery records into QRDA events. The labor-established and labor-induction SNOMED codes
 * become assessments or procedures according to their QDM categories. Each newborn adds
 * gestational-age assessments, a gestational-age diagnosis and a time-of-delivery assessment when
 * the matching codes are present. The newborn helpers return null when a code set or value is
 * missing, and Translate yields those nulls as they are, so consumers must allow null entries.
 */
using System.Linq;
using System.Collections.Generic;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;
using Cqm.Services;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;

namespace Extractor.Core.Translators
{
    public class DeliveryTranslator : IVisitTranslator<VDelivery>
    {
        private readonly ICodeSetService codeSetService;
        /// <summary>
        /// Value set that a newborn's gestational-age SNOMED code must belong to before a diagnosis
        /// is emitted.
        /// </summary>
        private const string Diagnosis_20to42PlusWeeks = "2.16.840.1.113762.1.4.1110.67";

        public DeliveryTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IEnumerable<VDelivery> deliveries)
        {
            return deliveries.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VDelivery delivery)
        {
            if (!delivery.IsValid())
            {
                yield break;
            }

            // Both labor codes are looked up in a single call, and each code set returned is
            // handled in turn by its categories.
            var codesets = this.codeSetService.GetCodeSetByCode(new[] { delivery.LaborEstablishedSnomed, delivery.LaborInductionSnomed }, new[] { CodeSystems.SNOMED });
            foreach (var codeSet in codesets)
            {
                foreach (var category in codeSet.QdmCategories)
                {
                    switch (category)
                    {
                        // Assessments go through TranslateAssessment, which can replace the start
                        // time with the labor-established time.
                        case QdmCategoryType.Assessment:
                            yield return TranslateAssessment(delivery, codeSet);
                            break;
                        case QdmCategoryType.Procedure:
                            yield return CodeSetHelpers.CreateProcedurePerformed(
                                delivery, codeSet, CodeSetHelpers.CreateProviderRef(delivery.Provider)
                            );
                            break;
                    }
                }
            }

            foreach (var newborn in delivery.Newborns)
            {
                // Each check is independent, so one newborn can yield up to four entries, any of
                // which may be null.
                if (!string.IsNullOrEmpty(newborn.EgaAtDeliveryLoinc))
                {
                    yield return TranslateEstimatedGestationalAgeLoinc(newborn, delivery.Provider);
                }
                if (!string.IsNullOrEmpty(newborn.EgaAtDeliverySnomed))
                {
                    yield return TranslateEstimatedGestationalAgeSnomed(newborn, delivery.Provider);
                    // The diagnosis helper looks up the SNOMED code again; its entry is null
                    // unless the code belongs to Diagnosis_20to42PlusWeeks.
                    yield return TranslateDiagnosisEstimatedGestationalAgeSnomed(newborn);
                }
                if (!string.IsNullOrEmpty(newborn.DateTimeDeliveryLoinc))
                {
                    yield return TranslateTimeOfDeliveryLoinc(newborn, delivery.Provider);
                }
            }

        }

        private AssessmentPerformedRef TranslateTimeOfDeliveryLoinc(VDeliveryNewborn newBorn, Provider provider)
        {
            var codeSet = codeSetService.GetCodeSetByCode(newBorn.DateTimeDeliveryLoinc, new[] { CodeSystems.LOINC });
            if (codeSet != null)
            {
                // The TS value is 14 digits from yyyyMMddHHmmss with +0000 appended as text;
                // DateTimeDelivery is not converted to UTC first.
                var result = CodeSetHelpers.CreateResultRef("TS", newBorn.DateTimeDelivery.ToString("yyyyMMddHHmmss") + "+0000", "");
                var item = CodeSetHelpers.CreateAssessmentPerformed(newBorn, codeSet, result, CodeSetHelpers.CreateProviderRef(provider));
                return item;
            }
            return null;
        }

        /// <summary>
        /// Builds the same TS result from the SNOMED delivery-time code but passes no provider
        /// reference.
        /// </summary>
        private AssessmentPerformedRef TranslateTimeOfDeliverySnomed(VDeliveryNewborn newBorn, Provider provider)
        {
            var codeSet = codeSetService.GetCodeSetByCode(newBorn.DateTimeDeliverySnomed, new[] { CodeSystems.SNOMED });
            var result = CodeSetHelpers.CreateResultRef("TS", newBorn.DateTimeDelivery.ToString("yyyyMMddHHmmss") + "+0000", "");
            var item = CodeSetHelpers.CreateAssessmentPerformed(newBorn, codeSet, result);
            return item;
        }

        private AssessmentPerformedRef TranslateEstimatedGestationalAgeLoinc(VDeliveryNewborn newBorn, Provider provider)
        {
            var codeSet = codeSetService.GetCodeSetByCode(newBorn.EgaAtDeliveryLoinc, new[] { CodeSystems.LOINC });
            if (codeSet != null)
            {
                // A null parse result means no event. Otherwise the value is formatted with up to
                // four decimals: 39.571428 becomes '39.5714' and 39.0 becomes '39'.
                var num = newBorn.EgaAtDelivery.FractionalWeekStringToDouble();
                if (num != null)
                {
                    var result = CodeSetHelpers.CreateResultRef("PQ", num.Value.ToString("##.####"), "weeks");
                    var item = CodeSetHelpers.CreateAssessmentPerformed(newBorn, codeSet, result, CodeSetHelpers.CreateProviderRef(provider));
                    return item;
                }
            }
            return null;
        }

        private AssessmentPerformedRef TranslateEstimatedGestationalAgeSnomed(VDeliveryNewborn newBorn, Provider provider)
        {
            var codeSet = codeSetService.GetCodeSetByCode(newBorn.EgaAtDeliverySnomed, new[] { CodeSystems.SNOMED });
            if (codeSet != null)
            {
                // Same parsing and formatting as the LOINC variant; only the code system used for
                // the lookup differs.
                var num = newBorn.EgaAtDelivery.FractionalWeekStringToDouble();
                if (num != null)
                {
                    var result = CodeSetHelpers.CreateResultRef("PQ", num.Value.ToString("##.####"), "weeks");
                    var item = CodeSetHelpers.CreateAssessmentPerformed(newBorn, codeSet, result, CodeSetHelpers.CreateProviderRef(provider));
                    return item;
                }
            }
            return null;
        }

        private DiagnosisRef TranslateDiagnosisEstimatedGestationalAgeSnomed(VDeliveryNewborn newBorn)
        {
            var codeSet = codeSetService.GetCodeSetByCode(newBorn.EgaAtDeliverySnomed, new[] { CodeSystems.SNOMED });
            if (codeSet != null)
            {
                // Only codes inside this one value set produce a diagnosis; other known codes
                // still give null.
                if (codeSet.ValueSets.Contains(Diagnosis_20to42PlusWeeks))
                {
                    var diagnosis = CodeSetHelpers.CreateDiagnosisRef(newBorn, codeSet);
                    return diagnosis;
                }
            }
            return null;
        }

        private AssessmentPerformedRef TranslateAssessment(VDelivery delivery, CodeRootRef codeSet)
        {
            var dataElement = CodeSetHelpers.CreateAssessmentPerformed(delivery, codeSet, CodeSetHelpers.CreateProviderRef(delivery.Provider));

            // For codes in this value set, a recorded labor-established time replaces
            // EffectiveTime.Low; otherwise the created value is kept.
            if (codeSet.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.281"))
            {
                if (delivery.LaborEstablishedDateTime != null)
                {
                    dataElement.EffectiveTime.Low = delivery.LaborEstablishedDateTime.Value;
                }
            }
            return dataElement;
        }

    }
}
