/*
 * Converts an HL7 participant element into a ParticipantRef holding its typeCode, a template root,
 * an optional time and the code of its participantRole. The template comes from the participant's
 * own first templateId, or else from participantRole's first templateId when that one has a root
 * attribute. If neither is found, Template is left unset.
 */
using Cqm.Models.Qrda;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Xml.Linq;
using Cqm.Services;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class ParticipantParser
    {
        private readonly ILogger logger;

        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        public ParticipantParser(ICodeSetService codeSetService, ILogger logger)
        {
            this.logger = logger;

            valueParser = new ValueParser(codeSetService, logger);
            effectiveTimeParser = new EffectiveTimeParser();
        }

        public ParticipantRef Parse(XElement element)
        {
            // Type is filled from the participant's typeCode attribute when the object is created;
            // the other properties are set step by step below.
            var participantRef = new ParticipantRef
            {
                Type = element.AttributeNS("typeCode").Value
            };

            // The participant's own templateId is checked first, so it wins when both it and
            // participantRole carry one.
            if (element.ElementsNS("templateId").FirstOrDefault() != null)
            {
                participantRef.Template = element.ElementsNS("templateId").First().Attribute("root").Value;
            }
            else if (element.ElementNS("participantRole") != null && element.ElementNS("participantRole").ElementsNS("templateId").FirstOrDefault() != null && element.ElementNS("participantRole").ElementsNS("templateId").First().Attribute("root") != null)
            {
                participantRef.Template = element.ElementNS("participantRole").ElementsNS("templateId").First().Attribute("root").Value;
            }

            // The time child is optional; without it, EffectiveTime keeps its default value.
            var effectiveTimeElement = element.ElementNS("time");

            if (effectiveTimeElement != null)
            {
                participantRef.EffectiveTime = effectiveTimeParser.Parse(effectiveTimeElement);
            }

            // The activity code is read from participantRole/code, which, unlike time and
            // templateId, is looked up with no presence check.
            participantRef.ActivityCode = valueParser.Parse(element.ElementNS("participantRole").ElementNS("code"));

            return participantRef;
        }

    }
}
