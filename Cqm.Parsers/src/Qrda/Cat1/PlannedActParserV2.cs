/*
 * Produces a ResultActivityRef for a planned-act entry, taking the entry's first descendant as the
 * act. That act supplies the id, code, text, negation indicator and reason. Template comes from
 * the base class's ParseTemplateId, which is given Key. No effectiveTime element is read:
 * EffectiveTime is the author's parsed time, or null when there is no author.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class PlannedActParserV2 : EventParserBase<ResultActivityRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.22.4.39";

        public const string InterventionOrderTemplate = "2.16.840.1.113883.10.20.24.3.31";
        public const string InterventionRecommendedTemplate = "2.16.840.1.113883.10.20.24.3.33";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly AuthorParser authorParser;
        private readonly IdParser idParser;

        public PlannedActParserV2(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {

            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            authorParser = new AuthorParser();
            idParser = new IdParser();
        }
        public override ResultActivityRef Parse(XElement element)
        {
            // First descendant in document order; First throws if the entry has no child elements.
            var plannedActSemanticsElement = element.Descendants().First();
            var idElement = plannedActSemanticsElement.Element(Hl7V3Namespace + "id");
            var authorElement = plannedActSemanticsElement.Element(Hl7V3Namespace + "author");
            var reasonElement = plannedActSemanticsElement.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            var negationInd = plannedActSemanticsElement.Attribute("negationInd")?.Value;
            // Unlike in the physical exam and laboratory order parsers, the reason is parsed
            // whenever a direct RSON relationship exists, regardless of negationInd.
            var reason = reasonElement != null ? reasonParser.Parse(reasonElement) : null;
            var code = plannedActSemanticsElement.Element(Hl7V3Namespace + "code");

            // Key is handed to the base helper, and the value stored as Template is whatever that
            // helper returns.
            var template = ParseTemplateId(plannedActSemanticsElement, Key);

            string sourceId;
            string ien;
            string fileId;

            // A missing id gives empty strings for all three identifiers.
            if (idElement != null)
            {
                (sourceId, ien, fileId) = idParser.Parse(idElement);
            }
            else
            {
                fileId = ien = sourceId = string.Empty;
            }

            // EffectiveTime is taken from the author element because this parser reads no
            // effectiveTime, so an act without an author has a null EffectiveTime.
            return new ResultActivityRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = template,
                Text = plannedActSemanticsElement.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = code == null ? null : valueParser.Parse(code),
                EffectiveTime = authorElement == null ? null : authorParser.Parse(authorElement),
                Negation = negationInd == "true",
                NegationReason = reason
            };
        }
    }
}
