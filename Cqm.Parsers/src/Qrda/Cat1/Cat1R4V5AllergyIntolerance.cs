/*
 * Reads two kinds of observations from a section: allergy or intolerance observations marked by
 * VObservationIntoleranceRootId become AllergyIntoleranceRef entries, and adverse events marked by
 * VObservationAdversEventRootId become AdverseEventRef entries. Both take a source id from the id
 * with the fixed root and an effective time from the author through the base class's
 * LoadAuthorTime. Allergies are kept only when their playingEntity code resolves, whereas every
 * adverse event is added to doc.Activities with whatever code it gets. LoadParticipant supplies
 * the adverse event's participant with its type, time and role code.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using System;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4V5AllergyIntolerance : Cat1R4ParserBase
    {
        public Cat1R4V5AllergyIntolerance(ICodeSetService codeSetService) : base(codeSetService) 
            {}

        const string VObservationIntoleranceRootId = "2.16.840.1.113883.10.20.24.3.90";
        const string VObservationAdversEventRootId = "2.16.840.1.113883.10.20.24.3.146";

        /// <summary>
        /// Results go to doc.AllergyIntoleranceActivities, not to doc.Activities.
        /// </summary>
        public void LoadAllergyIntolerance(Cat1RootRef doc, XElement section)
        {
            var observationerance = section.DescendantsNS("observation").Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VObservationIntoleranceRootId));
            foreach (var obs in observationerance)
            {
                var observationAllergyIntolerance = new AllergyIntoleranceRef();
                var id = obs.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                observationAllergyIntolerance.SourceId = id?.Attribute("extension").Value;
                // Requires a templateId other than the intolerance root: Template takes the root
                // of the first such one, and First() throws when there is none.
                observationAllergyIntolerance.Template = obs.ElementsNS("templateId").Where(t => t.Attribute("root").Value != VObservationIntoleranceRootId).First().Attribute("root").Value;

                var author = obs.ElementNS("author");
                observationAllergyIntolerance.EffectiveTime = LoadAuthorTime(author);

                var participation = obs.ElementNS("participant");
                // Each level is checked before descending, so an observation lacking the full
                // participant/participantRole/playingEntity path keeps ActivityCode null and is
                // dropped below.
                if (participation != null && participation.ElementNS("participantRole") != null && participation.ElementNS("participantRole").ElementNS("playingEntity") != null)
                {
                    var code = participation.ElementNS("participantRole").ElementNS("playingEntity").ElementNS("code");
                    observationAllergyIntolerance.ActivityCode = LoadCodeSet(code, null);

                    // add the nonstandard allergy name if anything is here
                    if (participation.ElementNS("participantRole").ElementNS("playingEntity").ElementNS("name") != null)
                    {
                        observationAllergyIntolerance.Text = participation.ElementNS("participantRole").ElementNS("playingEntity").ElementNS("name").Value;
                    }
                }

                // Only allergies whose playingEntity code LoadCodeSet resolves are recorded; the
                // name text alone is not enough.
                if (observationAllergyIntolerance.ActivityCode != null)
                {
                    doc.AllergyIntoleranceActivities.Add(observationAllergyIntolerance);
                }
            }
        }

        public void LoadAdverseEvent(Cat1RootRef doc, XElement section)
        {
            var observationerance = section.DescendantsNS("observation").Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VObservationAdversEventRootId));
            foreach (var obs in observationerance)
            {
                var observationAdverseEvent = new AdverseEventRef();
                var id = obs.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                observationAdverseEvent.SourceId = id?.Attribute("extension").Value;
                // Unlike the allergy loader, Template is fixed to the adverse-event root rather
                // than read from a second templateId.
                observationAdverseEvent.Template = VObservationAdversEventRootId;

                if (obs.ElementNS("text") != null)
                {
                    observationAdverseEvent.Text = obs.ElementNS("text").Value;
                }

                var author = obs.ElementNS("author");
                observationAdverseEvent.EffectiveTime = LoadAuthorTime(author);

                // Only the first entryRelationship is read, and its code comes from the value of
                // the first nested observation, which must exist because First() throws otherwise.
                var entryRelationship = obs.ElementsNS("entryRelationship").FirstOrDefault();
                if (entryRelationship != null)
                {
                    var code = entryRelationship.DescendantsNS("observation").First().ElementNS("value");
                    observationAdverseEvent.ActivityCode = LoadCodeSet(code, null);
                }

                observationAdverseEvent.Participant = LoadParticipant(obs);

                // Added even when ActivityCode is still null, since no resolution check comes
                // before it.
                doc.Activities.Add(observationAdverseEvent);
            }
        }

        /// <summary>
        /// Reads only the first participant child and returns null when there is none; that
        /// participant is expected to carry a typeCode attribute and a participantRole.
        /// </summary>
        public ParticipantRef LoadParticipant(XElement encXml)
        {
            var participant = encXml.ElementNS("participant");
            if (participant == null)
            {
                return null;
            }
            var participantReference = new ParticipantRef();
            participantReference.Type = participant.AttributeNS("typeCode").Value;
            var specificPeriod = participant.ElementNS("time");
            if (specificPeriod != null)
            {
                // A value attribute means a single instant, parsed with the fixed format
                // yyyyMMddHHmmss into Low only, so High stays unset; an eight-digit date-only
                // value makes ParseExact throw FormatException. Without value, the time element
                // goes to LoadDateRange.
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
            var code = participant.ElementNS("participantRole").ElementNS("code");
            participantReference.ActivityCode = LoadCodeSet(code, null);
            return participantReference;
        }
    }
}
