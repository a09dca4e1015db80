/*
 * Shared helpers that turn QRDA Category I XML fragments into model objects: coded values and
 * value-set references, date ranges, negation with its reason, typed result values and author
 * times. Entry parsers that derive from this class call them on each matching entry element, and
 * some chain together: LoadNegation calls LoadReason, which calls LoadReasonCode, which calls
 * LoadCodeSet. Dates go through DateTime.ParseExact with Cat1R4Constants.DateTimeFormats, so a
 * timestamp that fits none of those formats throws rather than being skipped. The only state is
 * the code set service passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;

namespace Cqm.Parsers.Qrda.Cat1
{
    /// <summary>
    /// This class provides the common methods for the cat1 R41 &amp; v5 parsers.
    /// </summary>
    public class Cat1R4ParserBase : ParserBase
    {
        /// <summary>
        /// LoadCodeSet calls this service when an element has a code but no value set.
        /// </summary>
        protected ICodeSetService CodeSetService { get; }
        public Cat1R4ParserBase(ICodeSetService codeSetService) : base()
        {
            this.CodeSetService = codeSetService;
        }



        /// <summary>
        /// Reads the value element inside the RSON observation and returns whatever LoadCodeSet
        /// gives for it, including null.
        /// </summary>
        public CodeSetRef LoadReasonCode(XElement rson)
        {
            var observation = rson.ElementNS("observation");
            var valXml = observation.ElementNS("value");
            var codeSet = LoadCodeSet(valXml);
            return codeSet;
        }

        /// <summary>
        /// Low comes from a low child and High from a high child. A nullFlavor on low leaves Low
        /// unset, while a nullFlavor on high sets High to null.
        /// </summary>
        public DateRangeRef LoadDateRange(XElement dateXml)
        {
            var dateRange = new DateRangeRef();

            if (dateXml.ElementNS("low") != null)
            {
                var low = dateXml.ElementNS("low");
                if (low.Attribute("nullFlavor") == null)
                    dateRange.Low = DateTime.ParseExact(low.Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
            }
            if (dateXml.ElementNS("high") != null)
            {
                var high = dateXml.ElementNS("high");
                if (high != null)
                {

                    if (high.Attribute("nullFlavor") != null)
                    {
                        dateRange.High = null;
                    }
                    else
                    {
                        dateRange.High = DateTime.ParseExact(high.Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
                    }
                }
            }
            // If Low still equals default(DateTime) and the element has its own value attribute,
            // that single time fills both ends. A point in time therefore becomes a range whose
            // Low and High are equal.
            if (dateRange.Low == default(DateTime) && dateXml.Attribute("value") != null)
            {
                dateRange.Low = DateTime.ParseExact(dateXml.Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
                dateRange.High = dateRange.Low;
            }

            return dateRange;
        }

        /// <summary>
        /// Returns null when nothing usable is found: either a nullFlavor element with no valueSet,
        /// or an element whose code is empty and whose valueSet is missing or empty. A nullFlavor
        /// element that has a valueSet gives a reference holding only that value set.
        /// </summary>
        public CodeSetRef LoadCodeSet(XElement codeXml, string qdmCategory = null)
        {
            CodeSetRef result = new CodeSetRef();
            result.ValueSets = new List<String>();
            if (codeXml.Attribute("nullFlavor") != null)
            {
                if (codeXml.AttributeNS("valueSet") == null)
                    return null;
                var valueSetOid = codeXml.AttributeNS("valueSet").Value;
                result.ValueSets.Add(valueSetOid);
                return result;
            }
            // Past the nullFlavor check, the code and codeSystem attributes must both exist,
            // because Value is read on them directly.
            result.Code = codeXml.Attribute("code").Value;
            result.CodeSystem = codeXml.Attribute("codeSystem").Value;
            if (codeXml.Attribute("codeSystemName") != null)
            {
                result.CodeSystemName = codeXml.Attribute("codeSystemName").Value;
            }
            var valueSet = (codeXml.AttributeNS("valueSet") != null) ? codeXml.AttributeNS("valueSet").Value : null;
            if (!string.IsNullOrEmpty(valueSet))
            {
                result.ValueSets.Add(valueSet);
            }
            // A non-empty code with no value set is still returned, with an empty ValueSets list.
            // For example, code "123" with no valueSet gives Code "123" and zero value sets.
            if (!String.IsNullOrEmpty(result.Code) && String.IsNullOrEmpty(valueSet))
            {
                var code = CodeSetService.GetCodeSetByCode(result.Code, new string[] { result.CodeSystem });
                return result;
            }
            // This line is reached only with an empty code, and the reference is kept only if a
            // value set was found.
            if (!result.ValueSets.Any()) return null;
            return result;
        }

        public CodeRef LoadCode(XElement codeXml)
        {
            CodeRef result = new CodeRef
            {
                Code = codeXml.Attribute("code").Value,
                CodeSystem = codeXml.Attribute("codeSystem").Value,
            };
            return result;
        }

        /// <summary>
        /// Negation becomes true only for the exact string "true"; any other text, such as "TRUE",
        /// sets it false. When the entry is negated, the first entryRelationship with typeCode RSON
        /// supplies the reason. Every entryRelationship scanned before that one must carry a
        /// typeCode attribute.
        /// </summary>
        public void LoadNegation(XElement entryXml, ResultActivityRef resultActivity)
        {
            if (entryXml.AttributeNS("negationInd") == null)
                return; // no negation, no work to do
            resultActivity.Negation = (entryXml.AttributeNS("negationInd").Value == "true" ? true : false);
            if (resultActivity.Negation)
            {
                var rson = entryXml.ElementsNS("entryRelationship").Where(e => e.Attribute("typeCode").Value == "RSON").FirstOrDefault();
                if (rson != null)
                {
                    resultActivity.NegationReason = LoadReason(rson);
                }
            }

        }

        /// <summary>
        /// EffectiveTime gets only a Low. It comes from the effectiveTime value attribute if there
        /// is one, otherwise from the low child, which must then have a value. Without an
        /// effectiveTime element, EffectiveTime is not assigned here.
        /// </summary>
        public ReasonRef LoadReason(XElement rsonXml)
        {
            ReasonRef reasonRef = new ReasonRef();
            var timeXml = rsonXml.ElementNS("observation").ElementNS("effectiveTime");
            if (timeXml != null)
            {
                if (timeXml.Attribute("value") != null)
                {
                    reasonRef.EffectiveTime = new DateRangeRef
                    {
                        Low = DateTime.ParseExact(timeXml.Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None)
                    };
                }
                else
                {
                    reasonRef.EffectiveTime = new DateRangeRef
                    {
                        Low = DateTime.ParseExact(timeXml.ElementNS("low").Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None)
                    };
                }

            }
            reasonRef.ReasonCode = LoadReasonCode(rsonXml);
            return reasonRef;
        }


        /// <summary>
        /// ResultType is read from the namespaced type attribute, which must be present. CD becomes
        /// a code set (possibly null), PQ keeps value and unit as strings, and ST keeps the element
        /// text. Any other type gives a result with only ResultType set. A new ResultRef is
        /// returned in every case.
        /// </summary>
        public ResultRef LoadValue(XElement valueXml)
        {
            var ur = new ResultRef();
            ur.ResultType = valueXml.AttributeNS("type").Value;
            switch (ur.ResultType)
            {
                case "CD":
                    ur.Code = LoadCodeSet(valueXml);
                    break;

                case "PQ":
                    ur.Value = valueXml.Attribute("value") != null ? valueXml.Attribute("value").Value : null;
                    ur.Unit = valueXml.Attribute("unit") != null ? valueXml.Attribute("unit").Value : null;
                    break;

                case "ST":
                    ur.Value = valueXml.Value;
                    break;

                default:
                    break;
            }

            return ur;
        }

        /// <summary>
        /// The single author time fills both Low and High; time and its value attribute are read
        /// with no checks.
        /// </summary>
        public DateRangeRef LoadAuthorTime(XElement authorXml)
        {
            var dateRange = new DateRangeRef();
            var timeXml = authorXml.ElementNS("time");
            dateRange.Low = DateTime.ParseExact(timeXml.Attribute("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
            dateRange.High = dateRange.Low;
            return dateRange;
        }
    }
}
