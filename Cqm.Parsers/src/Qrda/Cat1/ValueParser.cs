/*
 * Turns a coded XML element into a CodeSetRef and adds, from ICodeSetService, the value sets and
 * the name found for that code. Elements with a nullFlavor skip the lookup entirely.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;
using Cqm.Models.Vsac;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class ValueParser
    {
        private readonly ICodeSetService codeSetService;
        private readonly ILogger logger;

        public ValueParser(ICodeSetService codeSetService, ILogger logger)
        {
            this.codeSetService = codeSetService;
            this.logger = logger;
        }

        public CodeSetRef Parse(XElement element)
        {

            CodeSetRef entry = null;
            // With a nullFlavor the result is null unless a valueSet attribute is present; in that
            // case a CodeSetRef carries only that value set and no code.
            if (element.AttributeNS("nullFlavor") != null)
            {
                if (element.AttributeNS("valueSet") != null)
                {
                    entry = new CodeSetRef();
                    entry.ValueSets.Add(element.AttributeNS("valueSet").Value);
                }
                return entry;
            }

            entry = new CodeSetRef()
            {
                Code = element.Attribute("code")?.Value,
                CodeSystem = element.Attribute("codeSystem")?.Value,
                CodeSystemName = element.Attribute("codeSystemName")?.Value,
            };

            // The lookup uses the code and the code system together. When the service finds
            // nothing, the entry keeps only the attributes read above, with no value sets or name
            // added. Example: code "1234" in a system the service does not know yields Code and
            // CodeSystem set and nothing in ValueSets.
            CodeRootRef codeset = codeSetService.GetCodeSetByCode(entry.Code, codeSystems: entry.CodeSystem);
            if (codeset != null)
            {
                entry.ValueSets.AddRange(codeset.ValueSets);
                entry.Name = codeset.Name;
            }

            return entry;
        }
    }
}
