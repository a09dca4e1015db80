/*
 * Turns a laboratory-test-order entry into an OrderActivityRef. The first descendant of the entry
 * is taken as the observation. Its id, code, text, effective time, author and last templateId are
 * each handed to a helper parser that the constructor builds once. A negation reason is parsed
 * only when negationInd is "true" and an RSON entryRelationship is present; otherwise
 * NegationReason stays null. When the observation has no effectiveTime, the author's parsed time
 * is used as EffectiveTime instead.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class LaboratoryTestOrderParserV4 : EventParserBase<OrderActivityRef>
    {
        /// <summary>
        /// Public template root exposed as Key; Parse does not read it and reports the
        /// observation's own last templateId as Template.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.37";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly ResultParser resultParser;
        private readonly AuthorParser authorParser;
        public LaboratoryTestOrderParserV4(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {

            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            resultParser = new ResultParser(codeSetService, logger);
            authorParser = new AuthorParser();
        }
        public override OrderActivityRef Parse(XElement element)
        {
            // First descendant in document order, expected to be the observation; First throws if
            // the entry has no child elements at all.
            var observation = element.Descendants().First();
            var idElement = observation.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = observation.Element(Hl7V3Namespace + "effectiveTime");
            var codeElement = observation.Element(Hl7V3Namespace + "code");
            // Only direct entryRelationship children are searched, and the first with typeCode
            // RSON is used as the reason.
            var reasonElement = observation.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            var negationInd = observation.Attribute("negationInd")?.Value;
            var reason = negationInd == "true" && reasonElement != null ? reasonParser.Parse(reasonElement) : null;
            // When several templateId elements are listed, the root of the last one is the one
            // stored.
            var template = observation.Elements(Hl7V3Namespace + "templateId").LastOrDefault().Attribute("root").Value;

            string sourceId;
            string ien;
            string fileId;

            // A missing id leaves all three identifiers as empty strings rather than null.
            if (idElement != null)
            {
                (sourceId, ien, fileId) = idParser.Parse(idElement);
            }
            else
            {
                fileId = ien = sourceId = string.Empty;
            }

            var authorElement = observation.ElementNS("author");
            // Author time is parsed on every call but only matters as the EffectiveTime fallback
            // when no effectiveTime element exists.
            var authorPeriod = authorParser.Parse(authorElement);



            return new OrderActivityRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = template,
                Text = observation.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = codeElement == null ? null : valueParser.Parse(codeElement),
                EffectiveTime = effectiveTimeElement == null ? authorPeriod : effectiveTimeParser.Parse(effectiveTimeElement),
                Negation = negationInd == "true",
                NegationReason = reason
            };
        }
    }
}
