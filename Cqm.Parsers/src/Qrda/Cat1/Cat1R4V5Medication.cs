/*
 * Reads medication entries from a Cat1 section into MedicationRef objects and adds them to
 * doc.Medications. Each of the three public loaders selects entries by a template root. Order and
 * active-medication loaders take substanceAdministration elements directly under the section's
 * entries. The discharge loader takes act elements at any depth and reads the medication from each
 * act's SUBJ substanceAdministration. Every loader sets SourceId, Template and negation, then
 * resolves the product code through LoadCodeSetFromManufacturedProduct. Only entries whose
 * ActivityCode is non-null get times, period and repeat number and are added. A missing date range
 * falls back to a single Low date taken from the first effectiveTime that has a value attribute.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;
using Cqm.Services;
using Microsoft.Extensions.Logging;

namespace Cqm.Parsers.Qrda.Cat1 {
    /// <summary>
    /// LoadNegation, LoadCodeSet, LoadDateRange and LoadReason are inherited from Cat1R4ParserBase,
    /// which also receives the code-set service from the constructor.
    /// </summary>
    public class Cat1R4V5Medication : Cat1R4ParserBase {

        /// <summary>
        /// Template root that selects entries in LoadMedications; any other templateId root on the
        /// entry becomes its Template.
        /// </summary>
        private const string VMedicationActiveRootId = "2.16.840.1.113883.10.20.22.4.16";
        private const string EEntry = "entry";
        /// <summary>
        /// Template root that selects discharge acts; it is also stored as the Template of every
        /// discharge medication.
        /// </summary>
        private const string VDischargeMedicationRootId = "2.16.840.1.113883.10.20.24.3.105";
        /// <summary>
        /// typeCode of the act's entryRelationship that holds the substanceAdministration, used
        /// both for the medication data and for the negation reason.
        /// </summary>
        private const string VSubj = "SUBJ";
        private const string ERouteCode = "routeCode";
        private const string VComp = "COMP";
        private const string VMedicationOrderRootId = "2.16.840.1.113883.10.20.22.4.42";
        private const string VDispenseMedicationRootId = "2.16.840.1.113883.10.20.24.3.45";
        private const string VAdministeredMedicationRootId = "2.16.840.1.113883.10.20.24.3.42";
        private const string ESubstanceAdministration = "substanceAdministration";
        private const string EConsumable = "consumable";
        private const string EProduct = "product";
        private const string EManufacturedProduct = "manufacturedProduct";
        private const string EManufacturedMaterial = "manufacturedMaterial";
        private const string ESupply = "supply";
        /// <summary>
        /// These type values separate effectiveTime kinds: an IVL_TS supplies the date range, and a
        /// PIVL_TS supplies the dosing period.
        /// </summary>
        private const string MedEffTimeType = "IVL_TS";
        private const string MedEffTimeTypePeriod = "PIVL_TS";

        /// <summary>
        /// Handles substanceAdministration entries directly under section entries that carry the
        /// order template id. If one has no id with the matched root, SourceId stays null.
        /// </summary>
        public void LoadMedicationOrders(Cat1RootRef doc, XElement section) {
            // The match is made through any one of the templateIds, so an entry that also carries
            // other templates still counts. Only direct section/entry/substanceAdministration
            // children are visited.
            foreach (XElement entryXml in section.ElementsNS(EEntry).ElementsNS(ESubstanceAdministration)
                .Where(e => e.ElementsNS(Cat1R4Constants.ETemplateId).Any(t =>
                    t.Attribute(Cat1R4Constants.ARoot).Value == VMedicationOrderRootId))) {

                var resultMedication = new MedicationRef();

                // SourceId comes from the extension of the first id with root 1.3.6.1.4.1.115; ids
                // with other roots are ignored.
                var idXml = entryXml.ElementsNS(Cat1R4Constants.EId)
                    .Where(e => e.Attribute(Cat1R4Constants.ARoot).Value == "1.3.6.1.4.1.115").FirstOrDefault();
                resultMedication.SourceId =
                    idXml?.Attribute(Cat1R4Constants.AExtension).Value;
                // Template is the first templateId root that differs from the order root. For
                // example, templates [order root, X] give X. First requires at least one such
                // other templateId.
                resultMedication.Template =
                    entryXml.ElementsNS(Cat1R4Constants.ETemplateId).Where(t =>
                        t.Attribute(Cat1R4Constants.ARoot).Value != VMedicationOrderRootId).First()
                            .Attribute(Cat1R4Constants.ARoot).Value;
                LoadNegation(entryXml, resultMedication);

                // Text is optional and stays unset when the entry has no text element.
                if (entryXml.ElementNS(Cat1R4Constants.EText) != null)
                {
                    resultMedication.Text = entryXml.ElementNS(Cat1R4Constants.EText).Value;
                }

                // The product code is read from
                // consumable/manufacturedProduct/manufacturedMaterial/code.
                var productXml = entryXml.ElementNS(EConsumable);
                resultMedication.ActivityCode = LoadCodeSetFromManufacturedProduct(productXml);

                // An entry whose product code does not resolve is dropped here and never reaches
                // doc.Medications.
                if (resultMedication.ActivityCode != null) {
                    // An effectiveTime without a type attribute is skipped here; it can still be
                    // used by the single-date fallback below.
                    var effectiveTimeXml = entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).Where(x => x.AttributeNS(Cat1R4Constants.AType) != null && x.AttributeNS(Cat1R4Constants.AType).Value == MedEffTimeType).FirstOrDefault();

                    if (effectiveTimeXml != null) {
                        resultMedication.EffectiveTime = LoadDateRange(effectiveTimeXml);
                    }
                    var medFreqXml = entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).Where(x => x.AttributeNS(Cat1R4Constants.AType) != null && x.AttributeNS(Cat1R4Constants.AType).Value == MedEffTimeTypePeriod).FirstOrDefault();
                    // Period is set only when the PIVL_TS has a period with a value. For example,
                    // value 6 with unit h gives Period 6 and Unit h. The double is parsed with the
                    // current culture.
                    if (medFreqXml != null && medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AValue) != null) {
                        resultMedication.Period = new MedicationPeriod() { Period = double.Parse(medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AValue).Value), Unit = medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AUnit).Value };
                    }
                    // RepeatNumber keeps the raw value attribute as a string, without converting
                    // it to a number.
                    var repeatNumberXml = entryXml.ElementsNS(Cat1R4Constants.RepeatNumber).FirstOrDefault();
                    if (repeatNumberXml != null) {
                        resultMedication.RepeatNumber = repeatNumberXml.Attribute(Cat1R4Constants.AValue).Value;
                    }
                    // This is the fallback for a single point-in-time effectiveTime. The date is
                    // parsed from the first effectiveTime that has a value attribute.
                    if (resultMedication.EffectiveTime == null && entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime) != null) {
                        if(entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).FirstOrDefault(x => x.AttributeNS(Cat1R4Constants.AValue) != null) != null) {
                            var dateSplit = entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).FirstOrDefault(x => x.AttributeNS(Cat1R4Constants.AValue) != null);
                            // The value must exactly match one of Cat1R4Constants.DateTimeFormats
                            // under the current culture, or ParseExact throws; High is left unset.
                            resultMedication.EffectiveTime = new DateRangeRef
                            {
                                Low = DateTime.ParseExact(dateSplit.Attribute(Cat1R4Constants.AValue).Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None)
                            };
                        }
                    }
                    // The medication is added only after all optional fields are filled, so the
                    // same object is never added twice.
                    doc.Medications.Add(resultMedication);
                }
            }
        }

        /// <summary>
        /// This loader mirrors LoadMedicationOrders for the active root, with these differences:
        /// Template may stay null, no text is read, the first effectiveTime of any type feeds the
        /// date range, and a route code is read.
        /// </summary>
        public void LoadMedications(Cat1RootRef doc, XElement section) {
            foreach (XElement entryXml in section.ElementsNS(EEntry).ElementsNS(ESubstanceAdministration)
                .Where(e => e.ElementsNS(Cat1R4Constants.ETemplateId).Any(t =>
                    t.Attribute(Cat1R4Constants.ARoot).Value == VMedicationActiveRootId))) {

                var resultMedication = new MedicationRef();

                // Ids without a root attribute are skipped instead of being compared.
                var idXml = entryXml.ElementsNS(Cat1R4Constants.EId)
                    .Where(e => e.Attribute(Cat1R4Constants.ARoot) != null &&
                    e.Attribute(Cat1R4Constants.ARoot).Value == "1.3.6.1.4.1.115").FirstOrDefault();

                var templatesXml = entryXml.ElementsNS(Cat1R4Constants.ETemplateId);

                // If every templateId equals the active root, Template stays null.
                resultMedication.Template = templatesXml.Where(x => x.Attribute(Cat1R4Constants.ARoot).Value != VMedicationActiveRootId).FirstOrDefault()?.Attribute(Cat1R4Constants.ARoot).Value;
                if (idXml != null) {
                    resultMedication.SourceId =
                        idXml.Attribute(Cat1R4Constants.AExtension).Value;
                }

                LoadNegation(entryXml, resultMedication);

                var productXml = entryXml.ElementNS(EConsumable);

                resultMedication.ActivityCode = LoadCodeSetFromManufacturedProduct(productXml);

                if (resultMedication.ActivityCode != null) {

                    // This takes the first effectiveTime whatever its type, so a leading PIVL_TS
                    // is also passed to LoadDateRange.
                    var effectiveTimeXml = entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).FirstOrDefault();

                    resultMedication.EffectiveTime = LoadDateRange(effectiveTimeXml);

                    var routeCodeXml = entryXml.ElementNS(ERouteCode);

                    // The route code is optional; RouteCode stays unset when routeCode is absent.
                    if (routeCodeXml != null) {
                        resultMedication.RouteCode = LoadCodeSet(routeCodeXml);
                    }

                    var medFreqXml = entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).Where(x => x.AttributeNS(Cat1R4Constants.AType) != null && x.AttributeNS(Cat1R4Constants.AType).Value == MedEffTimeTypePeriod).FirstOrDefault();
                    // Here the period is used unless it carries a nullFlavor; the other loaders
                    // instead require a value attribute.
                    if (medFreqXml != null && medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.ANullFlavor) == null) {
                        resultMedication.Period = new MedicationPeriod() { Period = double.Parse(medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AValue).Value), Unit = medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AUnit).Value };
                    }
                    var repeatNumberXml = entryXml.ElementsNS(Cat1R4Constants.RepeatNumber).FirstOrDefault();
                    if (repeatNumberXml != null) {
                        resultMedication.RepeatNumber = repeatNumberXml.Attribute(Cat1R4Constants.AValue).Value;
                    }
                    // The fallback runs only when LoadDateRange produced no range. It uses the
                    // same first-effectiveTime-with-value rule as the order loader.
                    if (resultMedication.EffectiveTime == null && entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime) != null) {
                        if(entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).FirstOrDefault(x => x.AttributeNS(Cat1R4Constants.AValue) != null) != null) {
                            var dateSplit = entryXml.ElementsNS(Cat1R4Constants.EEffectiveTime).FirstOrDefault(x => x.AttributeNS(Cat1R4Constants.AValue) != null);
                            resultMedication.EffectiveTime = new DateRangeRef
                            {
                                Low = DateTime.ParseExact(dateSplit.Attribute(Cat1R4Constants.AValue).Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None)
                            };
                        }
                    }
                    doc.Medications.Add(resultMedication);
                }
            }
        }

        /// <summary>
        /// DescendantsNS searches the whole section subtree, so discharge acts nested at any depth
        /// are picked up.
        /// </summary>
        public void LoadDischargeMedications(Cat1RootRef doc, XElement section) {
            foreach (var entryXml in section.DescendantsNS(Cat1R4Constants.EAct).Where(e => e.ElementsNS(Cat1R4Constants.ETemplateId).Any(t => t.Attribute(Cat1R4Constants.ARoot) != null && t.Attribute(Cat1R4Constants.ARoot).Value == VDischargeMedicationRootId))) {

                var dischargeMedicationXml = new MedicationRef();

                var idXml = entryXml.ElementsNS(Cat1R4Constants.EId).Where(e => e.Attribute(Cat1R4Constants.ARoot) != null && e.Attribute(Cat1R4Constants.ARoot).Value == "1.3.6.1.4.1.115").FirstOrDefault();
                // Without a matching id, SourceId becomes the empty string here, while the other
                // loaders leave it null.
                dischargeMedicationXml.SourceId = idXml != null ? idXml.Attribute(Cat1R4Constants.AExtension).Value : string.Empty;
                dischargeMedicationXml.Template = VDischargeMedicationRootId;

                // LoadMedicationNegation reads negationInd on the act and looks for the reason
                // inside the SUBJ substanceAdministration.
                LoadMedicationNegation(entryXml, dischargeMedicationXml);

                // The act must have an entryRelationship with typeCode SUBJ, or First throws.
                // Text, product, times, period and repeat number are all read from its
                // substanceAdministration.
                var substanceAdminXml = entryXml.ElementsNS(Cat1R4Constants.EEntryRelationship).First(e => e.Attribute(Cat1R4Constants.ATypeCode).Value == VSubj).ElementNS(ESubstanceAdministration);

                if (substanceAdminXml.ElementNS(Cat1R4Constants.EText) != null) {
                    dischargeMedicationXml.Text = substanceAdminXml.ElementNS(Cat1R4Constants.EText).Value;
                }

                var productXml = substanceAdminXml.ElementNS(EConsumable);
                dischargeMedicationXml.ActivityCode = LoadCodeSetFromManufacturedProduct(productXml);

                // From here the steps match LoadMedicationOrders, applied to the nested
                // substanceAdministration instead of the act.
                if (dischargeMedicationXml.ActivityCode != null) {
                    var effectiveTimeXml = substanceAdminXml.ElementsNS(Cat1R4Constants.EEffectiveTime).Where(x => x.AttributeNS(Cat1R4Constants.AType) != null && x.AttributeNS(Cat1R4Constants.AType).Value == MedEffTimeType).FirstOrDefault();

                    if (effectiveTimeXml != null) {
                        dischargeMedicationXml.EffectiveTime = LoadDateRange(effectiveTimeXml);
                    }
                    var medFreqXml = substanceAdminXml.ElementsNS(Cat1R4Constants.EEffectiveTime).Where(x => x.AttributeNS(Cat1R4Constants.AType) != null && x.AttributeNS(Cat1R4Constants.AType).Value == MedEffTimeTypePeriod).FirstOrDefault();
                    if (medFreqXml != null && medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AValue) != null) {
                        dischargeMedicationXml.Period = new MedicationPeriod() { Period = double.Parse(medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AValue).Value), Unit = medFreqXml.ElementNS(Cat1R4Constants.EPeriod).Attribute(Cat1R4Constants.AUnit).Value };
                    }
                    var repeatNumberXml = substanceAdminXml.ElementsNS(Cat1R4Constants.RepeatNumber).FirstOrDefault();
                    if (repeatNumberXml != null) {
                        dischargeMedicationXml.RepeatNumber = repeatNumberXml.Attribute(Cat1R4Constants.AValue).Value;
                    }
                    if (dischargeMedicationXml.EffectiveTime == null && substanceAdminXml.ElementsNS(Cat1R4Constants.EEffectiveTime) != null) {
                        if(substanceAdminXml.ElementsNS(Cat1R4Constants.EEffectiveTime).FirstOrDefault(x => x.AttributeNS(Cat1R4Constants.AValue) != null) != null) {
                            var dateSplit = substanceAdminXml.ElementsNS(Cat1R4Constants.EEffectiveTime).FirstOrDefault(x => x.AttributeNS(Cat1R4Constants.AValue) != null);
                            dischargeMedicationXml.EffectiveTime = new DateRangeRef
                            {
                                Low = DateTime.ParseExact(dateSplit.Attribute(Cat1R4Constants.AValue).Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None)
                            };
                        }
                    }
                    doc.Medications.Add(dischargeMedicationXml);
                }
            }
        }

        /// <summary>
        /// Every loader decides whether to keep an entry from this result: a null CodeSetRef means
        /// the entry is skipped.
        /// </summary>
        private CodeSetRef LoadCodeSetFromManufacturedProduct(XElement parentXml) {
            var codeXml = parentXml.ElementNS(EManufacturedProduct).ElementNS(EManufacturedMaterial).ElementNS(Cat1R4Constants.ECode);

            return LoadCodeSet(codeXml);
        }

        public Cat1R4V5Medication(ICodeSetService codeSetService)
            : base(codeSetService) {
        }

        /// <summary>
        /// If negationInd is absent, the method returns and leaves Negation and NegationReason
        /// untouched.
        /// </summary>
        public void LoadMedicationNegation(XElement entryXml, ResultActivityRef resultActivity) {

            var negationIndicator = entryXml.AttributeNS(Cat1R4Constants.ANegationInd);
            if (negationIndicator == null)
            {
                return;
            }

            // Only the exact string "true" sets Negation; "false", "TRUE" or any other value set
            // it false.
            resultActivity.Negation = negationIndicator.Value == "true" ? true : false;
            if (resultActivity.Negation) {
                // For a negated act, the reason is the first RSON entryRelationship of the SUBJ
                // substanceAdministration. With no RSON, NegationReason stays unset.
                var reasonXml = entryXml.ElementsNS(Cat1R4Constants.EEntryRelationship)
                .First(e => e.Attribute(Cat1R4Constants.ATypeCode).Value == VSubj)
                    .ElementNS(ESubstanceAdministration)
                        .ElementsNS(Cat1R4Constants.EEntryRelationship).FirstOrDefault(e => e.Attribute(Cat1R4Constants.ATypeCode).Value == "RSON");
                if (reasonXml != null) {
                    resultActivity.NegationReason = LoadReason(reasonXml);
                }
            }
        }
    }
}
