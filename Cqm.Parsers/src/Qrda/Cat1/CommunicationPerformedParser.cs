/*
 * Turns a communication entry into a CommunicationRef, reading everything from the entry's first
 * child element. The code comes from the value under the REFR entryRelationship and the time comes
 * from the author element. The fulfilment reference comes from the sdtc inFulfillmentOf1 id. A
 * negation reason is parsed only when the act is negated. The helper parsers are created once per
 * instance and reused for every entry.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class CommunicationPerformedParser : EventParserBase<CommunicationRef>
    {
        /// <summary>
        /// Registration key; Cat1R4V8Parser registers this parser under the same string, which is
        /// also stamped as the record's template.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.156";

        public const string CommunicationPerformedTemplate = "2.16.840.1.113883.10.20.24.3.156";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly AuthorParser authorParser;
        private readonly IdParser idParser;

        public CommunicationPerformedParser(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger) 
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            authorParser = new AuthorParser();
            idParser = new IdParser();
        }

        public override CommunicationRef Parse(XElement element)
        {
            var communicationActElement = element.Descendants().First();
            var idElement = communicationActElement.Element(Hl7V3Namespace + "id");
            var authorElement = communicationActElement.Element(Hl7V3Namespace + "author");
            // Takes the first REFR entryRelationship directly under the act, then the first value
            // element anywhere inside it; the result is null when either is absent.
            var valueElement = communicationActElement.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "REFR")?.Descendants(Hl7V3Namespace + "value").FirstOrDefault();
            var reasonEntryRelationship = communicationActElement.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            var negationInd = communicationActElement.Attribute("negationInd")?.Value;
            // A reason is kept only when negationInd is exactly "true" and an RSON
            // entryRelationship exists. With negationInd "false" or absent, any RSON reason is
            // ignored.
            var reason = negationInd == "true" && reasonEntryRelationship != null ? reasonParser.Parse(reasonEntryRelationship) : null;
            var fullfillmentElement = communicationActElement.Element(SdtcNamespace + "inFulfillmentOf1")?.Descendants(SdtcNamespace + "id").FirstOrDefault();

            // Without an id element, the three identifiers default to empty strings.
            var (sourceId, ien, fileId) = idElement != null ? idParser.Parse(idElement) : (string.Empty, string.Empty, string.Empty);

            // EffectiveTime is taken from the author element rather than from an effectiveTime
            // element. Only the SourceId part of the fulfilment id tuple is kept.
            return new CommunicationRef()
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Text = communicationActElement.Element(Hl7V3Namespace + "text")?.Value,
                Template = CommunicationPerformedTemplate,
                ActivityCode = valueElement != null ? valueParser.Parse(valueElement) : null,
                EffectiveTime = authorElement != null ? authorParser.Parse(authorElement) : null,
                Negation = negationInd == "true",
                NegationReason = reason,
                FullfilmentReferenceId = fullfillmentElement != null ? idParser.Parse(fullfillmentElement).SourceId : null
            };
        }
    }
}
