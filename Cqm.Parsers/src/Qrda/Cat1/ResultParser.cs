/*
 * Converts a result value element into a ResultRef by switching on its type attribute. Coded (CD)
 * values go through ValueParser to get a CodeSetRef, physical quantities keep both value and unit,
 * and strings take the element text. Every other type, listed or not, keeps only the value
 * attribute. The type name is always copied into ResultType.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class ResultParser
    {
        private readonly ICodeSetService codeSetService;
        private readonly ILogger logger;
        private readonly ValueParser valueParser;

        public ResultParser(ICodeSetService codeSetService, ILogger logger)
        {
            this.codeSetService = codeSetService;
            this.logger = logger;
            this.valueParser = new ValueParser(codeSetService, logger);
        }

        public ResultRef Parse(XElement element)
        {
            var type = element.AttributeNS("type").Value;
            string value = null;
            string unit = null;
            CodeSetRef codeSetValue = null;
            switch (type)
            {
                // Example: value="5.2" unit="mg/dL" gives Value "5.2" and Unit "mg/dL"; a missing
                // attribute leaves that field null.
                case "PQ":
                    value = element.Attribute("value") != null ? element.Attribute("value").Value : null;
                    unit = element.Attribute("unit") != null ? element.Attribute("unit").Value : null;
                    break;

                // For CD only Code is filled; Value and Unit stay null.
                case "CD":
                    codeSetValue = valueParser.Parse(element);
                    break;

                // ST takes the element's text content, which also includes the text of any child
                // elements.
                case "ST":
                    value = element.Value;
                    break;

                case "REAL":
                    value = element.Attribute("value") != null ? element.Attribute("value").Value : null;
                    break;

                case "INT":
                    value = element.Attribute("value") != null ? element.Attribute("value").Value : null;
                    break;

                case "TS":
                    value = element.Attribute("value") != null ? element.Attribute("value").Value : null;
                    break;

                // REAL, INT, TS and any unknown type are handled alike and read only the value
                // attribute.
                default:
                    value = element.Attribute("value") != null ? element.Attribute("value").Value : null;
                    break;

            }
            return new ResultRef()
            {
                ResultType = type,
                Value = value,
                Unit = unit,
                Code = codeSetValue
            };
        }
    }
}
