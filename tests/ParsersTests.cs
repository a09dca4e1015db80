using Cqm.Models.Core;
using Cqm.Models.Vsac;
using Cqm.Parsers.Onc;
using Cqm.Parsers.Qrda.Cat1;
using Cqm.Parsers.Vsac;
using Microsoft.Extensions.DependencyInjection;
using Raven.Client.Documents;

namespace Extractor.Tests;

public class ParsersTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance, and so a new host, for each test; DisposeAsync releases it
    /// after the test.
    /// </summary>
    private readonly TestHost host = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await host.DisposeAsync();

    private string Write(string xml)
    {
        // The N format gives 32 hex digits without hyphens, so every call writes a new file and no
        // test overwrites another's XML.
        var path = Path.Combine(host.ContentRoot, Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>
    /// One patient with id 42, two performers of which only the first carries an id extension, and
    /// one section of five entries. The entries are an encounter, a diagnosis observation wrapped
    /// in an act, a medication administration, a lab result and an observation with an unparsed
    /// template. Other tests edit this text with string replacements, so those exact substrings
    /// matter.
    /// </summary>
    private const string Cat1 = """
        <ClinicalDocument xmlns="urn:hl7-org:v3" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:sdtc="urn:hl7-org:sdtc">
          <id root="doc-1"/>
          <recordTarget><patientRole>
            <id root="1.3.6.1.4.1.115" extension="42"/>
            <addr><streetAddressLine>1 Main St</streetAddressLine><city>Town</city><state>OK</state><postalCode>74000</postalCode><country>US</country></addr>
            <telecom value="tel:+1-555-0100"/>
            <patient>
              <name><given>Ann</given><family>Smith</family></name>
              <administrativeGenderCode code="F"/>
              <birthTime value="19600101"/>
            </patient>
          </patientRole></recordTarget>
          <documentationOf><serviceEvent>
            <performer><assignedEntity>
              <id root="2.16.840.1.113883.4.6" extension="1234567890"/>
              <assignedPerson><name><given>Bob</given><family>Jones</family></name></assignedPerson>
            </assignedEntity></performer>
            <performer><assignedEntity>
              <id root="2.16.840.1.113883.19.5"/>
              <assignedPerson><name><given>No</given><family>Number</family></name></assignedPerson>
            </assignedEntity></performer>
          </serviceEvent></documentationOf>
          <component><structuredBody><component><section>
            <templateId root="2.16.840.1.113883.10.20.17.2.4"/>
            <entry><encounter classCode="ENC" moodCode="EVN">
              <templateId root="2.16.840.1.113883.10.20.22.4.49"/>
              <templateId root="2.16.840.1.113883.10.20.24.3.23"/>
              <id root="1.3.6.1.4.1.115" extension="9000001:9000010:1:1"/>
              <code code="99213" codeSystem="2.16.840.1.113883.6.12"/>
              <text>Office visit</text>
              <effectiveTime><low value="20250301093000"/><high value="20250301100000"/></effectiveTime>
            </encounter></entry>
            <entry><act classCode="ACT" moodCode="EVN">
              <templateId root="2.16.840.1.113883.10.20.24.3.137"/>
              <entryRelationship typeCode="SUBJ"><observation classCode="OBS" moodCode="EVN">
                <id root="1.3.6.1.4.1.115" extension="dx-1"/>
                <effectiveTime><low value="20250301"/></effectiveTime>
                <value xsi:type="CD" code="44054006" codeSystem="2.16.840.1.113883.6.96"/>
              </observation></entryRelationship>
            </act></entry>
            <entry><substanceAdministration classCode="SBADM" moodCode="EVN">
              <templateId root="2.16.840.1.113883.10.20.22.4.16"/>
              <templateId root="2.16.840.1.113883.10.20.24.3.41"/>
              <id root="1.3.6.1.4.1.115" extension="med-1"/>
              <effectiveTime xsi:type="IVL_TS"><low value="20250301"/></effectiveTime>
              <consumable><manufacturedProduct><manufacturedMaterial><code code="860975" codeSystem="2.16.840.1.113883.6.88"/></manufacturedMaterial></manufacturedProduct></consumable>
            </substanceAdministration></entry>
            <entry><observation classCode="OBS" moodCode="EVN">
              <templateId root="2.16.840.1.113883.10.20.24.3.38"/>
              <id root="1.3.6.1.4.1.115" extension="lab-1"/>
              <code code="4548-4" codeSystem="2.16.840.1.113883.6.1"/>
              <effectiveTime value="20250302"/>
              <value xsi:type="PQ" value="7.1" unit="%"/>
            </observation></entry>
            <entry><observation classCode="OBS" moodCode="EVN">
              <templateId root="2.16.840.1.113883.10.20.99.9"/>
            </observation></entry>
          </section></component></structuredBody></component>
        </ClinicalDocument>
        """;

    private void SaveCode(string code, string codeSystem, string valueSet)
    {
        // The session opens the named database rather than the store's default, and only
        // SaveChanges commits the record.
        using var session = host.Services.GetRequiredService<IDocumentStore>().OpenSession("ecqm.reference.2025");
        // Links one code and code system to a value set under CMS122v13; Name repeats the code.
        session.Store(new CodeRootRef { Code = code, CodeSystem = codeSystem, Name = code, Measures = { new MeasureQdmRef { Measure = "CMS122v13", ValueSet = valueSet } } });
        session.SaveChanges();
    }

    [Fact]
    public void Cat1DocumentIsReadIntoPatientProvidersAndEntriesWithTheirValueSets()
    {
        // Only the encounter and lab codes are stored, which leaves the diagnosis code without a
        // record.
        SaveCode("99213", "2.16.840.1.113883.6.12", "2.16.840.1.113883.3.464.1003.101.12.1001");
        SaveCode("4548-4", "2.16.840.1.113883.6.1", "2.16.840.1.113883.3.464.1003.198.12.1013");

        var doc = host.Services.GetRequiredService<Cat1R4V8Parser>().Parse(Write(Cat1));

        // The document id's root becomes SourceId.
        Assert.Equal("doc-1", doc.SourceId);
        // The patient id is the extension of the patientRole id, not its root.
        Assert.Equal(("42", "Ann", "Smith", "F"), (doc.Patient.PatientId, doc.Patient.Name.Given, doc.Patient.Name.Family, doc.Patient.AdministrativeGenderCode));
        // An eight-digit birthTime is read as a date at midnight.
        Assert.Equal(new DateTime(1960, 1, 1), doc.Patient.BirthTime);
        // The performer with no NPI, CCN or TIN is not kept.
        Assert.Equal("1234567890", Assert.Single(doc.Providers).NPI);

        var encounter = Assert.Single(doc.Encounters);
        // The id extension is split at its colons; the first two parts become IEN and FileId, and
        // the rest are not checked.
        Assert.Equal(("9000001", "9000010"), (encounter.IEN, encounter.FileId));
        // The value set comes from the record stored for 99213 with its code system.
        Assert.Equal(new[] { "2.16.840.1.113883.3.464.1003.101.12.1001" }, encounter.ActivityCode.ValueSets);
        // A timestamp with no offset keeps its clock time, so 100000 becomes 10:00.
        Assert.Equal(new DateTime(2025, 3, 1, 10, 0, 0), encounter.EffectiveTime.High);
        var lab = Assert.Single(doc.ResultActivities);
        // A PQ value is kept as the string 7.1 with its unit, not as a number.
        Assert.Equal(("7.1", "%"), (lab.Result.Value, lab.Result.Unit));
        Assert.Equal(new[] { "2.16.840.1.113883.3.464.1003.198.12.1013" }, lab.ActivityCode.ValueSets);
        // A code the code sets do not hold keeps its code with no value sets.
        var diagnosis = Assert.Single(doc.Diagnosis);
        Assert.Equal("44054006", diagnosis.ActivityCode.Code);
        Assert.Empty(diagnosis.ActivityCode.ValueSets);
        // The medication code is taken from the consumable's manufactured material.
        Assert.Equal("860975", Assert.Single(doc.Medications).ActivityCode.Code);
        // The entry whose template no parser knows is skipped.
        Assert.Empty(doc.Activities);
    }

    [Fact]
    public void Cat1EncounterWithoutTextAndWithAWesternOffsetIsReadFromThePatientDataSectionBeforeAnother()
    {
        // Three edits: the encounter loses its text element, its end time gains a -0500 offset,
        // and a second section with another template follows the patient data section.
        var xml = Cat1.Replace("<text>Office visit</text>", "").Replace("20250301100000", "20250301100000-0500")
            .Replace("</section></component></structuredBody>", "</section></component><component><section><templateId root=\"2.16.840.1.113883.10.20.24.2.2\"/></section></component></structuredBody>");

        var encounter = Assert.Single(host.Services.GetRequiredService<Cat1R4V8Parser>().Parse(Write(xml)).Encounters);
        // With the offset, the end is still read as 10:00, and the added section neither drops nor
        // repeats the encounter.
        Assert.Equal((10, 0), (encounter.EffectiveTime.High!.Value.Hour, encounter.EffectiveTime.High.Value.Minute));
    }

    [Fact]
    public void ParsedCat1EntriesShowInTheViewTheirTemplateSelects()
    {
        // PatientRoot sorts the parsed entries into views by their templates.
        var patient = new PatientRoot(host.Services.GetRequiredService<Cat1R4V8Parser>().Parse(Write(Cat1)));

        Assert.Single(patient.EncountersPerformed);
        // A performed encounter does not also show as an order.
        Assert.Empty(patient.EncounterOrders);
        Assert.Single(patient.Diagnosis);
        Assert.Single(patient.MedicationsActive);
        // An administered medication shows as active, not as ordered.
        Assert.Empty(patient.MedicationsOrdered);
        Assert.Single(patient.LaboratoryTestPerformed);
        // The birth time becomes the low bound of the Birth view's effective time.
        Assert.Equal(new DateTime(1960, 1, 1), patient.Birth.EffectiveTime.Low);
    }

    /// <summary>
    /// The single $ makes {scoring} the only interpolation, placing the scoring code in the
    /// MSRSCORE attribute. The document has IPOP and DENOM attributes but none for NUMER. It has
    /// one definition with a value set and one without, and four population entries, one of them
    /// negated.
    /// </summary>
    private static string Hqmf(string scoring) => $"""
        <QualityMeasureDocument xmlns="urn:hl7-org:v3">
          <id root="measure-guid"/>
          <title>Diabetes: HbA1c Poor Control</title>
          <text>Share of patients with HbA1c above 9%</text>
          <setId root="set-guid"/>
          <versionNumber value="13.0.000"/>
          <subjectOf><measureAttribute><code code="MSRSCORE"/><value code="{scoring}"/></measureAttribute></subjectOf>
          <subjectOf><measureAttribute><code code="IPOP" displayName="Initial Population"/><value value="Patients 18-75 with diabetes"/></measureAttribute></subjectOf>
          <subjectOf><measureAttribute><code code="DENOM" displayName="Denominator"/><value value="Equals Initial Population"/></measureAttribute></subjectOf>
          <definition><valueSet><id root="2.16.840.1.113883.3.464.1003.103.12.1001"/></valueSet></definition>
          <definition><observation/></definition>
          <component><section>
            <code code="57026-7"/>
            <entry><observation><id root="ipp-1"/><value code="IPP"/></observation></entry>
            <entry><observation><id root="denom-1"/><value code="DENOM"/></observation></entry>
            <entry><observation actionNegationInd="true"><id root="denex-1"/><value code="DENOM"/></observation></entry>
            <entry><observation><id root="numer-1"/><value code="NUMER"/></observation></entry>
          </section></component>
        </QualityMeasureDocument>
        """;

    [Fact]
    public void HqmfDocumentIsReadIntoHeaderAttributesValueSetsAndPopulations()
    {
        // PROPOR is the scoring code that maps to Proportion.
        var hqmf = host.Services.GetRequiredService<HqmfParser>().Parse(Write(Hqmf("PROPOR")));

        Assert.Equal(("measure-guid", "set-guid", "13.0.000"), (hqmf.Id, hqmf.SetId, hqmf.Version));
        Assert.Equal("Diabetes: HbA1c Poor Control", hqmf.Title);
        Assert.Equal(MeasureScoring.Proportion, hqmf.Scoring);
        // The attribute's displayName becomes the name and its value text the description.
        Assert.Equal(("Initial Population", "Patients 18-75 with diabetes"), (hqmf.IPOP.Name, hqmf.IPOP.Description));
        // No NUMER measure attribute is present, so this stays null while the numerator entry
        // still yields an id.
        Assert.Null(hqmf.NUMER);
        // Only the definition holding a valueSet id contributes; the bare observation definition
        // adds nothing.
        Assert.Equal(new[] { "2.16.840.1.113883.3.464.1003.103.12.1001" }, hqmf.ValueSets);
        // Population ids are the id roots of section entries, grouped by their value code.
        Assert.Equal(new[] { "ipp-1" }, hqmf.PatientPopulationIds);
        // Denominator and its exclusion share the DENOM code and are told apart by actionNegationInd.
        Assert.Equal(new[] { "denom-1" }, hqmf.DenominatorIds);
        Assert.Equal(new[] { "denex-1" }, hqmf.DenominatorExclusionIds);
        Assert.Equal(new[] { "numer-1" }, hqmf.NumeratorIds);
        // No entry is a numerator exclusion, and the list is empty rather than null.
        Assert.Empty(hqmf.NumeratorExclusionIds);
    }

    [Fact]
    public void UnknownHqmfScoringLeavesScoringUnset()
    {
        // An unknown code falls back to None instead of failing the parse.
        Assert.Equal(MeasureScoring.None, host.Services.GetRequiredService<HqmfParser>().Parse(Write(Hqmf("OTHER"))).Scoring);
    }

    /// <summary>
    /// Four value sets: an active office visit set with two concepts and groups pairing this
    /// measure with a category, and an active diabetes set tied to the measure but with no
    /// category. The other two are an inactive set and an active set for another measure. A group's
    /// ID links a CATEGORY keyword to the eCQM ID group that has the same ID.
    /// </summary>
    private const string Vsac = """
        <RetrieveMultipleValueSetsResponse xmlns="urn:ihe:iti:svs:2008">
          <DescribedValueSet ID="2.16.840.1.113883.3.464.1003.101.12.1001" displayName="Office Visit">
            <ConceptList>
              <Concept code="99213" codeSystem="2.16.840.1.113883.6.12" codeSystemName="CPT" displayName="Office visit, established"/>
              <Concept code="99214" codeSystem="2.16.840.1.113883.6.12" codeSystemName="CPT" displayName="Office visit, moderate"/>
            </ConceptList>
            <Status>Active</Status>
            <Group ID="1" displayName="CATEGORY"><Keyword>Procedure</Keyword></Group>
            <Group ID="2" displayName="CMS eCQM ID"><Keyword>CMS122v13</Keyword></Group>
            <Group ID="2" displayName="CATEGORY"><Keyword>Encounter</Keyword></Group>
          </DescribedValueSet>
          <DescribedValueSet ID="2.16.840.1.113883.3.464.1003.103.12.1001" displayName="Diabetes">
            <ConceptList><Concept code="44054006" codeSystem="2.16.840.1.113883.6.96" codeSystemName="SNOMEDCT" displayName="Diabetes type 2"/></ConceptList>
            <Status>Active</Status>
            <Group ID="3" displayName="CMS eCQM ID"><Keyword>CMS122v13</Keyword></Group>
          </DescribedValueSet>
          <DescribedValueSet ID="retired" displayName="Retired">
            <ConceptList/>
            <Status>Inactive</Status>
            <Group ID="4" displayName="CMS eCQM ID"><Keyword>CMS122v13</Keyword></Group>
          </DescribedValueSet>
          <DescribedValueSet ID="other" displayName="Other measure">
            <ConceptList/>
            <Status>Active</Status>
            <Group ID="5" displayName="CMS eCQM ID"><Keyword>CMS165v13</Keyword></Group>
          </DescribedValueSet>
        </RetrieveMultipleValueSetsResponse>
        """;

    [Fact]
    public void VsacDocumentIsReadIntoTheMeasuresActiveValueSetsWithTheirCodes()
    {
        // The measure id picks which value sets are kept.
        var valueSets = host.Services.GetRequiredService<ValueSetParser>().Parse("CMS122v13", Write(Vsac));

        // Inactive value sets and those of other measures are left out.
        Assert.Equal(new[] { "Office Visit", "Diabetes" }, valueSets.Select(v => v.Name));
        // Kept sets come back in document order, so index 0 is the office visit set.
        var office = valueSets[0];
        Assert.Equal(new[] { "99213", "99214" }, office.Codes.Select(c => c.Code));
        // CodeSystemName comes from each concept's codeSystemName attribute.
        Assert.Equal("CPT", office.Codes[0].CodeSystemName);
        // The category is the one grouped with this measure's id.
        var measure = Assert.Single(office.Measures);
        // Group ID 2 holds both CMS122v13 and Encounter, so Encounter is chosen, while Procedure
        // sits under ID 1 and is ignored. ValueSet is the set's own ID.
        Assert.Equal(("CMS122v13", "Encounter", office.Id), (measure.Measure, measure.QdmCategory, measure.ValueSet));
        // A value set with no category for the measure is filed as General.
        Assert.Equal("General", Assert.Single(valueSets[1].Measures).QdmCategory);
    }
}
