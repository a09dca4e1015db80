/*
 * Converts valid medication orders into medication-order events when the drug code resolves in
 * RxNorm with a Medication QDM category. Orders marked as discharge medications also get a
 * medication-discharged event. Both events receive the same supply, refills, dosage, frequency and
 * route values. For codes linked to a measure whose name starts with CMS104, their start time is
 * adjusted from the order's start and release dates. The route is looked up in SNOMED and attached
 * only when it is found.
 */
using Cqm.Models;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class PatientMedicationOrderTranslator
{
    private readonly ICodeSetService _codeSetService;

    public PatientMedicationOrderTranslator(ICodeSetService codeSetService)
    {
        _codeSetService = codeSetService;
    }

    public IEnumerable<EventRef> Translate(IList<MedOrder> medOrders)
    {
        return medOrders.SelectMany(Translate);
    }

    public IEnumerable<EventRef> Translate(MedOrder medOrder)
    {
        if (!medOrder.IsValid()) {
            yield break;
        }

        // RxNorm is preferred, and Rxcui is used only when RxNorm is empty; both are looked up in
        // the RxNorm code system. If both are empty, code stays null and nothing is yielded.
        CodeRootRef code = null;
        if (!string.IsNullOrEmpty(medOrder.RxNorm)) {
            code = _codeSetService.GetCodeSetByCode(
                medOrder.RxNorm,
                CodeSystems.RXNORM);
        } else if (!string.IsNullOrEmpty(medOrder.Rxcui)) {
            code = _codeSetService.GetCodeSetByCode(
                medOrder.Rxcui,
                CodeSystems.RXNORM);
        }

        // The route lookup runs before the null check on code, so it is made even when no event
        // follows.
        CodeRootRef medRoute = null;
        if (!string.IsNullOrEmpty(medOrder.RouteSNOMED)) {
            medRoute = _codeSetService.GetCodeSetByCode(
                medOrder.RouteSNOMED,
                CodeSystems.SNOMED);
        }

        if (code == null) {
            yield break;
        }

        // One order event, plus a discharge event where it applies, is yielded for each Medication
        // entry in QdmCategories; other categories yield nothing.
        foreach (var category in code.QdmCategories) {
            if (category == QdmCategoryType.Medication) {
                var result = CodeSetHelpers.CreateMedicationOrder(medOrder, code);
                result.Supply = medOrder.Quantity;
                result.DaysSupply = medOrder.Supply;
                result.RepeatNumber = medOrder.Refills.ToNumber().ToString();
                result.Dosage = medOrder.Dosage;
                // double.TryParse uses the current culture. A frequency that does not parse leaves
                // Period unset instead of failing.
                if (double.TryParse(medOrder.ScheduleFrequency, out var scheduleFreq)) {
                    result.Period = new MedicationPeriod { Period = scheduleFreq, Unit = "m" };
                }

                if (medRoute != null) {
                    result.RouteCode = CodeSetHelpers.CreateCodeSetRef(medRoute);
                }

                // Low is the end of the start day (23:59) when that falls before the release date;
                // otherwise it is midnight of the release date. For example, with a start at 10:15
                // on day D and release on D+4, D 23:59 < D+4 00:00, so Low is D 23:59. A release
                // on day D gives D 00:00. A StartDate of DateTime.MinValue falls back to the
                // release date.
                if (code.Measures.Any(x => x.Measure.StartsWith("CMS104"))) {
                    result.EffectiveTime.Low = medOrder.StartDate != DateTime.MinValue && medOrder.StartDate.Date.AddHours(23).AddMinutes(59) < medOrder.ReleaseDate.Date
                        ? medOrder.StartDate.Date.AddHours(23).AddMinutes(59)
                        : medOrder.ReleaseDate.Date;
                }

                yield return result;

                // Yielded right after its order event and built with the order's Id. Its field
                // settings repeat the order block, so a change to one block usually belongs in the
                // other as well.
                if (medOrder.IsDischargeMedication) {
                    var discharged = CodeSetHelpers.CreateMedicationDischarged(medOrder, code, medOrder.Id);
                    discharged.Supply = medOrder.Quantity;
                    discharged.DaysSupply = medOrder.Supply;
                    discharged.RepeatNumber = medOrder.Refills.ToNumber().ToString();
                    discharged.Dosage = medOrder.Dosage;
                    if (double.TryParse(medOrder.ScheduleFrequency, out scheduleFreq)) {
                        discharged.Period = new MedicationPeriod { Period = scheduleFreq, Unit = "m" };
                    }

                    if (medRoute != null) {
                        discharged.RouteCode = CodeSetHelpers.CreateCodeSetRef(medRoute);
                    }

                    if (code.Measures.Any(x => x.Measure.StartsWith("CMS104"))) {
                        discharged.EffectiveTime.Low = medOrder.StartDate != DateTime.MinValue && medOrder.StartDate.Date.AddHours(23).AddMinutes(59) < medOrder.ReleaseDate.Date
                            ? medOrder.StartDate.Date.AddHours(23).AddMinutes(59)
                            : medOrder.ReleaseDate.Date;
                    }

                    yield return discharged;
                }
            }
        }
    }
}
