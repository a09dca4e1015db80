/*
 * Builds a ProcedureRef from a QRDA procedure entry, the first child element of the given element.
 * Besides id, text, times and negation, it reads a priority code and a rank from a nested
 * entryRelationship. The activity code comes from a device participant when one exists. Unlike the
 * other parsers here, Template is read from the entry's own templateIds rather than fixed.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class ProcedurePerformedParserV2 : EventParserBase<ProcedureRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.22.4.14";

        public const string ProcedurePerformedTemplate = "2.16.840.1.113883.10.20.24.3.64";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly AuthorParser authorParser;
        private readonly ResultParser resultParser;

        public ProcedurePerformedParserV2
        (
            ICodeSetService codeSetService,
            ILogger logger
        ) : base(codeSetService, null)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            authorParser = new AuthorParser();
        }

        public override ProcedureRef Parse(XElement element)
        {
            var document = element.Descendants().First();

            var idElement = document.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = document.Element(Hl7V3Namespace + "effectiveTime");
            var authorElement = document.Element(Hl7V3Namespace + "author");
            // ElementNS matches by local name in any namespace and throws if the entry has more
            // than one priorityCode child.
            var priorityCodeElement = document.ElementNS("priorityCode");
            var reasonElement = document.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            var negationInd = (document.Attribute("negationInd"))?.Value;
            // A reason is kept only for negated procedures; an RSON entry on a procedure that was
            // performed is ignored.
            var reasonRef = negationInd == "true" && reasonElement != null ? reasonParser.Parse(reasonElement) : null;
            var deviceElement = document.Descendants(Hl7V3Namespace + "participant").FirstOrDefault(e => e.Attribute("typeCode").Value == "DEV");
            // A DEV participant overrides the procedure's own code: its first nested code becomes
            // ActivityCode, and if it holds no code, ActivityCode is null even when the procedure
            // has one.
            XElement valueElement = deviceElement != null ? deviceElement.Descendants(Hl7V3Namespace + "code").FirstOrDefault() : document.Element(Hl7V3Namespace + "code");
            // Searches entryRelationships at any depth for one containing a templateId with this
            // root, which marks the rank entry.
            var rankElement = document.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Descendants(Hl7V3Namespace + "templateId").FirstOrDefault(a => a.Attribute("root").Value == "2.16.840.1.113883.10.20.24.3.166") != null);
            // Picks the first templateId root that is not Key; roots
            // 2.16.840.1.113883.10.20.22.4.14 then 2.16.840.1.113883.10.20.24.3.64 give the
            // second, and null results if none differs.
            string template = ParseTemplateId(document, Key);
            var (sourceId, ien, fileId) = idElement == null ? (string.Empty, string.Empty, string.Empty) : idParser.Parse(idElement);

            return new ProcedureRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = template,
                Text = document.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement),
                AuthorDate = authorElement == null ? null : authorParser.ParseAuthorDate(authorElement),
                PriorityCode = priorityCodeElement == null ? null : valueParser.Parse(priorityCodeElement),
                Negation = negationInd == "true",
                NegationReason = reasonRef,
                Rank = rankElement == null ? 0 : int.Parse(rankElement.Descendants(Hl7V3Namespace + "value").First().Attribute("value").Value)
            };
        }
    }
}
