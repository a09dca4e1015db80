/*
 * Builds a SymptomRef from a symptom entry. It finds the first observation under the entry's first
 * descendant and reads that observation's value, its first effectiveTime and its own id. If there
 * is a REFR entryRelationship, it is handed to SeverityParserV2 for a severity code. A missing id
 * gives three empty strings and a missing REFR gives a null Severity.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class SymptomParserV3 : EventParserBase<SymptomRef>
    {
        /// <summary>
        /// Key and SymptomConcernActTemplate hold the same string; the result's Template is set
        /// from the private constant, not read from the document.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.138";
        private const string SymptomConcernActTemplate = "2.16.840.1.113883.10.20.24.3.138";

        private readonly XNamespace ns = "urn:hl7-org:v3";

        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly SeverityParserV2 severityParser;

        public SymptomParserV3(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {
            this.valueParser = new ValueParser(codeSetService, logger);
            this.effectiveTimeParser = new EffectiveTimeParser();
            this.idParser = new IdParser();
            this.severityParser = new SeverityParserV2(codeSetService, logger);
        }

        public override SymptomRef Parse(XElement element)
        {
            // Both First calls throw if nothing matches: the entry needs at least one descendant,
            // and an observation must lie under the first one.
            var observationElement = element.Descendants().First().Descendants(ns + "observation").First();

            // Descendants returns the first value in document order, so a nested value that
            // appears before the observation's own value would be picked instead.
            var value = observationElement.Descendants(ns + "value").FirstOrDefault();
            XElement effectiveTimeElement = observationElement.Descendants(ns + "effectiveTime").FirstOrDefault();
            XElement idElement = observationElement.Element(ns + "id");

            // Only the first REFR entryRelationship is used; SeverityParserV2 reads the value of
            // its first child element.
            XElement entryRelationshipType = observationElement.Descendants(ns + "entryRelationship").FirstOrDefault(x => x.Attribute("typeCode")?.Value == "REFR");

            string id;
            string ien;
            string fileId;

            // Element reads only the observation's direct id child, not ids inside nested entries.
            if (idElement != null)
            {
                (id, ien, fileId) = idParser.Parse(idElement);
            }
            else
            {
                fileId = ien = id = string.Empty;
            }

            var symptom = new SymptomRef
            {
                SourceId = id,
                IEN = ien,
                FileId = fileId,
                Template = SymptomConcernActTemplate,
                ActivityCode = valueParser.Parse(value),
                EffectiveTime = effectiveTimeParser.Parse(effectiveTimeElement),
                Severity = entryRelationshipType == null ? null : severityParser.Parse(entryRelationshipType)
            };

            return symptom;
        }
    }
}
