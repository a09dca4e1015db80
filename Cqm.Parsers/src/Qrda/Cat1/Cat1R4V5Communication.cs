/*
 * Parses communication acts from a section into CommunicationRef entries in doc.Communications;
 * provider-to-patient and provider-to-provider acts are found by their templateId roots and
 * handled by two parallel loaders. Each loader takes the source id, applies the base class's
 * LoadNegation, copies the text, resolves the act code with the "Communication" category and keeps
 * the act only when that code resolves; the author time and remaining details are read only after
 * that check. Provider-to-patient acts can gain a negation reason from a nested observation, and
 * provider-to-provider acts a fulfillment reference id. LoadParticipants turns every participant
 * of an element into a ParticipantRef.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4V5Communication : Cat1R4ParserBase
    {
        public Cat1R4V5Communication(ICodeSetService codeSetService) : base(codeSetService) 
            {}

        const string NegationTemplateId = "2.16.840.1.113883.10.20.24.3.88";
        const string VProviderToPatientRootId = "2.16.840.1.113883.10.20.24.3.3";
        const string VProviderToProviderRootId = "2.16.840.1.113883.10.20.24.3.4";
        public void LoadProviderToPatientCommunications(Cat1RootRef doc, XElement section)
        {
            // The null check on root lets templateId elements without a root attribute fail the
            // match instead of throwing.
            var acts = section.DescendantsNS("act").Where(e => e.ElementsNS("templateId").Any(t => { return t.Attribute("root") != null && t.Attribute("root").Value == VProviderToPatientRootId; }));
            foreach (var act in acts)
            {
                var observation = new CommunicationRef();
                var id = act.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                observation.SourceId = id?.Attribute("extension").Value;
                LoadNegation(act, observation);
                observation.Template = VProviderToPatientRootId;
                if (act.ElementNS("text") != null)
                {
                    observation.Text = act.ElementNS("text").Value;
                }

                var code = act.ElementNS("code");
                // Without a code element, ActivityCode stays null and the act is never added.
                if (code != null)
                {
                    observation.ActivityCode = LoadCodeSet(code, "Communication");
                }

                if (observation.ActivityCode != null)
                {
                    var author = act.ElementNS("author");
                    observation.EffectiveTime = LoadAuthorTime(author);

                    // Only the first entryRelationship is inspected, and it must contain an
                    // observation because First() throws otherwise.
                    var encounterEntry = act.ElementsNS("entryRelationship").FirstOrDefault();
                    if (encounterEntry != null)
                    {
                        var resultObservation = encounterEntry.DescendantsNS("observation").First();
                        var valueElement = resultObservation.ElementNS("value");
                        // The negation reason's time defaults to the author time and is replaced
                        // by the nested observation's effectiveTime range when one is present.
                        var time = observation.EffectiveTime;
                        var timeElement = resultObservation.ElementNS("effectiveTime");
                        if (timeElement != null)
                        {
                            time = LoadDateRange(timeElement);
                        }

                        // A nested observation carrying NegationTemplateId marks the communication
                        // negated and records its value code as the reason; any other nested
                        // observation leaves Negation as it was after LoadNegation.
                        if (resultObservation.ElementsNS("templateId").Any(t => t.Attribute("root").Value == NegationTemplateId))
                        {
                            observation.Negation = true;
                            observation.NegationReason = new Cqm.Models.Qrda.ReasonRef
                            {
                                EffectiveTime = time,
                                ReasonCode = LoadCodeSet(valueElement, null)
                            };
                        }
                    }

                    doc.Communications.Add(observation);
                }
            }
        }

        public void LoadProviderToProviderCommunications(Cat1RootRef doc, XElement section)
        {
            var acts = section.DescendantsNS("act").Where(e => e.ElementsNS("templateId").Any(t => { return t.Attribute("root") != null && t.Attribute("root").Value == VProviderToProviderRootId; }));
            foreach (var act in acts)
            {
                var observation = new CommunicationRef();
                var id = act.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                observation.SourceId = id?.Attribute("extension").Value;
                LoadNegation(act, observation);
                observation.Template = VProviderToProviderRootId;
                if (act.ElementNS("text") != null)
                {
                    observation.Text = act.ElementNS("text").Value;
                }

                var code = act.ElementNS("code");
                // Unlike the provider-to-patient loader, LoadCodeSet is called even when act has
                // no code element.
                observation.ActivityCode = LoadCodeSet(code, "Communication");

                if (observation.ActivityCode != null)
                {
                    var author = act.ElementNS("author");
                    observation.EffectiveTime = LoadAuthorTime(author);
                    // Once inFulfillmentOf1 is present, its actReference, id and extension
                    // attribute are all required, and the extension is copied unchanged.
                    if (act.ElementNS("inFulfillmentOf1") != null)
                    {
                        observation.FullfilmentReferenceId = act.ElementNS("inFulfillmentOf1").ElementNS("actReference").ElementNS("id").Attribute("extension").Value;
                    }
                    doc.Communications.Add(observation);
                }
            }
        }

        /// <summary>
        /// Unlike LoadParticipant in the allergy parser, every participant child is read, and an
        /// element with none yields an empty list rather than null.
        /// </summary>
        public List<ParticipantRef> LoadParticipants(XElement encXml)
        {
            var participantReferences = new List<ParticipantRef>();
            foreach (var participant in encXml.ElementsNS("participant"))
            {
                var participantReference = new ParticipantRef();
                participantReference.Type = participant.AttributeNS("typeCode").Value;
                var specificPeriod = participant.ElementNS("time");
                if (specificPeriod != null)
                {
                    // A value attribute is parsed as one instant with yyyyMMddHHmmss into Low
                    // only; otherwise the time element goes to LoadDateRange for a range.
                    var rangeAttribute = specificPeriod.AttributeNS("value");
                    if (rangeAttribute != null)
                    {
                        participantReference.EffectiveTime = new DateRangeRef() { Low = DateTime.ParseExact(rangeAttribute.Value, "yyyyMMddHHmmss", null) };
                    }
                    else
                    {
                        participantReference.EffectiveTime = LoadDateRange(participant.ElementNS("time"));
                    }
                }
                // Each participant needs a participantRole; its code goes through LoadCodeSet with
                // no category, and the entry is added whatever that call returns.
                var code = participant.ElementNS("participantRole").ElementNS("code");
                participantReference.ActivityCode = LoadCodeSet(code, null);
                participantReferences.Add(participantReference);
            }
            return participantReferences;
        }
    }
}
