/*
 * Loads four kinds of observation entries from a section. Performed observations, performed labs
 * and observation results become ResultActivityRef entries, and observation orders become
 * ActivityRef entries timed by their author. Each loader picks observation elements at any depth
 * whose templateId matches its own root. It reads the source id, template, text and code through
 * the Cat1R4ParserBase helpers, then appends to doc.ResultActivities or doc.Activities. The two
 * performed loaders add an entry only when its code set loads; the order and result loaders add
 * every match.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4V5Observation : Cat1R4ParserBase
    {
        #region Consts

        private const string VObservationPerformedRootId = "2.16.840.1.113883.10.20.22.4.13";
        private const string VObservationPerformedLabRootId = "2.16.840.1.113883.10.20.24.3.38";
        private const string VObservationDiagnosticStudyPerformed = "2.16.840.1.113883.10.20.24.3.18";
        private const string VObservationPhysicalExamPerformed = "2.16.840.1.113883.10.20.24.3.59";
        private const string VObservationOrderRootId = "2.16.840.1.113883.10.20.22.4.44";
        private const string VObservationResultRootId = "2.16.840.1.113883.10.20.22.4.2";

        #endregion Consts

        public void LoadPerformedObservations(Cat1RootRef doc, XElement section)
        {
            var observationPerformedRoots = section.DescendantsNS("observation")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VObservationPerformedRootId));

            foreach (var unit in observationPerformedRoots)
            {
                var resultActivity = new ResultActivityRef();
                // An entry without an id under this root makes actId null and leaves SourceId
                // null.
                var actId = unit.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                resultActivity.SourceId = actId?.Attribute("extension").Value;
                // Template is the first templateId other than the one used for selection; First
                // throws if the element has no other templateId.
                resultActivity.Template = unit.ElementsNS("templateId").Where(t => t.Attribute("root").Value != VObservationPerformedRootId).First().Attribute("root").Value;
                LoadNegation(unit, resultActivity);
                if (unit.ElementNS("text") != null)
                    resultActivity.Text = unit.ElementNS("text").Value;
                var codeXml = unit.ElementNS("code");
                // "Diagnostic Study" is passed as the category only for the diagnostic-study
                // template. Every other template gets "Physical Exam".
                resultActivity.ActivityCode = LoadCodeSet(codeXml, resultActivity.Template == VObservationDiagnosticStudyPerformed ? "Diagnostic Study" : "Physical Exam");
                if (resultActivity.ActivityCode != null)
                {
                    var start = unit.ElementNS("effectiveTime");

                    resultActivity.EffectiveTime = LoadDateRange(start);
                    // All entryRelationship descendants are scanned, nested ones included. Each
                    // REFR one with a value overwrites Result, so the last in document order wins.
                    // Every entryRelationship must carry a typeCode attribute.
                    foreach (var entryRelationship in unit.DescendantsNS("entryRelationship"))
                    {
                        // An entryRelationship holding no observation, or no value, is skipped.
                        var ur = entryRelationship.ElementNS("observation")?.ElementNS("value");

                        var relType = entryRelationship.AttributeNS("typeCode");
                        if (relType.Value == "REFR" && ur != null)
                            resultActivity.Result = LoadValue(ur);

                    }
                    // Falls back to the observation's own value element, which is passed to
                    // LoadValue without a null check.
                    if (resultActivity.Result == null)
                    {
                        var valueXml = unit.ElementNS("value");
                        var res = LoadValue(valueXml);
                        if (res != null)
                            resultActivity.Result = res;
                    }
                    doc.ResultActivities.Add(resultActivity);
                }
            }
        }

        public void LoadPerformedLabs(Cat1RootRef doc, XElement section)
        {
            var observationPerformedRoots = section.DescendantsNS("observation")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VObservationPerformedLabRootId));

            foreach (var unit in observationPerformedRoots)
            {
                var resultActivity = new ResultActivityRef();
                var actId = unit.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                resultActivity.SourceId = actId?.Attribute("extension").Value;
                // Unlike the other loaders, Template is fixed to the lab root rather than taken
                // from a second templateId.
                resultActivity.Template = VObservationPerformedLabRootId;
                LoadNegation(unit, resultActivity);
                if (unit.ElementNS("text") != null)
                    resultActivity.Text = unit.ElementNS("text").Value;
                var codeXml = unit.ElementNS("code");
                resultActivity.ActivityCode = LoadCodeSet(codeXml, "Laboratory Test");
                if (resultActivity.ActivityCode != null)
                {
                    var start = unit.ElementNS("effectiveTime");
                    resultActivity.EffectiveTime = LoadDateRange(start);
                    foreach (var entryRelationship in unit.DescendantsNS("entryRelationship"))
                    {
                        var ur = entryRelationship.ElementNS("observation")?.ElementNS("value");

                        var relType = entryRelationship.AttributeNS("typeCode");
                        if (relType.Value == "REFR" && ur != null)
                            resultActivity.Result = LoadValue(ur);

                    }
                    // Here the fallback is guarded: a missing value element leaves Result null. A
                    // loaded value is kept only if it produced a Code or a Value, so a CD whose
                    // code set loads as null, or an unhandled type, is dropped.
                    if (resultActivity.Result == null)
                    {
                        var valueXml = unit.ElementNS("value");
                        if (valueXml != null)
                        {
                            var res = LoadValue(valueXml);
                            if (res != null && (res.Code != null || res.Value != null))
                                resultActivity.Result = res;
                        }
                    }
                    doc.ResultActivities.Add(resultActivity);
                }
            }
        }
        public Cat1R4V5Observation(ICodeSetService codeSetService) : base(codeSetService) { }
        /// <summary>
        /// No negation is read and no code filter applies, so every matching order is added, even
        /// one with a null ActivityCode.
        /// </summary>
        public void LoadObservationOrders(Cat1RootRef doc, XElement section)
        {
            var observationOrderRoots = section.DescendantsNS("observation")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VObservationOrderRootId));

            foreach (var unit in observationOrderRoots)
            {
                var activity = new ActivityRef();
                var actId = unit.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                activity.SourceId = actId?.Attribute("extension").Value;
                activity.Template = unit.ElementsNS("templateId").Where(t => t.Attribute("root").Value != VObservationOrderRootId).First().Attribute("root").Value;
                if (unit.ElementNS("text") != null)
                    activity.Text = unit.ElementNS("text").Value;
                var codeXml = unit.ElementNS("code");
                activity.ActivityCode = LoadCodeSet(codeXml, null);
                var authorXml = unit.ElementNS("author");
                // The order's time is the author time, a range whose Low and High are equal; the
                // author element is passed on with no null check.
                activity.EffectiveTime = LoadAuthorTime(authorXml);
                doc.Activities.Add(activity);
            }
        }
        /// <summary>
        /// Every matching result is added. Code, effectiveTime and value are read without filtering
        /// or null checks, so effectiveTime and value are expected to be present.
        /// </summary>
        public void LoadObservationResults(Cat1RootRef doc, XElement section)
        {
            var observationResultRoots = section.DescendantsNS("observation")
            .Where(e => e.ElementsNS("templateId").Any(t => t.Attribute("root").Value == VObservationResultRootId));

            foreach (var unit in observationResultRoots)
            {
                var resultActivity = new ResultActivityRef();
                var actId = unit.ElementsNS("id").Where(e => e.Attribute("root").Value == "1.3.6.1.4.1.115").FirstOrDefault();
                resultActivity.SourceId = actId?.Attribute("extension").Value;
                resultActivity.Template = unit.ElementsNS("templateId").Where(t => t.Attribute("root").Value != VObservationResultRootId).First().Attribute("root").Value;
                LoadNegation(unit, resultActivity);
                if (unit.ElementNS("text") != null)
                    resultActivity.Text = unit.ElementNS("text").Value;
                var codeXml = unit.ElementNS("code");
                resultActivity.ActivityCode = LoadCodeSet(codeXml, null);
                var start = unit.ElementNS("effectiveTime");
                resultActivity.EffectiveTime = LoadDateRange(start);
                var valueXml = unit.ElementNS("value");
                resultActivity.Result = LoadValue(valueXml);
                doc.ResultActivities.Add(resultActivity);
            }
        }
    }
}
