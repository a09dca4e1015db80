/*
 * Converts a diagnosis entry into a DiagnosisRef. The data is read from the first observation
 * nested inside the entry's first child. That observation's RSON and REFR entryRelationships
 * become the reason and the severity. Its target site, value and effectiveTime fill the site code,
 * activity code and time, and its author supplies the author date. Helper parsers are created once
 * per instance and reused for every entry.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class DiagnosisParserV3 : EventParserBase<DiagnosisRef>
    {
        /// <summary>
        /// Registration key; it is also stamped as the template of every DiagnosisRef returned.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.24.3.137";
 
        public const string DiagnosisConcernActTemplate = "2.16.840.1.113883.10.20.24.3.137";

        private readonly ReasonParserV3 reasonParser;
        private readonly SeverityParserV2 severityParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly IdParser idParser;
        private readonly AuthorParser authorParser;

        public DiagnosisParserV3(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {
            reasonParser = new ReasonParserV3(codeSetService, logger);
            severityParser = new SeverityParserV2(codeSetService, logger);
            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
            idParser = new IdParser();
            authorParser = new AuthorParser();
        }


        public override DiagnosisRef Parse(XElement element)
        {
            // The observation is the first observation element nested within the entry's first
            // child, not that child itself.
            var observation = element.Descendants().First().Descendants(Hl7V3Namespace + "observation").First();

            var idRoot = observation.Element(Hl7V3Namespace + "id");
            // These searches cover all descendants in document order, so an element inside a
            // nested entryRelationship can be picked when the observation has none of its own.
            // RSON supplies the reason and REFR supplies the severity.
            var reason = observation.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(x => x.Attribute("typeCode")?.Value == "RSON");
            var severity = observation.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(x => x.Attribute("typeCode")?.Value == "REFR");
            var bodySiteCode = observation.Descendants(Hl7V3Namespace + "targetSiteCode").FirstOrDefault();
            // The first value descendant becomes ActivityCode, and the first effectiveTime
            // descendant becomes EffectiveTime.
            var activityCodeElement = observation.Descendants(Hl7V3Namespace + "value").FirstOrDefault();
            var effectiveTimeElement = observation.Descendants(Hl7V3Namespace + "effectiveTime").FirstOrDefault();

            // A missing id gives three empty strings.
            var (sourceId, ien, fileId) = idRoot != null ? idParser.Parse(idRoot) : (string.Empty, string.Empty, string.Empty);

            // The author is read only as a direct child. It fills AuthorDate through
            // ParseAuthorDate rather than EffectiveTime.
            var authorElement = observation.Element(Hl7V3Namespace + "author");

            var diagnosisRef = new DiagnosisRef()
            {
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                Reason = reason == null ? null : reasonParser.Parse(reason),
                SeverityCode = severity == null ? null : severityParser.Parse(severity),
                TargetSiteCode = bodySiteCode == null ? null : valueParser.Parse(bodySiteCode),
                ActivityCode = valueParser.Parse(activityCodeElement),
                EffectiveTime = effectiveTimeParser.Parse(effectiveTimeElement),
                Text = observation.Element(Hl7V3Namespace + "text")?.Value,
                Template = DiagnosisConcernActTemplate,
                AuthorDate = authorElement != null ? authorParser.ParseAuthorDate(authorElement) : null
            };

            return diagnosisRef;
        }

        public void LoadDiagnosis(Cat1RootRef doc, XElement section)
        {
        }
    }
}
