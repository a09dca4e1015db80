/*
 * Reads an HQMF measure document into an HqmfRef. Parse fills the header, the measure attributes
 * and the value sets, logs the attributes, and then reads the population structure. The hqmfR2
 * flag picks one of two layouts for that structure: ProcessComponentsR1 reads coded sections of
 * observation entries, and ProcessComponentsR2 reads populationCriteriaSection and
 * measureObservationSection elements. Every helper writes into the one HqmfRef passed along, and
 * only Parse reads it back, for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Core;
using Cqm.Models.Onc;
using Microsoft.Extensions.Logging;

namespace Cqm.Parsers.Onc;

public class HqmfParser : ParserBase
{
    private const string ESection = "section";
    private const string ETitle = "title";
    private const string EValue = "value";
    private const string AValue = "value";
    private const string EId = "id";
    private const string ARoot = "root";
    private const string ESetId = "setId";
    private const string EText = "text";
    private const string EVersionNumber = "versionNumber";
    private const string ESubjectOf = "subjectOf";
    private const string EMeasureAttribute = "measureAttribute";
    private const string ECode = "code";
    private const string ACode = "code";
    private const string EDisplayName = "displayName";
    private const string ADisplayName = "displayName";
    private const string EOriginalText = "originalText";
    private const string EDefinition = "definition";
    private const string EValueSet = "valueSet";

    /// <summary>
    /// The section coded 57026-7 is required, because First throws InvalidOperationException when
    /// no section matches, and every population list comes from it. The sections coded 57027-5 and
    /// 69669-0 are optional, and this method does not assign their lists when they are absent.
    /// </summary>
    private void ProcessComponentsR1(XElement document, HqmfRef hqmf)
    {
        var sections = document.DescendantsNS("section");
        var section =
            sections.First(s => s.ElementNS("code").AttributeNS("code").Value == "57026-7");
        
        // Each Fill call assigns a separate list on hqmf and reads nothing the others wrote, so
        // their order does not matter.
        FillPatientPopulation(section, hqmf);
        FillDenominator(section, hqmf);
        FillDenominatorExclusion(section, hqmf);
        FillNumerator(section, hqmf);
        FillDenominatorException(section, hqmf);
        FillNumeratorExclusion(section, hqmf);
        FillMeasurePopulation(section, hqmf);
        
        var sectionMeasureObs = sections.FirstOrDefault(s => s.ElementNS("code").AttributeNS("code").Value == "57027-5");
        if (sectionMeasureObs != null)
            FillMeasureObservation(sectionMeasureObs, hqmf);
        var stratifierSection = sections.FirstOrDefault(s => s.ElementNS("code").AttributeNS("code").Value == "69669-0");
        if (stratifierSection != null)
            FillStratification(stratifierSection, hqmf);
    }

    private void FillPatientPopulation(XElement section, HqmfRef hqmf)
    {
        hqmf.PatientPopulationIds = PullPopulationIds(section, "IPP");
    }
    
    private void FillDenominator(XElement section, HqmfRef hqmf)
    {
        // R1 has no separate exclusion code, so a denominator exclusion is a DENOM observation
        // with actionNegationInd="true". With both flags false, negated observations are rejected
        // here, and such an observation lands only in DenominatorExclusionIds.
        hqmf.DenominatorIds = PullPopulationIds(section, "DENOM", false, false);
    }
    
    private void FillDenominatorExclusion(XElement section, HqmfRef hqmf)
    {
        // This uses the same DENOM code as FillDenominator, but with negation true it keeps only
        // observations whose actionNegationInd is exactly "true".
        hqmf.DenominatorExclusionIds = PullPopulationIds(section, "DENOM", false, true);
    }
    
    private void FillNumerator(XElement section, HqmfRef hqmf)
    {
        hqmf.NumeratorIds = PullPopulationIds(section, "NUMER");
    }
    
    private void FillDenominatorException(XElement section, HqmfRef hqmf)
    {
        hqmf.DenominatorExceptionIds = PullPopulationIds(section, "DENEXCEP");
    }
    
    private void FillNumeratorExclusion(XElement section, HqmfRef hqmf)
    {
        hqmf.NumeratorExclusionIds = PullPopulationIds(section, "NUMEX");
    }
    
    private void FillMeasurePopulation(XElement section, HqmfRef hqmf)
    {
        hqmf.MeasurePopulationIds = PullPopulationIds(section, "MSRPOPL");
    }

    private void FillMeasureObservation(XElement section, HqmfRef hqmf)
    {
        // Ids and formulas are projected from the same observation sequence in the same order, so
        // index i of MeasureObservationIds and index i of MeasureObservationFormulas describe the
        // same observation.
        var sectionEntries = section.ElementsNS("entry").ElementsNS("observation");
        hqmf.MeasureObservationIds = sectionEntries.Select(obs => obs.ElementNS("id").AttributeNS("root").Value).ToList();
        // In R1 the formula is the text of the observation code's originalText element.
        hqmf.MeasureObservationFormulas = sectionEntries.Select(obs => obs.ElementNS("code").ElementNS("originalText").Value).ToList();
    }

    /// <summary>
    /// Selects the section's entry observations whose value element has a code attribute equal to
    /// code, and returns their id root values in document order. The flags pick one of three
    /// filters. If ignoreNegation is true, any actionNegationInd is accepted. If negation is true,
    /// the attribute must be "true". If both are false, an observation marked "true" is rejected,
    /// while one with no attribute or any other value, such as "false", is accepted.
    /// </summary>
    private List<string> PullPopulationIds(XElement section, string code, bool ignoreNegation = true,
        bool negation = false)
    {
        return
            section.ElementsNS("entry").ElementsNS("observation")
                .Where(obs =>
                {
                    if (ignoreNegation)
                    {
                        // An observation with no value element is skipped instead of being read.
                        return obs.ElementNS("value") != null && obs.ElementNS("value").AttributeNS("code").Value == code;
                    }

                    if (negation)
                    {
                        var attribute = obs.AttributeNS("actionNegationInd");
                        return attribute is { Value: "true" } && obs.ElementNS("value") != null && obs.ElementNS("value").AttributeNS("code").Value == code;
                    }

                    var c = obs.AttributeNS("actionNegationInd");
                    return !(c is {Value: "true"}) && (obs.ElementNS("value") != null && obs.ElementNS("value").AttributeNS("code").Value == code);
                })
                .Select(obs => obs.ElementNS("id").AttributeNS("root").Value).ToList();
    }

    private void FillStratification(XElement section, HqmfRef hqmf)
    {
        // Every observation in the stratifier section is taken, with no filtering by code.
        var sectionEntries = section.ElementsNS("entry").ElementsNS("observation");
        hqmf.StratificationIds = sectionEntries.Select(obs => obs.ElementNS("id").AttributeNS("root").Value).ToList();
    }

    /// <summary>
    /// Builds one PopulationCriteriaRef for each populationCriteriaSection, in document order, and
    /// replaces any earlier hqmf.Populations list. The Guid and Name of each come from the root and
    /// extension attributes of its id element. These are read with XElement.Attribute, so they must
    /// carry no namespace.
    /// </summary>
    private void ProcessComponentsR2(XElement document, HqmfRef hqmf)
    {
        var populationCriteriaSections = document.DescendantsNS("populationCriteriaSection").ToList();
        hqmf.Populations = new List<PopulationCriteriaRef>();
        foreach (var populationCriteriaSection in populationCriteriaSections)
        {
            var p = new PopulationCriteriaRef { Populations = new List<PopulationItemRef>(), Stratifications = new List<PopulationItemRef>() };
            p.Guid = populationCriteriaSection.ElementNS("id").Attribute("root").Value;
            p.Name = populationCriteriaSection.ElementNS("id").Attribute("extension").Value;

            // Each population code is looked up among all component descendants, using the code of
            // each component's first child element. Only the first match for each code is kept,
            // and a component with no child element makes First throw. As a result, populations
            // are added in this fixed order whatever order the document uses: IPOP, DENOM, DENEX,
            // NUMER, DENEXCEP, NUMEX, MSRPOPL, MSRPOPLEX. Absent codes are left out.
            var ipop = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "IPOP");
            if (ipop != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "IPOP",
                    Guid = ipop.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = ipop.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }

            var denom = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "DENOM");
            if (denom != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "DENOM",
                    Guid = denom.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = denom.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }
            
            var denex = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "DENEX");
            if (denex != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "DENEX",
                    Guid = denex.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = denex.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }
            
            var numer = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "NUMER");
            if (numer != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "NUMER",
                    Guid = numer.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = numer.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }
            
            var denexcep = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "DENEXCEP");
            if (denexcep != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "DENEXCEP",
                    Guid = denexcep.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = denexcep.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }
            
            var numex = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "NUMEX");
            if (numex != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "NUMEX",
                    Guid = numex.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = numex.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }
            
            var mob = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "MSRPOPL");
            if (mob != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "MSRPOPL",
                    Guid = mob.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = mob.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }
            
            var mobex = populationCriteriaSection.DescendantsNS("component").FirstOrDefault(x => x.Elements().First().ElementNS("code").Attribute("code").Value == "MSRPOPLEX");
            if (mobex != null)
            {
                p.Populations.Add(new PopulationItemRef
                {
                    Code = "MSRPOPLEX",
                    Guid = mobex.Elements().First().ElementNS("id").Attribute("root").Value,
                    Name = mobex.Elements().First().ElementNS("id").Attribute("extension").Value
                });
            }

            // A stratifierCriteria counts as a stratification only when it has no measureAttribute
            // descendant. Each one kept becomes a STRAT item, and its Guid and Name are read from
            // the id element the same way as for the populations.
            var stratifiers = populationCriteriaSection.DescendantsNS("stratifierCriteria").Where(x =>
            {
                var assessedAttrib = x.DescendantsNS("measureAttribute");
                return assessedAttrib == null || assessedAttrib.Count() == 0;
            });
            if (stratifiers != null)
            {
                foreach (var stratifier in stratifiers)
                {
                    p.Stratifications.Add(new PopulationItemRef
                    {
                        Code = "STRAT",
                        Guid = stratifier.ElementNS("id").Attribute("root").Value,
                        Name = stratifier.ElementNS("id").Attribute("extension").Value
                    });
                }
            }
            
            hqmf.Populations.Add(p);
        }

        // Only the first measureObservationSection in the document is read. Its id root becomes
        // ObservationGuid before the observation lists are filled.
        var observationSection = document.DescendantsNS("measureObservationSection").FirstOrDefault();
        if (observationSection != null)
        {
            hqmf.ObservationGuid = observationSection.ElementNS("id").Attribute("root").Value;
            R2FillMeasureObservation(observationSection, hqmf);
            
        }
    }

    private void R2FillMeasureObservation(XElement section, HqmfRef hqmf)
    {
        // As in the R1 reader, ids and formulas come from one sequence, so their indexes line up.
        // Here each formula is the value attribute of value/expression rather than an
        // originalText.
        var sectionEntries = section.ElementsNS("definition").ElementsNS("measureObservationDefinition");
        hqmf.MeasureObservationIds = sectionEntries.Select(obs => obs.ElementNS("id").AttributeNS("root").Value).ToList();
        hqmf.MeasureObservationFormulas = sectionEntries.Select(obs => obs.ElementNS("value").ElementNS("expression").AttributeNS("value").Value).ToList();
    }
    
    /// <summary>
    /// Loads the whole file with XElement.Load and parses its root element; hqmfR2 chooses the
    /// component layout.
    /// </summary>
    public HqmfRef Parse(string filePath, bool hqmfR2 = false)
    {
        var file = XElement.Load(filePath);
        return Parse(file, hqmfR2);
    }

    /// <summary>
    /// Header, attributes and value sets are read the same way for both layouts, and only the
    /// population structure depends on hqmfR2. Attribute logging needs FillMeasureAttributes to
    /// have run first.
    /// </summary>
    public HqmfRef Parse(XElement xmlFile, bool hqmfR2 = false)
    {
        var hqmf = new HqmfRef();
        FillQdmHeader(xmlFile, hqmf);
        Log(LogType.Info, hqmf.ToString());
        FillMeasureAttributes(xmlFile, hqmf);
        FillMeasureValueSets(xmlFile, hqmf);
        // IPOP is required here. Without an IPOP measure attribute, PullMeasureAttribute returns
        // null and this ToString call throws NullReferenceException, whereas the attributes below
        // are null-checked and optional.
        Log(LogType.Info, hqmf.IPOP.ToString());
        if (hqmf.DENOM != null)
            Log(LogType.Info, hqmf.DENOM.ToString());
        if (hqmf.NUMER != null)
            Log(LogType.Info, hqmf.NUMER.ToString());
        if (hqmf.DENEXCEP != null)
            Log(LogType.Info, hqmf.DENEXCEP.ToString());
        if (hqmf.DENEX != null)
            Log(LogType.Info, hqmf.DENEX.ToString());
        if (hqmf.NUMEX != null)
            Log(LogType.Info, hqmf.NUMEX.ToString());
        if (hqmf.MSRPOPL != null)
            Log(LogType.Info, hqmf.MSRPOPL.ToString());
        if (hqmf.MSRPOPLEX != null)
            Log(LogType.Info, hqmf.MSRPOPLEX.ToString());
        if (hqmf.MOBS != null)
            Log(LogType.Info, hqmf.MOBS.ToString());
        if (hqmf.STRAT != null)
            Log(LogType.Info, hqmf.STRAT.ToString());

        if (hqmfR2)
            ProcessComponentsR2(xmlFile, hqmf);
        else
            ProcessComponentsR1(xmlFile, hqmf);

        // In this class only ProcessComponentsR1 assigns StratificationIds; the R2 path fills
        // Populations and Stratifications instead. Each id is logged on its own with a trailing
        // newline.
        if (hqmf.StratificationIds != null)
        {
            foreach (var work in hqmf.StratificationIds)
            {
                Log(LogType.Info, work + "\n");
            }
        }
        
        return hqmf;
    }

    /// <summary>
    /// Title and Description prefer the element text and fall back to the element's value attribute
    /// when the text is empty; for example, &lt;title value="X"/&gt; yields "X". The title, id and
    /// setId elements are read with no presence check. The text and versionNumber elements are
    /// optional, and Description and Version stay unset when they are missing.
    /// </summary>
    private void FillQdmHeader(XElement document, HqmfRef hqmf)
    {
        var title = document.ElementNS("title").Value;
        if (string.IsNullOrEmpty(title))
        {
            hqmf.Title = document.ElementNS("title").AttributeNS("value").Value;
        }
        else
        {
            hqmf.Title = title;
        }

        hqmf.Id = document.ElementNS("id").AttributeNS("root").Value;
        hqmf.SetId = document.ElementNS("setId").AttributeNS("root").Value;
        var textElement = document.ElementNS("text");
        if (textElement != null)
        {
            var description = textElement.Value;

            if (string.IsNullOrEmpty(description))
            {
                hqmf.Description = textElement.AttributeNS("value").Value;
            }
            else
            {
                hqmf.Description = description;
            }
        }

        var versionNumber = document.ElementNS("versionNumber");
        if (versionNumber != null)
        {
            // Version is the first attribute of versionNumber, whatever that attribute is named.
            hqmf.Version = versionNumber.FirstAttribute.Value;
        }
    }

    /// <summary>
    /// Collects the id root of every valueSet that is a direct child of a definition element
    /// anywhere in the document, in document order. Definitions with no valueSet are dropped, and
    /// repeated ids are kept.
    /// </summary>
    private void FillMeasureValueSets(XElement xmlFile, HqmfRef hqmf)
    {
        var valueSets = xmlFile.DescendantsNS("definition").Select(n => n.ElementNS("valueSet"));
        hqmf.ValueSets = valueSets
            .Where(vs => vs != null).Select(vs => vs.ElementNS("id").AttributeNS("root").Value).ToList();
    }
    
    private void FillMeasureAttributes(XElement document, HqmfRef hqmf)
    {
        // attributes is a lazy query over the measureAttribute child of each subjectOf element, so
        // each PullMeasureAttribute call below walks the document again.
        var attributes = document.DescendantsNS("subjectOf").Select(n => n.ElementNS("measureAttribute"));
        hqmf.IPOP = PullMeasureAttribute(attributes, "IPOP");
        hqmf.DENOM = PullMeasureAttribute(attributes, "DENOM");
        hqmf.DENEX = PullMeasureAttribute(attributes,"DENEX");
        hqmf.NUMER = PullMeasureAttribute(attributes,"NUMER");
        hqmf.DENEXCEP = PullMeasureAttribute(attributes, "DENEXCEP");
        hqmf.NUMEX = PullMeasureAttribute(attributes,"NUMEX");
        hqmf.MSRPOPL = PullMeasureAttribute(attributes,"MSRPOPL");
        hqmf.MSRPOPLEX = PullMeasureAttribute(attributes,"MSRPOPLEX");
        // MOBS is matched differently: its code element carries a nullFlavor attribute and is
        // identified by the text "Measure Observations" rather than by a code value.
        hqmf.MOBS = PullMeasureAttribute(attributes, "OTH", "nullFlavor", "Measure Observations");
        hqmf.MSRAGG = PullMeasureAttribute(attributes,"MSRAGG");
        hqmf.RAT = PullMeasureAttribute(attributes,"RAT");
        hqmf.CRS = PullMeasureAttribute(attributes,"CRS");
        hqmf.IDUR = PullMeasureAttribute(attributes,"IDUR");
        hqmf.STRAT = PullMeasureAttribute(attributes, "STRAT");
        // Scoring is required: if no attribute is coded MSRSCORE, FirstOrDefault returns null and
        // the chained ElementNS call throws. An unrecognised code maps to None.
        var scoring = attributes
            .FirstOrDefault(mat => mat.ElementNS("code")?.Attribute("code") is not null && mat.ElementNS("code")?.Attribute("code")?.Value == "MSRSCORE")
            .ElementNS("value").AttributeNS("code").Value;
        switch (scoring)
        {
            case "PROPOR":
                hqmf.Scoring = MeasureScoring.Proportion;
                break;
            case "RATIO":
                hqmf.Scoring = MeasureScoring.Ratio;
                break;
            case "CONTVAR":
                hqmf.Scoring = MeasureScoring.ContinuousVariable;
                break;
            case "COHORT":
                hqmf.Scoring = MeasureScoring.Cohort;
                break;
            default:
                hqmf.Scoring = MeasureScoring.None;
                break;
        }
    }

    /// <summary>
    /// Finds the first measure attribute whose code element has an attribute named
    /// codeAttributeName with no namespace. For any code other than OTH, that attribute must equal
    /// codeAttributeValue. For OTH only its presence counts; the match is then made on the
    /// originalText element's text, or, when that element is missing, on the displayName element's
    /// value attribute, compared with originalText. For example, the MOBS call matches &lt;code
    /// nullFlavor="OTH"&gt;&lt;originalText&gt;Measure
    /// Observations&lt;/originalText&gt;&lt;/code&gt;, and would also match any other nullFlavor
    /// value.
    /// </summary>
    private MeasureAttributeRef PullMeasureAttribute(IEnumerable<XElement> attributes, string codeAttributeValue, string codeAttributeName = "code",
        string originalText = null)
    {
        var att = attributes.FirstOrDefault(mat =>
        {
            var matCode = mat.ElementNS("code");
            if (matCode == null)
                return false;

            var codeAttribute = matCode.Attribute(codeAttributeName);
            if (codeAttribute == null)
                return false;

            if (codeAttributeValue != "OTH")
                return codeAttribute.Value == codeAttributeValue;

            var originalTextElement = matCode.ElementNS("originalText");
            if (originalTextElement != null)
                return originalTextElement.Value == originalText;

            var displayNameElement = matCode.ElementNS("displayName");
            if (displayNameElement != null)
                return displayNameElement.Attribute("value").Value == originalText;

            return false;
        });

        if (att != null)
        {
            var code = att.ElementNS("code");
            var codeValue = code.AttributeNS(codeAttributeName);
            string name = "";
            // Name prefers a displayName attribute on code, then the originalText element's text,
            // and then the value attribute of a displayName element, which the last branch expects
            // to exist.
            var attName = code.AttributeNS("displayName");
            if (attName != null)
            {
                name = attName.Value;
            }
            else
            {
                if (code.ElementNS("originalText") != null)
                {
                    name = code.ElementNS("originalText").Value;
                }
                else
                {
                    name = code.ElementNS("displayName").Attribute("value").Value;
                }
            }

            // Description prefers the value element's text and falls back to its value attribute
            // when that text is empty; a matched attribute is expected to have a value element.
            string description = "";
            var valueElement = att.ElementNS("value");
            if (!string.IsNullOrEmpty(valueElement.Value))
            {
                description = valueElement.Value;
            }
            else
            {
                description = valueElement.Attribute("value").Value;
            }

            // Code is the searched value rather than one read from the document, so MOBS comes
            // back with Code "OTH".
            return new MeasureAttributeRef { Code = codeAttributeValue, Name = name, Description = description };
        }
            
        // No match yields null, and Parse checks for null before logging each optional attribute.
        return null;
    }
}
