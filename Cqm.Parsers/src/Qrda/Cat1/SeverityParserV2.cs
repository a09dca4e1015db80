/*
 * Maps a severity entryRelationship to a CodeSetRef by taking its first child element and passing
 * that child's value element through ValueParser; no other part of the entry is read.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class SeverityParserV2
    {
        private readonly ICodeSetService codeSetService;
        private readonly ILogger logger;
        private readonly ValueParser valueParser;

        public SeverityParserV2(ICodeSetService codeSetService, ILogger logger)
        {
            this.codeSetService = codeSetService;
            this.logger = logger;
            this.valueParser = new ValueParser(codeSetService, logger);
        }

        public CodeSetRef Parse(XElement element)
        {
            // First throws if the entryRelationship has no child element.
            XElement root = element.Elements().First();
            return valueParser.Parse(root.ElementNS("value"));
        }
    }
}
