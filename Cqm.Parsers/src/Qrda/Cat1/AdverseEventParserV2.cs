/*
 * Builds an AdverseEventRef from a QRDA adverse event entry. It takes the first observation under
 * the given element and reads its id, effective time and first participant. The activity code
 * comes from a value inside an observation nested within that one. Missing pieces become null
 * fields or empty ids.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class AdverseEventParserV2 : EventParserBase<AdverseEventRef>
    {
        /// <summary>
        /// Key and the stored template hold the same id, so the parsed record's Template always
        /// equals Key.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.146";
        public const string AdverseEnevtTemplate = "2.16.840.1.113883.10.20.24.3.146";

        private readonly IdParser idParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly ValueParser valueParser;
        private readonly ParticipantParser participantParser;

        public AdverseEventParserV2(
            ICodeSetService codeSetService,
            ILogger logger) : base(codeSetService, logger)
        {
            idParser = new IdParser();
            effectiveTimeParser = new EffectiveTimeParser();
            valueParser = new ValueParser(codeSetService, logger);
            participantParser = new ParticipantParser(codeSetService, logger);
        }

        public override AdverseEventRef Parse(XElement element)
        {
            // First throws when the element has no observation descendant; the lookups below
            // search every depth under it.
            var document = element.Descendants(Hl7V3Namespace + "observation").First();

            var idElement = document.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = document.Descendants(Hl7V3Namespace + "effectiveTime").FirstOrDefault();
            var participantnElement = document.Descendants(Hl7V3Namespace + "participant").FirstOrDefault();
            // Descendants of document exclude document itself, so this is the first observation
            // nested inside the outer one; its first value, at any depth, supplies ActivityCode.
            var observationElement = document.Descendants(Hl7V3Namespace + "observation").FirstOrDefault();
            var valueElement = observationElement == null ? null : observationElement.Descendants(Hl7V3Namespace + "value").FirstOrDefault();
            // Without an id element all three identifiers are empty strings rather than null.
            var (sourceId, ien, fileId) = idElement == null ? (string.Empty, string.Empty, string.Empty) : idParser.Parse(idElement);

            return new AdverseEventRef
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Template = AdverseEnevtTemplate,
                EffectiveTime = effectiveTimeParser.Parse(effectiveTimeElement),
                Participant = participantnElement == null ? null : participantParser.Parse(participantnElement),
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement),
            };
        }
    }
}
