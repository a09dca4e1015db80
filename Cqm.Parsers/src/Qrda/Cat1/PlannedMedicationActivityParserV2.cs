/*
 * Builds a MedicationRef from a planned medication entry. It works from the first
 * substanceAdministration under the element it is given, collects the parts it needs and passes
 * each one to a helper parser. The helpers are created once in the constructor and reused on every
 * call, so one instance can parse many entries. Optional parts that are missing become null in the
 * result, and a missing id becomes three empty strings.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class PlannedMedicationActivityParserV2 : EventParserBase<MedicationRef>
    {
        /// <summary>
        /// Template id passed to ParseTemplateId for the substanceAdministration.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.22.4.42";
        /// <summary>
        /// Compared with each supply's templateId root; the first supply that matches supplies the
        /// Supply field from its quantity value.
        /// </summary>
        public const string SupplyKey = "2.16.840.1.113883.10.20.24.3.99";
        /// <summary>
        /// Matched the same way as SupplyKey, but the matching supply fills DaysSupply instead.
        /// </summary>
        public const string DaysSuppliedKey = "2.16.840.1.113883.10.20.24.3.157";

        private readonly IdParser idParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly PeriodParser periodParser;
        private readonly ReasonParserV3 reasonParserV3;
        private readonly AuthorParser authorParser;

        /// <summary>
        /// Namespace of the xsi:type attribute, used to tell interval (IVL_TS) effectiveTime
        /// elements from periodic (PIVL_TS) ones.
        /// </summary>
        protected readonly XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

        public PlannedMedicationActivityParserV2(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {
            this.idParser = new IdParser();
            this.valueParser = new ValueParser(codeSetService, null);
            this.effectiveTimeParser = new EffectiveTimeParser();
            this.reasonParserV3 = new ReasonParserV3(codeSetService, logger);
            this.periodParser = new PeriodParser();
            this.authorParser = new AuthorParser();
        }

        public override MedicationRef Parse(XElement xElement)
        {
            // First throws if the element holds no substanceAdministration; every later lookup
            // searches only inside this one.
            XElement requestedElement = xElement.Descendants(Hl7V3Namespace + "substanceAdministration").First();
            var template = ParseTemplateId(requestedElement, Key);

            // First also throws when there is no consumable; only a missing code inside it gives
            // null.
            var value = requestedElement.Descendants(Hl7V3Namespace + "consumable").First().Descendants(Hl7V3Namespace + "code").FirstOrDefault();
            XElement authorElement = requestedElement.Element(Hl7V3Namespace + "author");

            //Parse Effective Time 
            var eff = requestedElement.Descendants(Hl7V3Namespace + "effectiveTime").FirstOrDefault(x => x.Attribute(xsi + "type")?.Value == "IVL_TS");
            // When no effectiveTime is typed IVL_TS, the fallback takes the first one not typed
            // PIVL_TS, and that includes an effectiveTime with no xsi:type, because a missing
            // attribute compares as null. Example: an untyped effectiveTime followed by a PIVL_TS
            // one gives eff as the untyped element and per as the PIVL_TS one.
            if (eff == null)
            {
                eff = requestedElement.Descendants(Hl7V3Namespace + "effectiveTime").FirstOrDefault(x => x.Attribute(xsi + "type")?.Value != "PIVL_TS");
            }
            //Parse Period 
            var per = requestedElement.Descendants(Hl7V3Namespace + "effectiveTime").FirstOrDefault(x => x.Attribute(xsi + "type")?.Value == "PIVL_TS");

            var routeCode = requestedElement.Descendants(Hl7V3Namespace + "routeCode").FirstOrDefault();
            // Elements, not Descendants, so only direct children count for repeatNumber and
            // doseQuantity, and copies nested in entryRelationships are ignored.
            var repeat = requestedElement.Elements(Hl7V3Namespace + "repeatNumber").FirstOrDefault();
            var dosage = requestedElement.Elements(Hl7V3Namespace + "doseQuantity").FirstOrDefault();

            // The whole RSON entryRelationship is passed on, and ReasonParserV3 reads its first
            // child element.
            var reasonEntry = requestedElement.Descendants(Hl7V3Namespace + "entryRelationship").FirstOrDefault(x => x.Attribute("typeCode")?.Value == "RSON");

            //Negation is set in the substanceAdministration not the value
            XAttribute negationAttribute = requestedElement.Attribute("negationInd");


            XElement? daysSuppliedElement = null;
            XElement? supplyElement = null;
            // Select yields null for each entryRelationship without a supply child, which is why
            // both searches below skip nulls; Any() is true as soon as any entryRelationship
            // exists.
            var supplyElementes = requestedElement.Descendants(Hl7V3Namespace + "entryRelationship").Select(s => s.Element(Hl7V3Namespace + "supply"));
            if (supplyElementes.Any())
            {
                supplyElement = supplyElementes.FirstOrDefault(se => se != null && se.Elements(Hl7V3Namespace + "templateId").Any(st => st.Attribute("root").Value == SupplyKey));
                daysSuppliedElement = supplyElementes.FirstOrDefault(se => se != null && se.Elements(Hl7V3Namespace + "templateId").Any(st => st.Attribute("root").Value == DaysSuppliedKey));

            }

            string id;
            string ien;
            string fileId;

            // Element, not Descendants, so only the substanceAdministration's own id is used, not
            // the ids of nested entries.
            XElement idElement = requestedElement.Element(Hl7V3Namespace + "id");
            if (idElement != null)
            {
                (id, ien, fileId) = idParser.Parse(idElement);
            }
            else
            {
                fileId = ien = id = string.Empty;
            }

            // RepeatNumber, Dosage, DaysSupply and Supply keep the raw value attribute strings
            // with no conversion; Negation is true only for the exact text "true".
            var entry = new MedicationRef
            {
                Template = template,
                SourceId = id,
                IEN = ien,
                FileId = fileId,
                ActivityCode = valueParser.Parse(value),
                EffectiveTime = effectiveTimeParser.Parse(eff),
                RouteCode = routeCode == null ? null : valueParser.Parse(routeCode),
                Period = per == null ? null : periodParser.Parse(per),
                RepeatNumber = repeat?.Attribute("value")?.Value,
                Negation = negationAttribute?.Value == "true",
                NegationReason = reasonEntry == null ? null : reasonParserV3.Parse(reasonEntry),
                Dosage = dosage?.Attribute("value")?.Value,
                DaysSupply = daysSuppliedElement == null ? null : daysSuppliedElement.Element(Hl7V3Namespace + "quantity").Attribute("value").Value,
                Supply = supplyElement == null ? null : supplyElement.Element(Hl7V3Namespace + "quantity").Attribute("value").Value,
                AuthorDate = authorElement == null ? null : authorParser.ParseAuthorDate(authorElement)
            };

            return entry;
        }
    }
}
