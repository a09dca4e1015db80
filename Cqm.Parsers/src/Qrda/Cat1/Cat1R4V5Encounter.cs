/*
 * Turns encounter entries in an XML section into EncounterRef objects on the Cat1RootRef passed
 * in. LoadEncounters selects encounter elements at any depth that carry template root
 * 2.16.840.1.113883.10.20.22.4.49. For each it fills the id, template, text and a code resolved
 * through the inherited LoadCodeSet. Only when that code resolves does it add time, discharge
 * code, reason, participants from LoadParticipants and nested diagnosis observations.
 * LoadEncounterOrders does the same for root 2.16.840.1.113883.10.20.22.4.40, but reads only code
 * and time. Both append to the same doc.Encounters list, where the entries differ only by their
 * Template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;

namespace Cqm.Parsers.Qrda.Cat1;

/// <summary>
/// The code set service goes to Cat1R4ParserBase, which supplies the LoadCodeSet, LoadDateRange,
/// LoadAuthorTime and LoadReason helpers called below.
/// </summary>
public class Cat1R4V5Encounter(ICodeSetService codeSetService) : Cat1R4ParserBase(codeSetService)
{
    private const string EValue = "value";
    private const string PrincipalDiagnosisCode = "8319008";
    /// <summary>
    /// Template root that marks an observation as a diagnosis to attach to the encounter.
    /// </summary>
    private const string Diagnosis = "2.16.840.1.113883.10.20.22.4.4";

    public void LoadEncounters(Cat1RootRef doc, XElement section)
    {
        // DescendantsNS searches every depth, so encounters nested inside other entries are picked
        // up too; every templateId of a candidate must carry a root attribute, since its Value is
        // read without a null check.
        var encounters = section.DescendantsNS("encounter")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == "2.16.840.1.113883.10.20.22.4.49"));
        foreach (var encXml in encounters)
        {
            var encounter = new EncounterRef { Diagnosis = new List<EncounterDiagnosisRef>() };
            // Only the id whose root is 1.3.6.1.4.1.115 supplies SourceId; an encounter without
            // such an id gets a null SourceId.
            var idElement = encXml.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
            encounter.SourceId = idElement?.Attribute("extension").Value;
            // Template is the first templateId whose root is not the selector root; an encounter
            // carrying only that root makes First() throw InvalidOperationException.
            encounter.Template = encXml.ElementsNS("templateId").Where(t => t.Attribute("root").Value != "2.16.840.1.113883.10.20.22.4.49").First().Attribute("root").Value;
            if (encXml.ElementNS("text") != null) encounter.Text = encXml.ElementNS("text").Value;
            var codeElement = encXml.ElementNS("code");
            // LoadCodeSet is given the "Encounter" category; a null result means the check below
            // drops the encounter and nothing else is read from it.
            encounter.ActivityCode = LoadCodeSet(codeElement, "Encounter");
            if (encounter.ActivityCode != null)
            {
                var etElement = encXml.ElementNS("effectiveTime");
                // Time comes from effectiveTime when present; otherwise the author's time stands
                // in as the encounter time.
                if (etElement != null)
                {
                    encounter.EffectiveTime = LoadDateRange(etElement);
                }
                else
                {
                    var author = encXml.ElementNS("author");
                    encounter.EffectiveTime = LoadAuthorTime(author);
                }

                var dischargeCode = encXml.ElementNS("dischargeDispositionCode");
                if (dischargeCode != null)
                {
                    encounter.DischargeCode = LoadCodeSet(dischargeCode);
                }

                // Only the first entryRelationship with typeCode RSON is read, and every
                // entryRelationship must carry typeCode or this lookup throws. Unlike the
                // intervention loaders, the reason goes into ReasonCode and sets no negation.
                var reason = encXml.ElementsNS("entryRelationship").FirstOrDefault(e => e.Attribute("typeCode").Value == "RSON");
                if (reason != null)
                    encounter.ReasonCode = LoadReason(reason);

                encounter.Participants = LoadParticipants(encXml);

                var principalDiagnosis = encXml.DescendantsNS("observation")
                    .Where(x => x.ElementNS("code") != null && x.ElementNS("code").Attribute("code").Value == PrincipalDiagnosisCode)
                    .FirstOrDefault();
                if (principalDiagnosis != null)
                {
                    var principalDoc = encXml.DescendantsNS("observation")
                        .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == Diagnosis)).FirstOrDefault();

                    var principalEffectiveTime = principalDoc?.ElementNS("effectiveTime");
                    var principalValue = principalDiagnosis.ElementNS(EValue);
                    var principalIdElement = principalDoc?.ElementsNS("id").FirstOrDefault();
                }

                // Each observation at any depth whose templateId, as returned by ElementNS, has
                // the Diagnosis root becomes one EncounterDiagnosisRef in document order.
                foreach (var diagXml in encXml.DescendantsNS("observation")
                    .Where(x => x.ElementNS("templateId") != null && x.ElementNS("templateId").Attribute("root").Value == Diagnosis))
                {
                    var etDiag = diagXml.ElementNS("effectiveTime");
                    var valueDiag = diagXml.ElementNS(EValue);
                    var curDiagIdElement = diagXml.ElementsNS("id").FirstOrDefault();

                    // The diagnosis SourceId is the root of the observation's first id, not an
                    // extension as for the encounter, so each diagnosis observation needs at least
                    // one id element.
                    var diagnosis = new EncounterDiagnosisRef
                    {
                        SourceId = curDiagIdElement.Attribute("root").Value,
                        ActivityCode = LoadCodeSet(valueDiag, "Condition/Diagnosis/Problem"),
                        EffectiveTime = LoadDateRange(etDiag),
                    };

                    encounter.Diagnosis.Add(diagnosis);
                }

                doc.Encounters.Add(encounter);
            }
        }
    }

    /// <summary>
    /// Builds one ParticipantRef per direct participant child of the encounter, in document order,
    /// and returns an empty list when there are none. Template comes from the participant's own
    /// first templateId, else from its participantRole's first templateId, else stays unset. The
    /// activity code always comes from participantRole/code, whichever branch set Template.
    /// </summary>
    public List<ParticipantRef> LoadParticipants(XElement encXml)
    {
        var participants = new List<ParticipantRef>();
        foreach (var curParticipantXml in encXml.ElementsNS("participant"))
        {
            var participant = new ParticipantRef();
            participant.Type = curParticipantXml.AttributeNS("typeCode").Value;
            if (curParticipantXml.ElementsNS("templateId").FirstOrDefault() != null)
            {
                participant.Template = curParticipantXml.ElementsNS("templateId").First().Attribute("root").Value;
            }
            else if (curParticipantXml.ElementNS("participantRole") != null
                    && curParticipantXml.ElementNS("participantRole").ElementsNS("templateId").FirstOrDefault() != null
                    && curParticipantXml.ElementNS("participantRole").ElementsNS("templateId").First().Attribute("root") != null)
            {
                participant.Template = curParticipantXml.ElementNS("participantRole").ElementsNS("templateId").First().Attribute("root").Value; ;
            }

            var timeEl = curParticipantXml.ElementNS("time");
            if (timeEl != null)
            {
                // A time with a value attribute becomes a range with only Low set. The value must
                // be exactly 14 digits in yyyyMMddHHmmss form, so a 12-digit value without seconds
                // throws FormatException. Without a value attribute, the whole time element goes
                // to LoadDateRange.
                var value = timeEl.AttributeNS(EValue);
                if (value != null)
                {
                    // Range participants probably don't occur but we'll support them anyway.
                    participant.EffectiveTime = new DateRangeRef
                    {
                        Low = DateTime.ParseExact(value.Value, "yyyyMMddHHmmss", null)
                    };
                }
                else
                {
                    participant.EffectiveTime = LoadDateRange(curParticipantXml.ElementNS("time"));
                }
            }

            var partCodeElement = curParticipantXml.ElementNS("participantRole").ElementNS("code");
            participant.ActivityCode = LoadCodeSet(partCodeElement);
            participants.Add(participant);
        }

        return participants;
    }

    /// <summary>
    /// Reads ordered encounters with the same id, template, text, code and time rules as
    /// LoadEncounters. It skips discharge, reason, participants and diagnoses, and Diagnosis is not
    /// assigned here.
    /// </summary>
    public void LoadEncounterOrders(Cat1RootRef doc, XElement section)
    {
        var encountersOrdered = section.DescendantsNS("encounter")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == "2.16.840.1.113883.10.20.22.4.40"));
        foreach (var encXml in encountersOrdered)
        {
            var encounterOrder = new EncounterRef();
            var idElement = encXml.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
            encounterOrder.SourceId = idElement?.Attribute("extension").Value;
            encounterOrder.Template = encXml.ElementsNS("templateId").Where(t => t.Attribute("root").Value != "2.16.840.1.113883.10.20.22.4.40").First().Attribute("root").Value;
            if (encXml.ElementNS("text") != null) encounterOrder.Text = encXml.ElementNS("text").Value;
            var codeElement = encXml.ElementNS("code");
            encounterOrder.ActivityCode = LoadCodeSet(codeElement, "Encounter");
            if (encounterOrder.ActivityCode != null)
            {
                var etElement = encXml.ElementNS("effectiveTime");
                if (etElement != null)
                {

                    encounterOrder.EffectiveTime = LoadDateRange(etElement);
                }
                else
                {
                    var author = encXml.ElementNS("author");
                    encounterOrder.EffectiveTime = LoadAuthorTime(author);
                }

                doc.Encounters.Add(encounterOrder);
            }
        }
    }
}
