/*
 * Turns immunization substanceAdministration entries in a section into ResultActivityRef objects
 * on doc.ResultActivities. Each one gets its source id, a fixed Template, text, a code from the
 * first manufacturedMaterial below it, and its effectiveTime range. When an RSON entryRelationship
 * exists, it also gets Negation with the reason from LoadReason.
 */
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;

namespace Cqm.Parsers.Qrda.Cat1;

public class Cat1R4V5Immunization(ICodeSetService codeSetService) : Cat1R4ParserBase(codeSetService)
{
    private const string VImmunizationAdministeredActivityRootId = "2.16.840.1.113883.10.20.24.3.140";
    private const string SubstanceAdministrationElement = "substanceAdministration";
    private const string ManufacturedMaterial = "manufacturedMaterial";
    private const string DoseQuantity = "doseQuantity";

    public void LoadImmunizationAdministerations(Cat1RootRef doc, XElement section)
    {
        var immunizationAdministeredXmls = section.DescendantsNS(SubstanceAdministrationElement)
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VImmunizationAdministeredActivityRootId));
        foreach (var immunizationAdministeredXml in immunizationAdministeredXmls)
        {
            var immunizationAdministered = new ResultActivityRef();
            var idElement = immunizationAdministeredXml.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
            // The extra ?. makes an id without extension yield a null SourceId instead of
            // throwing.
            immunizationAdministered.SourceId = idElement?.Attribute("extension")?.Value;
            // Template is the selector root itself, not the entry's other templateId as in the
            // encounter and intervention loaders.
            immunizationAdministered.Template = VImmunizationAdministeredActivityRootId;
            if (immunizationAdministeredXml.ElementNS("text") != null) immunizationAdministered.Text = immunizationAdministeredXml.ElementNS("text").Value;

            var manufacturedMaterialEl = immunizationAdministeredXml.DescendantsNS(ManufacturedMaterial).FirstOrDefault();
            // An entry without manufacturedMaterial leaves ActivityCode unset and is still added;
            // one whose material code fails to resolve under "Immunization" is skipped by
            // continue.
            if (manufacturedMaterialEl != null)
            {
                var codeElement = manufacturedMaterialEl.ElementNS("code");
                immunizationAdministered.ActivityCode = LoadCodeSet(codeElement, "Immunization");
                if (immunizationAdministered.ActivityCode == null)
                    continue;
            }
            var etElement = immunizationAdministeredXml.ElementNS("effectiveTime");
            immunizationAdministered.EffectiveTime = LoadDateRange(etElement);

            var doseQuantityEl = immunizationAdministeredXml.ElementNS(DoseQuantity);

            var reason = immunizationAdministeredXml.ElementsNS("entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            if (reason != null)
            {
                immunizationAdministered.Negation = true;
                immunizationAdministered.NegationReason = LoadReason(reason);
            }

            doc.ResultActivities.Add(immunizationAdministered);
        }
    }
}
