/*
 * Turns visit lab records into laboratory-test-performed events for the quality-measure output.
 * Translate resolves each lab's LOINC list through the code set service. For every returned code
 * that carries the "Laboratory Test" QDM category, it builds one event through TranslateLabTest,
 * which normalizes the raw result text and units into a physical-quantity, string or coded result.
 * The result date is stamped on afterwards. The VLab passed in is changed along the way: its
 * Loincs list and its Units are rewritten.
 */
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Services;
using Extractor.Core.Transforms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Extractor.Core.Translators
{
    public class VisitLabTranslator
    {
        private readonly ICodeSetService codeSetService;
        private readonly IUnitMapper unitMapper;

        /// <summary>
        /// Initializes a new instance of the <see cref="VisitLabTranslator"/> class.
        /// </summary>
        /// <param name="codeSetService">The code set service.</param>
        public VisitLabTranslator(ICodeSetService codeSetService, IUnitMapper unitMapper)
        {
            this.codeSetService = codeSetService;
            this.unitMapper = unitMapper;
        }

        /// <summary>
        /// Flattens the results for each lab. The single-lab overload is an iterator, so no lookups
        /// run until the returned sequence is enumerated.
        /// </summary>
        public IEnumerable<EventRef> Translate(IEnumerable<VLab> labs)
        {
            return labs.SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(VLab vLab)
        {
            // An invalid lab produces no events rather than an error.
            if (!vLab.IsValid())
            {
                yield break;
            }

            // Adds the primary Loinc to the lookup list without duplicating it. This changes the
            // caller's Loincs collection.
            if (!vLab.Loincs.Contains(vLab.Loinc))
            {
                vLab.Loincs.Add(vLab.Loinc);
            }

            var loincCodes = codeSetService.GetCodeSetByCode(vLab.Loincs, new[] { "2.16.840.1.113883.6.1" });
            foreach (var loincCode in loincCodes)
            {
                // One event is yielded for each "Laboratory Test" entry of each resolved code, so
                // several matching codes give several events for the same lab.
                foreach (var qdmCategory in loincCode.QdmCategories)
                {
                    if (qdmCategory == "Laboratory Test")
                    {
                        var labTestPerformed = TranslateLabTest(vLab, loincCode);
                        if (labTestPerformed.Result != null)
                        {
                            // The result time can only be set once a result object exists. A
                            // translation whose result is null gets no result date.
                            labTestPerformed.Result.ResultDateTime = vLab.ResultDate;
                        }
                        yield return labTestPerformed;
                    }
                }
            }
        }

        //returns Laboratory Test Performed: field component to Laboratory Test, Performed: field
        private ResultActivityRef TranslateLabTest(VLab lab, CodeRootRef code)
        {
            var vals = CodeSetHelpers.CreateLaboratoryTestPerformed(lab, code);
            // Leading comparison signs are stripped, so ">7.0" or "<=5" become plain numeric text.
            // A null or empty result becomes an empty string.
            var results = string.IsNullOrEmpty(lab.Results) ? string.Empty : lab.Results.Trim().TrimStart(new[] { '>', '<', '=' });

            //adding basic support for units for A1cs that are missing percent to not get validation errors
            if (string.IsNullOrEmpty(lab.Units) && code.ValueSets.Contains("2.16.840.1.113883.3.117.1.7.1.213"))
            {
                lab.Units = "1";
            }

            if (code.ValueSets.Contains("2.16.840.1.113762.1.4.1045.26") && results.Contains("/"))
            {
                // Only the first space-separated token is read as whole weeks, and one is added.
                // For example, "39 4/7" gives 39 and a result of 40 weeks. If that token is not an
                // integer, normal handling continues below.
                var weeks = results.Split(' ').First();

                if (int.TryParse(weeks, out int w))
                {
                    vals.Result = CodeSetHelpers.CreateResultRef("PQ", (w + 1).ToString(), "weeks");
                    return vals;
                }
            }

            // Units go through the mapper first. The switch then collapses the listed spellings,
            // e.g. "A1C %" to "%" and "mg/g creat" to "mg/g". Units that match no case pass
            // through unchanged.
            lab.Units = unitMapper.Map(lab.Units);
            switch (lab.Units)
            {
                case "A1C%":
                case "%A1C":
                case "A1C %":
                case "% HGB":
                case "A1C":
                case "% of total Hgb":
                    lab.Units = "%";
                    break;

                case "mg/g creat":
                case "mg/g crea":
                    lab.Units = "mg/g";
                    break;

                case "ug/mg crea":
                case "ug/mg creat":
                    lab.Units = "ug/mg";
                    break;

                case "ug/g creat":
                case "ug/g crea":
                    lab.Units = "ug/g";
                        break;

                case "mg/24 hr":
                    lab.Units = "mg/24";
                    break;

                case "mcg/mg crea":
                case "mcg/mg creat":
                    lab.Units = "mcg/mg";
                    break;
            }


            // Strips any remaining creatinine suffix from units the switch did not cover. " creat"
            // is removed before " crea" so that no stray "t" is left behind.
            if (!String.IsNullOrEmpty(lab.Units))
            {
                if (lab.Units.Contains(" creat"))
                {
                    lab.Units = lab.Units.Replace(" creat", "");
                }
                if (lab.Units.Contains(" crea"))
                {
                    lab.Units = lab.Units.Replace(" crea", "");
                }
            }

            // Decimal commas become points, so "7,5" parses as 7.5 under the invariant culture
            // below.
            if (results.Contains(","))
            {
                results = results.Replace(",", ".");
            }

            // The result kind is chosen in order. Numeric text becomes a physical quantity as is.
            // Anything else that decimal.TryParse accepts becomes a quantity re-formatted
            // invariantly, e.g. "07.50" gives "7.50". Everything else becomes a string result.
            // Units are passed through the mapper again for each kind.
            if (Regex.IsMatch(results, @"/^\d*\.?\d*$/"))
            {
                vals.Result = CodeSetHelpers.CreateResultRef("PQ", results, unitMapper.Map(lab.Units));
            }
            else if (decimal.TryParse(results, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal number))
            {
                vals.Result = CodeSetHelpers.CreateResultRef("PQ", number.ToString(System.Globalization.CultureInfo.InvariantCulture), unitMapper.Map(lab.Units));
            }
            else 
            {
                vals.Result = CodeSetHelpers.CreateResultRef("ST", results, unitMapper.Map(lab.Units));
            }

            // For antibody value sets, the result built above is discarded and replaced by a coded
            // result or an empty one.
            if (code.ValueSets.Any(x => ValueSets.LaboratoryTest_Antibody.Contains(x)))
            {
                vals.Result = AntiBodyTestResult(results);
                return vals;
            }

            return vals;
        }

        private ResultRef AntiBodyTestResult(string resultString)
        {
            // Only an exact "positive", in any case, is coded. Text such as "negative" or "pos"
            // yields an empty result.
            if (resultString.Equals("positive", StringComparison.InvariantCultureIgnoreCase))
            {
                var code = codeSetService.GetCodeSetByCode("441773004", new[] { "2.16.840.1.113883.6.96" }); //SNOMED
                return CodeSetHelpers.CreateResultRef(code, "CD");
            }

            return CodeSetHelpers.CreateEmptyResultRef();
        }
    }
}
