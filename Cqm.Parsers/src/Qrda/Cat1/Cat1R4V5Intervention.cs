/*
 * Reads two kinds of act entries from a section into ResultActivityRef objects on
 * doc.ResultActivities. Ordered ones are marked by VPlanOfCareActivityRootId and performed ones by
 * VInterventionsPerformedId. Both take the source id, the first non-selector template, text and an
 * "Intervention" code, and keep the entry only when that code resolves. Ordered entries take their
 * time from the author, performed ones from effectiveTime. In both, an RSON entryRelationship sets
 * Negation with the loaded reason. Both loaders add to the same list as the immunization loader.
 */
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;

namespace Cqm.Parsers.Qrda.Cat1;

public class Cat1R4V5Intervention(ICodeSetService codeSetService) : Cat1R4ParserBase(codeSetService)
{
    private const string VPlanOfCareActivityRootId = "2.16.840.1.113883.10.20.22.4.39";
    private const string VInterventionsPerformedId = "2.16.840.1.113883.10.20.22.4.12";

    public void LoadInterventionsOrderd(Cat1RootRef doc, XElement section)
    {
        var interventionsOrderedXmls = section.DescendantsNS("act")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root") != null && t.Attribute("root").Value == VPlanOfCareActivityRootId));
        foreach (var interventionOrderedXml in interventionsOrderedXmls)
        {
            var interventionOrdered = new ResultActivityRef();
            var idElement = interventionOrderedXml.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
            interventionOrdered.SourceId = idElement?.Attribute("extension").Value;
            // For example, an act with templateIds rooted at VPlanOfCareActivityRootId and then at
            // another root X gets Template X; with only the selector root, First() throws
            // InvalidOperationException.
            interventionOrdered.Template = interventionOrderedXml.ElementsNS("templateId").Where(t => t.Attribute("root").Value != VPlanOfCareActivityRootId).First().Attribute("root").Value;
            if (interventionOrderedXml.ElementNS("text") != null) interventionOrdered.Text = interventionOrderedXml.ElementNS("text").Value;
            var codeElement = interventionOrderedXml.ElementNS("code");
            interventionOrdered.ActivityCode = LoadCodeSet(codeElement, "Intervention");
            if (interventionOrdered.ActivityCode != null)
            {
                var authorXml = interventionOrderedXml.ElementNS("author");
                // There is no effectiveTime fallback here: the order time always comes from the
                // author element.
                interventionOrdered.EffectiveTime = LoadAuthorTime(authorXml);
                var reasonOrdered = interventionOrderedXml.ElementsNS("entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
                if (reasonOrdered != null)
                {
                    // Any RSON relationship, whatever it holds, marks the activity as negated;
                    // only the first such relationship is read.
                    interventionOrdered.Negation = true;
                    interventionOrdered.NegationReason = LoadReason(reasonOrdered);
                }

                doc.ResultActivities.Add(interventionOrdered);
            }
        }
    }

    public void LoadInterventionsPerformed(Cat1RootRef doc, XElement section)
    {
        var interventionsPerformedXmls = section.DescendantsNS("act")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root") != null && t.Attribute("root").Value == VInterventionsPerformedId));
        foreach (var interventionPerformedXml in interventionsPerformedXmls)
        {
            var interventionPerformed = new ResultActivityRef();
            var idElement = interventionPerformedXml.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
            interventionPerformed.SourceId = idElement?.Attribute("extension").Value;
            interventionPerformed.Template = interventionPerformedXml.ElementsNS("templateId").Where(t => t.Attribute("root").Value != VInterventionsPerformedId).First().Attribute("root").Value;
            if (interventionPerformedXml.ElementNS("text") != null) interventionPerformed.Text = interventionPerformedXml.ElementNS("text").Value;
            var codeElement = interventionPerformedXml.ElementNS("code");
            interventionPerformed.ActivityCode = LoadCodeSet(codeElement, "Intervention");
            if (interventionPerformed.ActivityCode != null)
            {
                var etElement = interventionPerformedXml.ElementNS("effectiveTime");
                // Performed interventions take their time from effectiveTime alone, with no author
                // fallback as in LoadEncounters.
                interventionPerformed.EffectiveTime = LoadDateRange(etElement);
                var reasonPerformed = interventionPerformedXml.ElementsNS("entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
                if (reasonPerformed != null)
                {
                    interventionPerformed.Negation = true;
                    interventionPerformed.NegationReason = LoadReason(reasonPerformed);
                }

                doc.ResultActivities.Add(interventionPerformed);
            }
        }
    }
}
