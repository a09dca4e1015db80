/*
 * Reads three kinds of patient-characteristic observation from anywhere in a section, matching
 * each by a templateId root and setting Template to that root. Tobacco use and death become
 * ActivityRef items in doc.Activities. Payers become PayerRef items in doc.Patient.Payers. Tobacco
 * and payer observations are kept only when the code in their value element resolves. Each matched
 * expired observation is added.
 */
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;


namespace Cqm.Parsers.Qrda.Cat1 {
    public class Cat1R4V5PatientCharacteristic : Cat1R4ParserBase {

        private const string VPatientCharacteristicTobaccoRootId = "2.16.840.1.113883.10.20.22.4.85";
        private const string VPatientCharacteristicPayerRootId = "2.16.840.1.113883.10.20.24.3.55";
        private const string VPatientCharacteristicExpiredRootId = "2.16.840.1.113883.10.20.24.3.54";

        /// <summary>
        /// Tobacco use is coded in the observation's value, not its code. If there is no id with
        /// the matched root, SourceId is null.
        /// </summary>
        public void LoadPatientCharacteristicTobaccos(Cat1RootRef doc, XElement section) {
            // DescendantsNS matches observations nested at any depth in the section, not just
            // direct entries.
            foreach (var entryXml in section.DescendantsNS(Cat1R4Constants.EObservation)
                .Where(e => e.ElementsNS(Cat1R4Constants.ETemplateId).Any(t =>
                    t.Attribute(Cat1R4Constants.ARoot).Value == VPatientCharacteristicTobaccoRootId))) {

                var resultCharacteristic = new ActivityRef();

                var idXml = entryXml.ElementsNS(Cat1R4Constants.EId)
                    .Where(e => e.Attribute(Cat1R4Constants.ARoot).Value == "1.3.6.1.4.1.115").FirstOrDefault();
                resultCharacteristic.SourceId =
                    idXml?.Attribute(Cat1R4Constants.AExtension).Value;
                resultCharacteristic.Template = VPatientCharacteristicTobaccoRootId;

                var textXml = entryXml.ElementNS(Cat1R4Constants.EText);
                // Text is null when the observation has no text element.
                resultCharacteristic.Text = textXml == null ? null : textXml.Value;

                var valueXml = entryXml.ElementNS(Cat1R4Constants.EValue);

                // The payer loader passes the same "Individual Characteristic" argument to
                // LoadCodeSet.
                resultCharacteristic.ActivityCode = LoadCodeSet(valueXml, "Individual Characteristic");

                // A tobacco observation whose value code does not resolve is dropped and gets no
                // effective time.
                if (resultCharacteristic.ActivityCode != null) {

                    var effectiveTimeXml = entryXml.ElementNS(Cat1R4Constants.EEffectiveTime);
                    resultCharacteristic.EffectiveTime = LoadDateRange(effectiveTimeXml);

                    doc.Activities.Add(resultCharacteristic);
                }
            }
        }

        public void LoadPatientCharacteristicPayers(Cat1RootRef doc, XElement section) {
            foreach (var entryXml in section.DescendantsNS(Cat1R4Constants.EObservation)
                .Where(e => e.ElementsNS(Cat1R4Constants.ETemplateId).Any(t =>
                    t.Attribute(Cat1R4Constants.ARoot).Value == VPatientCharacteristicPayerRootId))) {

                var resultPayer = new PayerRef();

                // A payer's SourceId is the root of its first id, not an extension and not
                // filtered by root. The observation must therefore carry an id.
                var idXml = entryXml.ElementsNS(Cat1R4Constants.EId).FirstOrDefault();
                resultPayer.SourceId =
                    idXml.Attribute(Cat1R4Constants.ARoot).Value;
                resultPayer.Template = VPatientCharacteristicPayerRootId;

                var valueXml = entryXml.ElementNS(Cat1R4Constants.EValue);
                resultPayer.ActivityCode = LoadCodeSet(valueXml, "Individual Characteristic");

                if (resultPayer.ActivityCode != null) {

                    var effectiveTimeXml = entryXml.ElementNS(Cat1R4Constants.EEffectiveTime);
                    // effectiveTime is optional for payers; without it EffectiveTime stays unset.
                    if (effectiveTimeXml != null) {
                        resultPayer.EffectiveTime = LoadDateRange(effectiveTimeXml);
                    }
                    // Payers go to the patient's own list rather than doc.Activities.
                    doc.Patient.Payers.Add(resultPayer);
                }
            }
        }

        public void LoadPatientCharacteristicExpired(Cat1RootRef doc, XElement section) {
            foreach (var entryXml in section.DescendantsNS(Cat1R4Constants.EObservation)
                .Where(e => e.ElementsNS(Cat1R4Constants.ETemplateId).Any(t =>
                    t.Attribute(Cat1R4Constants.ARoot).Value == VPatientCharacteristicExpiredRootId))) {

                var resultCharacteristic = new ActivityRef();
                var idXml = entryXml.ElementsNS(Cat1R4Constants.EId)
                    .Where(e => e.Attribute(Cat1R4Constants.ARoot).Value == "1.3.6.1.4.1.115").FirstOrDefault();
                // SourceId is null unless an id with root 1.3.6.1.4.1.115 exists.
                resultCharacteristic.SourceId = idXml?.Attribute(Cat1R4Constants.AExtension).Value;
                resultCharacteristic.Template = VPatientCharacteristicExpiredRootId;
                // No code is read, so an expired observation is added with only SourceId, Template
                // and its date range.
                var effectiveTimeXml = entryXml.ElementNS(Cat1R4Constants.EEffectiveTime);
                resultCharacteristic.EffectiveTime = LoadDateRange(effectiveTimeXml);

                doc.Activities.Add(resultCharacteristic);
            }
        }

        public Cat1R4V5PatientCharacteristic(ICodeSetService codeSetService)
            : base(codeSetService) {
        }
    }
}
