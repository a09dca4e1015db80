/*
 * Turns an encounter recommendation entry into an EncounterRef. It reads id parts, text, code,
 * participants and an RSON reason, which is parsed without any negation check. EffectiveTime comes
 * from effectiveTime when present and otherwise from the author time as a point range. Template is
 * always EncounterRecommendedTemplate, not Key.
 */
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class EncounterRecommendedParserV2 : EventParserBase<EncounterRef>
    {
        public const string Key = "2.16.840.1.113883.10.20.24.3.134";
        /// <summary>
        /// The template written to every result, which differs from the Key value.
        /// </summary>
        private const string EncounterRecommendedTemplate = "2.16.840.1.113883.10.20.24.3.24";

        private readonly ReasonParserV3 reasonParser;
        private readonly ValueParser valueParser;
        private readonly AuthorParser authorParser;
        private readonly ParticipantParser participantParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;

        public EncounterRecommendedParserV2(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, null)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            authorParser = new AuthorParser();
            participantParser = new ParticipantParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
        }

        public override EncounterRef Parse(XElement element)
        {
            // The encounter may sit at any depth, and First throws if none exists.
            var encounterElement = element.Descendants(Hl7V3Namespace + "encounter").First();
            // Only direct children are searched, and each relationship checked must carry
            // typeCode.
            var reasonElement = encounterElement.Elements(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
            // The author is read only when effectiveTime is absent, so such an entry is expected
            // to carry an author time.
            var authorElement = encounterElement.Element(Hl7V3Namespace + "author");
            var effectiveTimeElement = encounterElement.Element(Hl7V3Namespace + "effectiveTime");
            var valueElement = encounterElement.Element(Hl7V3Namespace + "code");
            var participants = encounterElement.Elements(Hl7V3Namespace + "participant");
            var idElement = encounterElement.Element(Hl7V3Namespace + "id");

            string source, ien, fileId;
            if (idElement is not null) (source, ien, fileId) = idParser.Parse(idElement);
            else (source, ien, fileId) = (string.Empty, string.Empty, string.Empty);

            // If the author time is used, Low and High are the same instant; a parsed
            // effectiveTime may instead give an open-ended range.
            var result = new EncounterRef
            {
                SourceId = source,
                IEN = ien,
                FileId = fileId,
                Template = EncounterRecommendedTemplate,
                Text = encounterElement.Element(Hl7V3Namespace + "text")?.Value,
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
                EffectiveTime = effectiveTimeElement == null ? authorParser.Parse(authorElement) : effectiveTimeParser.Parse(effectiveTimeElement),
                ReasonCode = reasonElement == null ? null : reasonParser.Parse(reasonElement),
                Participants = participants.Select(x => participantParser.Parse(x)).ToList()
            };

            return result;
        }
    }
}
