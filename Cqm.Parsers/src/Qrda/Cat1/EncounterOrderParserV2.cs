/*
 * Turns an encounter order entry into an EncounterRef. The first encounter element supplies the id
 * parts, text and code, plus a reason whenever an RSON relationship exists, with no negation
 * check. Its participants are parsed one by one. The time comes only from the author element, as a
 * point range, and Template is always EncounterOrderTemplate rather than Key.
 */
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class EncounterOrderParserV2 : EventParserBase<EncounterRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.24.3.132";
        /// <summary>
        /// The template stored on every result, which differs from the Key value.
        /// </summary>
        private const string EncounterOrderTemplate = "2.16.840.1.113883.10.20.24.3.22";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly AuthorParser authorParser;
        private readonly ParticipantParser participantParser;
        private readonly IdParser idParser;

        public EncounterOrderParserV2(ICodeSetService codeSetService, ILogger logger)
            : base(codeSetService, null)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            authorParser = new AuthorParser();
            participantParser = new ParticipantParser(codeSetService, logger);
            idParser = new IdParser();
        }

        public override EncounterRef Parse(XElement element)
        {
            // The encounter may sit at any depth, and First throws if none exists.
            var encounterElement = element.Descendants(Hl7V3Namespace + "encounter").First();
            var idElement = encounterElement.Element(Hl7V3Namespace + "id");
            // Only direct children are searched, and each relationship checked must carry
            // typeCode.
            var reasonElement = encounterElement.Elements(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            // With no author, EffectiveTime stays null; an encounter order has no effectiveTime
            // fallback here.
            var authorElement = encounterElement.Element(Hl7V3Namespace + "author");
            var valueElement = encounterElement.Element(Hl7V3Namespace + "code");
            // This query runs lazily and is only enumerated by the Select when the result is
            // built.
            var participants = encounterElement.Elements(Hl7V3Namespace + "participant");

            string source, ien, fileId;
            if (idElement is not null) (source, ien, fileId) = idParser.Parse(idElement);
            else (source, ien, fileId) = (string.Empty, string.Empty, string.Empty);

            // The text element is optional, as in the diagnostic study parsers.
            var result = new EncounterRef
            {
                SourceId = source,
                IEN = ien,
                FileId = fileId,
                Template = EncounterOrderTemplate,
                Text = encounterElement.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
                EffectiveTime = authorElement == null ? null : authorParser.Parse(authorElement),
                ReasonCode = reasonElement == null ? null : reasonParser.Parse(reasonElement),
                Participants = participants.Select(x => participantParser.Parse(x)).ToList()
            };

            return result;
        }
    }
}
