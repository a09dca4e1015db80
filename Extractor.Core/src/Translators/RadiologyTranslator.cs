/*
 * Turns each radiology record into QDM event references by looking up its code sets and emitting
 * events according to each code's categories. The collection overload flattens the per-record
 * results. Each record merges its code lookups into one list, then builds either a diagnostic
 * study event or a procedure event per category. Because the methods use yield, the lookups only
 * run when the results are enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class RadiologyTranslator : IVisitTranslator<VRadiology>
{
    private readonly ICodeSetService codeSetService;

    public RadiologyTranslator(ICodeSetService codeSetService)
    {
        this.codeSetService = codeSetService;
    }

    public IEnumerable<EventRef> Translate(IEnumerable<VRadiology> radiologies)
    {
        return radiologies.SelectMany(Translate);
    }

    public IEnumerable<EventRef> Translate(VRadiology radiology)
    {
        var loincCodes = codeSetService.GetCodeSetByCode(radiology.Loincs, "2.16.840.1.113883.6.1");
        var snomedCodes = codeSetService.GetCodeSetByCode(radiology.Snomeds, "2.16.840.1.113883.6.96");
        // The single CPT value is wrapped in an array so it can use the same lookup as the
        // list-valued fields, and here two system identifiers are passed.
        var cptCodes = codeSetService.GetCodeSetByCode(new[] { radiology.CPT }, "2.16.840.1.113883.6.12",
            "2.16.840.1.113883.6.285");

        // Union drops duplicate code entries across the three lookups, so a code found by more
        // than one lookup is handled only once.
        var codes = loincCodes.Union(snomedCodes).Union(cptCodes).ToList();

        foreach (var code in codes)
        {
            // A code can carry several categories, so one code may yield both a study event and a
            // procedure event; other category names produce nothing.
            foreach (var category in code.QdmCategories)
            {
                switch (category)
                {
                    case "Diagnostic Study":
                        yield return CodeSetHelpers.CreateDiagnosticStudyPerformed(radiology, code);
                        break;
                    case "Procedure":
                        // Procedure events are emitted only when the record has a non-empty CPT
                        // value, even if a code from another lookup carries the Procedure
                        // category.
                        if (!string.IsNullOrEmpty(radiology.CPT))
                        {
                            yield return CodeSetHelpers.CreateProcedurePerformed(radiology, code, CodeSetHelpers.CreateProviderRef(radiology.Provider));
                        }
                        break;
                }
            }
        }
    }
}
