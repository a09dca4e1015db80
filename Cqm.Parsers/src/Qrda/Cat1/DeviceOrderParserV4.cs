/*
 * Builds a ResultActivityRef from a device order entry. Ids, author time and text come from the
 * first supply element, and the code comes from the DEV participant. Negation is read from the
 * entry's first child. Unlike the communication parser, a reason is parsed whenever an RSON
 * entryRelationship is found, whether or not the order is negated. The result carries
 * DeviceOrderTemplate rather than Key.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class DeviceOrderParserV4 : EventParserBase<ResultActivityRef>
    {
        /// <summary>
        /// Registration key used by Cat1R4V8Parser; the template stamped on results is the
        /// different constant below.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.130";
        private const string DeviceOrderTemplate = "2.16.840.1.113883.10.20.24.3.9";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly AuthorParser authorParser;
        private readonly IdParser idParser;

        public DeviceOrderParserV4(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            authorParser = new AuthorParser();
            idParser = new IdParser();
        }

        public override ResultActivityRef Parse(XElement element)
        {
            // The first supply element at any depth in the entry holds the order data.
            var firstElement = element.Descendants(Hl7V3Namespace + "supply").FirstOrDefault();
            var authorElement = firstElement.Element(Hl7V3Namespace + "author");
            var idElement = firstElement.Element(Hl7V3Namespace + "id");
            // negationInd is read from the entry's first child, which need not be the supply
            // element found above.
            var negationInd = element.Descendants().First().Attribute("negationInd")?.Value;
            // An RSON entryRelationship directly under the supply is preferred. Otherwise the
            // first one anywhere in the entry is used, even if it sits outside the supply.
            var reasonEntryRelationship = firstElement.Elements(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON") ?? element.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            // The device code is the first code element inside the first participant whose
            // typeCode is DEV.
            var participant = firstElement?.Elements(Hl7V3Namespace + "participant").FirstOrDefault(e => e.Attribute("typeCode").Value == "DEV");
            var codeElement = participant?.Descendants(Hl7V3Namespace + "code").FirstOrDefault();

            // A missing id gives three empty strings.
            var (sourceId, ien, fileId) = idElement != null ? idParser.Parse(idElement) : (string.Empty, string.Empty, string.Empty);
            
            return new ResultActivityRef()
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                EffectiveTime = authorElement != null ? authorParser.Parse(authorElement) : null,
                Text = firstElement?.Element(Hl7V3Namespace + "text")?.Value,
                Template = DeviceOrderTemplate,
                ActivityCode = codeElement != null ? valueParser.Parse(codeElement) : null,
                Negation = negationInd == "true",
                NegationReason = reasonEntryRelationship != null ? reasonParser.Parse(reasonEntryRelationship) : null
            };
        }
    }
}
