/*
 * Maps a medication substanceAdministration entry to a MedicationRef. The first
 * substanceAdministration under the given element supplies the consumable's code, route, dose,
 * repeat number, author date, negation and reason. It also supplies the supply and days-supplied
 * quantities, taken from child supply elements told apart by their templateId roots. Effective
 * time and frequency come from the effectiveTime elements, split by xsi:type: an IVL_TS interval
 * is preferred for EffectiveTime, any non-PIVL_TS one is the fallback, and the PIVL_TS one becomes
 * Period through PeriodParser. The helper parsers are created once per instance and reused on
 * every call.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class MedicationActivityParserV2 : EventParserBase<MedicationRef>
    {
        /// <summary>
        /// Key is the activity template root; SupplyKey and DaysSuppliedKey are compared with
        /// supply templateId roots to choose which supply element feeds Supply and which feeds
        /// DaysSupply.
        /// </summary>
        public const string Key = "2.16.840.1.113883.10.20.22.4.16";
        public const string SupplyKey = "2.16.840.1.113883.10.20.24.3.99";
        public const string DaysSuppliedKey = "2.16.840.1.113883.10.20.24.3.157";

        private readonly IdParser idParser;
        private readonly ValueParser valueParser;
        private readonly EffectiveTimeParser effectiveTimeParser;
        private readonly PeriodParser periodParser;
        private readonly AuthorParser authorParser;
        private readonly ReasonParserV3 reasonParserV3;

        /// <summary>
        /// Needed to read the xsi:type attribute, which tells the interval effectiveTime apart from
        /// the periodic one.
        /// </summary>
        protected readonly XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        public MedicationActivityParserV2(ICodeSetService codeSetService, ILogger logger) : base(codeSetService, logger)
        {
            idParser = new IdParser();
            valueParser = new ValueParser(codeSetService, null);
            effectiveTimeParser = new EffectiveTimeParser();
            reasonParserV3 = new ReasonParserV3(codeSetService, logger);
            periodParser = new PeriodParser();
            authorParser = new AuthorParser();
        }

        public override MedicationRef Parse(XElement xElement)
        {
            // Searched at any depth, so the substanceAdministration need not be a direct child;
            // First throws if none exists.
            var substanceAdministration = xElement.Descendants(Hl7V3Namespace + "substanceAdministration").First();
            // The last templateId's root becomes Template; the null-conditional reads leave
            // Template null when there is no templateId or no root.
            var observationTemplate = substanceAdministration.Elements(Hl7V3Namespace + "templateId").LastOrDefault();

            // The consumable is required, since First throws when it is absent, while the code
            // inside it is looked up with FirstOrDefault.
            var consumableEntry = substanceAdministration.Descendants(Hl7V3Namespace + "consumable").First();

            var authorElement = substanceAdministration.Element(Hl7V3Namespace + "author");

            //medication reference
            var medicationReference = consumableEntry.Descendants(Hl7V3Namespace + "code").FirstOrDefault();

            // Descendants can also reach effectiveTime elements nested in child entries, so the
            // first match in document order wins.
            var effectiveTimeElement = substanceAdministration
                .Descendants(Hl7V3Namespace + "effectiveTime")
                .FirstOrDefault(x => x.Attribute(xsi + "type")?.Value == "IVL_TS");

            // Fallback: an effectiveTime with no xsi:type also qualifies here, because the
            // null-conditional yields null, which differs from PIVL_TS; if nothing matches, null
            // is passed on to EffectiveTimeParser.
            if (effectiveTimeElement == null)
            {
                effectiveTimeElement = substanceAdministration
                    .Descendants(Hl7V3Namespace + "effectiveTime")
                    .FirstOrDefault(x => x.Attribute(xsi + "type")?.Value != "PIVL_TS");
            }

            // Example: with one IVL_TS and one PIVL_TS effectiveTime, the first feeds
            // EffectiveTime and the second feeds Period; with only a PIVL_TS one, EffectiveTime is
            // parsed from null while Period is still parsed.
            var period = substanceAdministration
                .Descendants(Hl7V3Namespace + "effectiveTime")
                .FirstOrDefault(x => x.Attribute(xsi + "type")?.Value == "PIVL_TS");

            // routeCode is searched at any depth, while repeatNumber and doseQuantity must be
            // direct children.
            var routeCode = substanceAdministration.Descendants(Hl7V3Namespace + "routeCode").FirstOrDefault();
            var repeatNumberElement = substanceAdministration.Elements(Hl7V3Namespace + "repeatNumber").FirstOrDefault();
            var doseQuantity = substanceAdministration.Elements(Hl7V3Namespace + "doseQuantity").FirstOrDefault();

            //RSON
            var reasonElement = substanceAdministration.Descendants(Hl7V3Namespace + "entryRelationship")
                .FirstOrDefault(x => x.Attribute("typeCode")?.Value == "RSON");

            //negation indicator
            var negationInd = substanceAdministration.Attribute("negationInd");

            // Both stay null when there is no supply child or none carries the matching templateId
            // root, which leaves Supply and DaysSupply null.
            XElement daysSupplied = null;
            XElement supply = null;
            var suupplyElementes = substanceAdministration.Elements(Hl7V3Namespace + "supply");

            // The Any check only short-circuits; with no supply children, both lookups would
            // return null anyway.
            if (suupplyElementes.Any())
            {
                supply = suupplyElementes
                    .FirstOrDefault(se => se.Elements(Hl7V3Namespace + "templateId")
                        .Any(st => st.Attribute("root").Value == SupplyKey));
                daysSupplied = suupplyElementes
                    .FirstOrDefault(se => se.Elements(Hl7V3Namespace + "templateId")
                        .Any(st => st.Attribute("root").Value == DaysSuppliedKey));
            }

            var idElement = substanceAdministration.Element(Hl7V3Namespace + "id");

            string sourceId;
            string ien;
            string fileId;

            // A missing id gives empty strings for all three identifiers.
            if (idElement != null)
            {
                (sourceId, ien, fileId) = idParser.Parse(idElement);
            }
            else
            {
                sourceId = string.Empty;
                ien = string.Empty;
                fileId = string.Empty;
            }

            // NegationReason is set whenever an RSON entryRelationship is found, whether or not
            // negationInd is "true"; DaysSupply and Supply take the quantity value of the matched
            // supply element.
            return new MedicationRef
            {
                Template = observationTemplate?.Attribute("root")?.Value,
                Text = substanceAdministration.Element(Hl7V3Namespace + "text")?.Value,
                SourceId = sourceId,
                IEN = ien,
                FileId = fileId,
                ActivityCode = valueParser.Parse(medicationReference),
                EffectiveTime = effectiveTimeParser.Parse(effectiveTimeElement),
                RouteCode = routeCode == null ? null : valueParser.Parse(routeCode),
                Period = period == null ? null : periodParser.Parse(period),
                RepeatNumber = repeatNumberElement?.Attribute("value")?.Value,
                AuthorDate = authorElement != null ? authorParser.ParseAuthorDate(authorElement) : null,
                Negation = negationInd?.Value == "true",
                NegationReason = reasonElement == null ? null : reasonParserV3.Parse(reasonElement),
                Dosage = doseQuantity?.Attribute("value")?.Value,
                DaysSupply = daysSupplied == null ? null : daysSupplied.Element(Hl7V3Namespace + "quantity").Attribute("value").Value,
                Supply = supply == null ? null : supply.Element(Hl7V3Namespace + "quantity").Attribute("value").Value
            };
        }
    }
}
