using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Extractor.Tests.Builders;

/// <summary>
/// Builds a small Cat I record for measure tests. Each entry's code is given as one string that
/// stands for both the code and the value set holding it, so value set and code tests both match.
/// An entry without an end ends when it starts (a point in time, as the parser makes it).
/// </summary>
public sealed class CatBuilder
{
    public Cat1RootRef Root { get; } = new();

    public CatBuilder(DateTime birth, string gender = "F", string id = "p1")
    {
        Root.Patient = new PatientRef { PatientId = id, BirthTime = birth, AdministrativeGenderCode = gender };
    }

    public PatientRoot Build() => new(Root);

    public static CodeSetRef Code(string code) => new() { Code = code, CodeSystem = "test", ValueSets = { code } };

    /// <summary>A numeric (PQ) result.</summary>
    public static ResultRef Value(string value) => new() { ResultType = "PQ", Value = value };

    /// <summary>A coded (CD) result.</summary>
    public static ResultRef Coded(string code) => new() { ResultType = "CD", Code = Code(code) };

    public CatBuilder Encounter(string code, DateTime low, DateTime? high = null, Action<EncounterRef>? with = null)
        => Add(Root.Encounters, "2.16.840.1.113883.10.20.24.3.23", code, low, high, with);

    /// <summary>A diagnosis without an end is ongoing.</summary>
    public CatBuilder Diagnosis(string code, DateTime low, DateTime? high = null)
        => Add(Root.Diagnosis, "2.16.840.1.113883.10.20.24.3.137", code, low, high, d => d.EffectiveTime.High = high);

    public CatBuilder Procedure(string code, DateTime low, DateTime? high = null)
        => Add(Root.Procedures, "2.16.840.1.113883.10.20.24.3.64", code, low, high, null);

    public CatBuilder Lab(string code, DateTime at, ResultRef? result = null)
        => Add<ResultActivityRef>(Root.ResultActivities, "2.16.840.1.113883.10.20.24.3.38", code, at, null, r => r.Result = result);

    public CatBuilder DiagnosticStudy(string code, DateTime at, ResultRef? result = null)
        => Add<ResultActivityRef>(Root.ResultActivities, "2.16.840.1.113883.10.20.24.3.18", code, at, null, r => r.Result = result);

    public CatBuilder Immunization(string code, DateTime at)
        => Add(Root.ResultActivities, "2.16.840.1.113883.10.20.24.3.140", code, at, null, null);

    public CatBuilder InterventionOrder(string code, DateTime at)
        => Add(Root.ResultActivities, "2.16.840.1.113883.10.20.24.3.31", code, at, null, null);

    public CatBuilder InterventionPerformed(string code, DateTime at)
        => Add(Root.InterventionPerformed, "2.16.840.1.113883.10.20.24.3.32", code, at, null, null);

    public CatBuilder MedicationOrder(string code, DateTime at)
        => Add(Root.Medications, "2.16.840.1.113883.10.20.24.3.47", code, at, null, null);

    public CatBuilder Communication(string code, DateTime at)
        => Add(Root.Communications, "2.16.840.1.113883.10.20.24.3.156", code, at, null, null);

    public CatBuilder Assessment(string code, DateTime at, ResultRef? result = null)
        => Add<AssessmentPerformedRef>(Root.AssessmentPerformed, "2.16.840.1.113883.10.20.24.3.144", code, at, null, a => a.Result = result);

    public CatBuilder PhysicalExam(string code, DateTime at, ResultRef? result = null)
        => Add<PhysicalExamPerformedRef>(Root.PhysicalExamsPerformed, "2.16.840.1.113883.10.20.24.3.59", code, at, null, p => p.Result = result);

    /// <summary>Adds any entry; with sets what the shortcuts above leave out (negation, reasons, ...).</summary>
    public CatBuilder Add<T>(List<T> list, string template, string code, DateTime low, DateTime? high, Action<T>? with) where T : ActivityRef, new()
    {
        var entry = new T
        {
            SourceId = Guid.NewGuid().ToString("N"),
            Template = template,
            ActivityCode = Code(code),
            EffectiveTime = new DateRangeRef(low, high ?? low)
        };
        with?.Invoke(entry);
        list.Add(entry);
        return this;
    }
}
