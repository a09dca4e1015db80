/*
 * Base for QRDA entry parsers that turn one XML element into an EventRef subtype; each subclass
 * implements the typed Parse, and the non-generic interface method forwards to it so callers can
 * hold parsers of mixed types under one interface.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers
{
    public abstract class EventParserBase<T> : IEventParserBase<T>, IEventParserBase where T : EventRef
    {
        protected readonly XNamespace Hl7V3Namespace = "urn:hl7-org:v3";
        protected readonly XNamespace SdtcNamespace = "urn:hl7-org:sdtc";
        protected ICodeSetService CodeSetService;
        protected ILogger Logger;

        protected EventParserBase(ICodeSetService codeSetService, ILogger logger)
        {
            this.CodeSetService = codeSetService;
            this.Logger = logger;
        }

        public abstract T Parse(XElement element);

        protected string ParseTemplateId(XElement element, string parentTemplateId)
        {
            // Returns the root of the first templateId whose root differs from parentTemplateId,
            // or null when every templateId matches it or none exists.
            return element.Elements(Hl7V3Namespace + "templateId").FirstOrDefault(x => x.Attribute("root")?.Value != parentTemplateId)?.Attribute("root").Value;
        }
        
        EventRef IEventParserBase.Parse(XElement element)
        {
            return this.Parse(element);
        }
    }
}
