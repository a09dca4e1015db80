/*
 * Builds one ActivityRef for each act in a section that carries the VTransferFromRootId
 * templateId, taking its source id, a time range from the act's first participant and a code from
 * that participant's first participantRole. The code is resolved through LoadCodeSet with the
 * "Transfer of Care" category. An act whose code fails to resolve is skipped, while an act with no
 * code element at all is still added without an ActivityCode.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4Transfer : Cat1R4ParserBase
    {
        public Cat1R4Transfer(ICodeSetService codeSetService) : base(codeSetService) 
            {}
        const string VTransferFromRootId = "2.16.840.1.113883.10.20.24.3.141";

        public void LoadTransferFrom(Cat1RootRef doc, XElement section)
        {
            var acts = section.DescendantsNS("act").Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VTransferFromRootId));
            foreach (var act in acts)
            {
                var transfer = new ActivityRef();
                // SourceId is the extension of the first id at any depth with the fixed root, or
                // null when no such id exists.
                var id = act.DescendantsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                transfer.SourceId = id?.Attribute("extension").Value;
                transfer.Template = VTransferFromRootId;

                var participant = act.DescendantsNS("participant").FirstOrDefault();
                // effectiveTime is preferred and time is the fallback; with neither, EffectiveTime
                // stays unset.
                var timeElement = participant.ElementNS("effectiveTime");
                if (timeElement == null)
                {
                    timeElement = participant.ElementNS("time");
                }
                if (timeElement != null)
                {
                    transfer.EffectiveTime = LoadDateRange(timeElement);
                }

                var participantTemplate = participant.ElementsNS("participantRole").FirstOrDefault();
                var code = participantTemplate.DescendantsNS("code").FirstOrDefault();
                if (code != null)
                {
                    transfer.ActivityCode = LoadCodeSet(code, "Transfer of Care");
                    // continue skips the Add below, so a code that LoadCodeSet cannot resolve
                    // keeps the act out of doc.Activities.
                    if (transfer.ActivityCode == null)
                    {
                        continue;
                    }
                }
                doc.Activities.Add(transfer);
            }
        }
    }
}
