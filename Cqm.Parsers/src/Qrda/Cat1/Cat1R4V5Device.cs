/*
 * Loads device order entries into doc.ResultActivities. LoadDeviceOrderd picks acts whose
 * templateId root is the device order act id and uses the first supply beneath each. It records
 * the supply's author time, text, DEV participant code and any RSON reason. It labels the item
 * with the device ordered activity template.
 */
using System.Xml.Linq;

using Cqm.Models.Qrda;
using Cqm.Services;
using static Cqm.Parsers.Qrda.Cat1.Cat1R4Constants;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4V5Device : Cat1R4ParserBase
    {
        private const string _vDeviceAppliedActivityRootId = "2.16.840.1.113883.10.20.24.3.7";
        private const string _vDeviceOrderedActivityRootId = "2.16.840.1.113883.10.20.24.3.9";
        private const string _vDeviceOrderActRootId = "2.16.840.1.113883.10.20.24.3.130";

        public Cat1R4V5Device(ICodeSetService codesetService) : base(codesetService) { }

        public void LoadDeviceOrderd(Cat1RootRef doc, XElement section)
        {
            var items = section.DescendantsNS(EAct).Where(e =>
                e.ElementsNS(ETemplateId).Any(t =>
                    t.Attribute(ARoot) != null && t.Attribute(ARoot).Value == _vDeviceOrderActRootId));

            foreach (var item in items)
            {
                // An act with no supply beneath it is skipped entirely.
                var supply = item.DescendantsNS(Supply).FirstOrDefault();

                if (supply == null)
                    continue;

                var resultItem = new ResultActivityRef();
                // Takes the id with the IdRoot root; when none exists, SourceId is null. An id with
                // no root attribute throws.
                var id = item.ElementsNS(EId).Where(e => e.Attribute(ARoot).Value == IdRoot).FirstOrDefault();

                resultItem.SourceId = id?.Attribute(AExtension).Value;
                // The stored template is the ordered-activity id, not the order-act id that
                // matched the filter.
                resultItem.Template = _vDeviceOrderedActivityRootId;

                var authorElement = supply.ElementNS(EAuthor);

                // The effective time comes from the author element, not from an effectiveTime
                // element.
                resultItem.EffectiveTime = LoadAuthorTime(authorElement);
                resultItem.Text = supply.ElementNS(EText).Value;

                // This expects a DEV participant. If none exists, participant is null and the next
                // call throws.
                var participant = supply.ElementsNS(EParticipant).FirstOrDefault(e => e.Attribute(ATypeCode).Value == VDev);
                var codeElement = participant.DescendantsNS(ECode).FirstOrDefault();

                // When there is no code element, ActivityCode stays unset and the item is still
                // added. When LoadCodeSet returns null, the whole act is dropped.
                if (codeElement != null)
                {
                    resultItem.ActivityCode = LoadCodeSet(codeElement, QdmDevice);
                    if (resultItem.ActivityCode == null)
                        continue;
                }

                // Only direct entryRelationship children of supply are checked, and any RSON one
                // sets Negation to true.
                var negReasonElement = supply.ElementsNS(EEntryRelationship).FirstOrDefault(e => e.Attribute(ATypeCode).Value == VRson);

                if (negReasonElement != null)
                {
                    resultItem.Negation = true;
                    resultItem.NegationReason = LoadReason(negReasonElement);
                }

                doc.ResultActivities.Add(resultItem);
            }
        }
    }
}
