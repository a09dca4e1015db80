/*
 * Reads a value set export and returns, for one measure, every active described value set tied to
 * it, with its codes and the QDM categories it serves. A value set belongs to the measure through
 * a Group whose displayName is CMS eCQM ID and whose text equals the measure id. That group's ID
 * then selects the matching CATEGORY group, whose Keyword children become one MeasureQdmRef each.
 */
using Cqm.Models.Vsac;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Vsac
{
    public class ValueSetParser : ParserBase
    {
        const string EDescribedValueSet = "DescribedValueSet";
        const string EGroup = "Group";
        const string EConceptList = "ConceptList";
        const string ADisplayName = "displayName";
        const string AId = "ID";
        const string ACode = "code";
        const string ACodeSystem = "codeSystem";
        const string ACodeSystemName = "codeSystemName";

        const string VMeasure = "CMS eCQM ID";
        const string VCategory = "CATEGORY";

        private readonly ILogger logger;

        public ValueSetParser(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Loads the whole file into memory and delegates to the XElement overload.
        /// </summary>
        public List<ValueSetRootRef> Parse(string measure, string filePath)
        {
            var document = XElement.Load(filePath);
            return Parse(measure, document);
        }


        public List<ValueSetRootRef> Parse(string cmsMeasureID, XElement document)
        {
            var root = new List<ValueSetRootRef>();
            // ElementsNS matches by local name, so any namespace on the export is ignored; only
            // Status text of exactly Active passes.
            var valueSets = document.ElementsNS(EDescribedValueSet).Where(dvs => dvs.ElementNS("Status").Value == "Active");
            string selectedGroupId;
            foreach (var vs in valueSets)
            {
                var groups = vs.ElementsNS(EGroup).Where(x => x.Attribute(ADisplayName).Value == VMeasure && x.Value == cmsMeasureID);
                if (groups == null || groups.Count() == 0)
                    continue;
                // With several matching groups, an attached debugger pauses here; otherwise the
                // first group is used without notice.
                if (groups.Count() > 1 && System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                selectedGroupId = groups.First().Attribute(AId).Value;
                var item = new ValueSetRootRef
                {
                    Id = vs.Attribute(AId).Value,
                    Name = vs.Attribute(ADisplayName).Value
                };
                var category = vs.ElementsNS(EGroup)
                                .Where(x => x.Attribute(AId).Value == selectedGroupId && x.Attribute(ADisplayName).Value == VCategory)
                                .FirstOrDefault();
                // A missing or empty category yields one entry with QdmCategory General, so a
                // value set without categories is still listed under the measure.
                if (category == null || string.IsNullOrEmpty(category.Value))
                {
                    item.Measures.Add(new MeasureQdmRef { Measure = cmsMeasureID, QdmCategory = "General", ValueSet = item.Id, ValueSetName = item.Name });
                }
                else
                {
                    var keywords = category.ElementsNS("Keyword");
                    // Each Keyword adds its own entry; keywords Diagnosis and Encounter give two
                    // MeasureQdmRef records for the same value set.
                    foreach (var keyword in keywords)
                    {
                        var qdm = keyword.Value;
                        item.Measures.Add(new MeasureQdmRef { Measure = cmsMeasureID, QdmCategory = qdm, ValueSet = item.Id, ValueSetName = item.Name });
                    }
                }
                // Every child of ConceptList becomes a CodeRef, whatever its element name.
                var concepts = vs.ElementNS(EConceptList).Elements();
                foreach (var concept in concepts)
                {
                    var code = new CodeRef
                    {
                        Code = concept.Attribute(ACode).Value,
                        CodeSystem = concept.Attribute(ACodeSystem).Value,
                        Name = concept.Attribute(ADisplayName).Value,
                        CodeSystemName = concept.Attribute(ACodeSystemName).Value
                    };

                    item.Codes.Add(code);
                }

                root.Add(item);

            }
            return root;
        }
    }
}
