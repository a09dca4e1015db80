/*
 * Turns a reason entryRelationship into a ReasonRef: it takes the entry's first child element,
 * maps that child's value through ValueParser to a coded reason and, when one exists, parses the
 * first effectiveTime found under it. The helper parsers are built once per instance and reused.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class ReasonParserV3
    {
        private readonly ICodeSetService codeSetService;
        private readonly ILogger logger;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;

        private readonly XNamespace ns = "urn:hl7-org:v3";

        public ReasonParserV3(ICodeSetService codeSetService, ILogger logger)
        {
            this.codeSetService = codeSetService;
            this.logger = logger;
            this.valueParser = new ValueParser(codeSetService, logger);
            this.effectiveTimeParser = new EffectiveTimeParser();
        }

        public ReasonRef Parse(XElement element)
        {
            // First throws if the entryRelationship has no child element; that child is the
            // element holding the reason value.
            XElement root = element.Elements().First();
            // Descendants searches the whole subtree, so the first effectiveTime in document order
            // is taken, and it may sit in a nested entry.
            XElement effectiveTimeElement = root.Descendants(ns + "effectiveTime").FirstOrDefault();
            return new ReasonRef
            {
                ReasonCode = valueParser.Parse(root.ElementNS("value")),
                EffectiveTime = effectiveTimeElement == null ? null : effectiveTimeParser.Parse(effectiveTimeElement)
            };
        }
    }
}
