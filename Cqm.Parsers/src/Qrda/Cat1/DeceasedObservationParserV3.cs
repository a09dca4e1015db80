/*
 * Maps a deceased observation entry to an ActivityRef holding ids, text, effective time and the
 * code from the observation's value element. Any optional part is left null when its element is
 * missing. The record is stamped with a template root that differs from the key the parser is
 * registered under.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class DeceasedObservationParserV3 : EventParserBase<ActivityRef>
    {
        /// <summary>
        /// Key under which Cat1R4V8Parser registers this parser; it differs from the template
        /// stamped on the result.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.22.4.79";

        /// <summary>
        /// Template written to every ActivityRef this parser returns, so downstream code sees this
        /// root rather than Key.
        /// </summary>
        public const string CharactaristicExpiredTemplate = "2.16.840.1.113883.10.20.24.3.54";
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly ValueParser valueParser;

        public DeceasedObservationParserV3(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            valueParser = new ValueParser(codeSetService, logger);
        }

        public override ActivityRef Parse(XElement element)
        {
            // The entry's first descendant is taken as the observation. Its id, effectiveTime,
            // value and text are read only as direct children.
            var observationElement = element.Descendants().First();
            var idElement = observationElement.Element(Hl7V3Namespace + "id");
            var effectiveTimeElement = observationElement.Element(Hl7V3Namespace + "effectiveTime");

            // A missing id gives three empty strings.
            var (sourceId, ien, fileId) = idElement != null ? idParser.Parse(idElement) : (string.Empty, string.Empty, string.Empty);
            var valueElement = observationElement.Element(Hl7V3Namespace + "value");
            return new ActivityRef()
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Text = observationElement.Element(Hl7V3Namespace + "text")?.Value,
                Template = CharactaristicExpiredTemplate,
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement),
                ActivityCode = valueElement == null ? null : valueParser.Parse(valueElement)
            };
        }
    }
}
