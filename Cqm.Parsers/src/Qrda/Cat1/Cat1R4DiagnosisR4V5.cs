/*
 * Loads diagnosis entries from a QRDA section into doc.Diagnosis. LoadDiagnosis walks each act
 * carrying the problem template and reads the observation under its first entryRelationship. It
 * builds a DiagnosisRef from the value's code and original text, the id root and the effective
 * time range. It adds severity and target site when present. IfExists keeps an item out when an
 * equal diagnosis is already in the list, including one added by an earlier call on the same doc.
 */
using System.Xml.Linq;

using Cqm.Models.Qrda;
using Cqm.Services;
using static Cqm.Parsers.Qrda.Cat1.Cat1R4Constants;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4DiagnosisR4V5 : Cat1R4ParserBase
    {
        private const string VObservationProblemRootId = "2.16.840.1.113883.10.20.22.4.3";
        private const string SeverityTemplateId = "2.16.840.1.113883.10.20.22.4.8";

        public Cat1R4DiagnosisR4V5(ICodeSetService codeSetService) : base(codeSetService) { }

        public void LoadDiagnosis(Cat1RootRef doc, XElement section)
        {
            foreach (var act in section.DescendantActs(VObservationProblemRootId))
            {
                // Only the first entryRelationship and its first observation are read, so any
                // later observations in the act are ignored.
                var observationElement = act.ElementEntryRelationship().ElementObservation();
                var valueElement = observationElement.ElementValue();

                // The template comes from the act's own templateId attribute, and the source id
                // from the observation's id root.
                var item = new DiagnosisRef()
                {
                    Template = act.AttributeTemplate(VObservationProblemRootId).Value,
                    SourceId = observationElement.AttributeIdRoot()?.Value,
                    Text = valueElement?.ElementOriginalText()?.Value,
                    ActivityCode = LoadCodeSet(valueElement),
                    EffectiveTime = LoadDateRange(observationElement.ElementEffectiveTime()),
                };

                if (observationElement.ElementEntryRelationship() != null)
                {
                    // The severity observation is searched at any depth under the first nested
                    // entryRelationship, and only the first match is used.
                    var severityElement = observationElement.ElementEntryRelationship().DescendantObservation(SeverityTemplateId).FirstOrDefault();

                    if (severityElement != null)
                    {
                        item.SeverityCode = LoadCodeSet(severityElement.ElementValue());
                    }
                }

                if (observationElement.ElementTargetSiteCode() != null)
                {
                    item.TargetSiteCode = LoadCodeSet(observationElement.ElementTargetSiteCode());
                }

                // The comparison runs against everything already in doc.Diagnosis, so repeating
                // entries within one section or across sections are added once.
                if (!IfExists(doc, item))
                {
                    doc.Diagnosis.Add(item);
                }
            }
        }

        private bool IfExists(Cat1RootRef doc, DiagnosisRef diagnosisItem)
        {
            // When both codes are present, ActivityCode is compared by its Code string, and
            // otherwise with ==, so two null codes count as equal. Severity, template and both
            // date bounds must match too. Example: an existing item with code "X", template T, Low
            // L and no High matches a new one with the same values, so the new one is skipped.
            return doc.Diagnosis.Any(d =>
            {
                if (diagnosisItem.ActivityCode != null && d.ActivityCode != null)
                {
                    return d.ActivityCode.Code == diagnosisItem.ActivityCode.Code
                    && d.SeverityCode == diagnosisItem.SeverityCode
                    && d.Template == diagnosisItem.Template
                    && d.EffectiveTime.Low == diagnosisItem.EffectiveTime.Low
                    && (d.EffectiveTime.High.HasValue ? d.EffectiveTime.High.Value : d.EffectiveTime.High) == (diagnosisItem.EffectiveTime.High.HasValue ? diagnosisItem.EffectiveTime.High.Value : diagnosisItem.EffectiveTime.High);
                }
                else
                {
                    return d.ActivityCode == diagnosisItem.ActivityCode
                        && d.SeverityCode == diagnosisItem.SeverityCode
                        && d.Template == diagnosisItem.Template
                        && d.EffectiveTime.Low == diagnosisItem.EffectiveTime.Low
                        && d.EffectiveTime.High == diagnosisItem.EffectiveTime.High;
                }
            });
        }
    }
}
