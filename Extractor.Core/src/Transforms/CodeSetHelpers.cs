/*
 * Builds QRDA-side reference objects from an IHealthEvent plus a CodeRootRef, and converts code
 * refs into CodeSetRef, ResultRef and ReasonRef values. Private Create*Ref builders fill the
 * shared fields: IEN and FileId from the event, an effective-time range from its Low and High,
 * Text from the first measure's value set name, and a copied activity code. Most public wrappers
 * then set a template id and optional provider, result, reason or date overrides. Last, they
 * compute SourceId from IEN, FileId, code and template, so Template must be assigned before that
 * step. A few methods use random GUID ids instead, and the remaining helpers derive an encounter
 * class from a visit and a ProviderRef from a provider.
 */
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Extractor.Core.Domain;
using ValueSet = Cqm.Models.Vsac.CodeRef;

namespace Extractor.Core.Transforms;

/// <summary>
/// Shared utilities for converting between CQM model refs and VSAC/QRDA refs.
/// </summary>
public static class CodeSetHelpers
{
    /// <summary>
    /// Joins the four parts with colons, and interpolation turns a null code or template into an
    /// empty segment. So "123", "52", null, "T" gives "123:52::T". The same inputs always give the
    /// same key. Colons inside a part are kept as they are, so the parts cannot be split back out
    /// reliably.
    /// </summary>
    private static string CreateSourceId(string ien, string fileId, string? code, string? template)
    {
        return $"{ien}:{fileId}:{code}:{template}";
    }

    /// <summary>
    /// Create a CodeSetRef from a ValueSet
    /// </summary>
    public static CodeSetRef CreateCodeSetRef(ValueSet set)
    {
        // Copies only Code, CodeSystem and CodeSystemName from the CodeRef alias. Unlike the
        // CodeRootRef overload below, ValueSets is not filled, so a ref built on this path carries
        // no value-set membership.
        return new CodeSetRef
        {
            Code = set.Code,
            CodeSystem = set.CodeSystem,
            CodeSystemName = set.CodeSystemName
        };
    }

    /// <summary>
    /// Create a CodeSetRef from Cqm.Models.Vsac.CodeRootRef
    /// </summary>
    public static CodeSetRef CreateCodeSetRef(this CodeRootRef codeSet)
    {
        // ValueSets is copied into a new List, so later edits to the returned ref's list do not
        // reach the source CodeRootRef. The List constructor throws ArgumentNullException when
        // codeSet.ValueSets is null, so callers must pass a non-null list; an empty one is
        // accepted. Every event builder in this class goes through this overload.
        return new CodeSetRef
        {
            Code = codeSet.Code,
            CodeSystem = codeSet.CodeSystem,
            CodeSystemName = codeSet.CodeSystemName,
            ValueSets = new List<string>(codeSet.ValueSets)
        };
    }

    /// <summary>
    /// Create a MedicationRef from a health event and code
    /// </summary>
    private static MedicationRef CreateMedicationRef(IHealthEvent @event, CodeRootRef code)
    {
        // Base builder for all medication wrappers. It sets no template or SourceId, so each
        // wrapper adds its own template before computing the id. Text is null when Measures is
        // null or empty.
        return new MedicationRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code)
        };
    }

    /// <summary>
    /// Create an AllergyIntoleranceRef from a health event and code
    /// </summary>
    public static AllergyIntoleranceRef CreateAllergyIntolerance(IHealthEvent @event, CodeRootRef code)
    {
        // Template is set in the initializer, so the SourceId computed below already ends with it.
        AllergyIntoleranceRef result = new()
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = "2.16.840.1.113883.10.20.24.3.147"
        };

      // The key uses ActivityCode.Code, so two allergy entries built from the same event record
      // and code get equal SourceIds.
      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create an AdverseEventRef from a health event and code
    /// </summary>
    public static AdverseEventRef CreateAdverseEvent(IHealthEvent @event, CodeRootRef code)
    {
        // Same shape as CreateAllergyIntolerance with a different template, so for the same event
        // and code the two ids differ only in the last segment.
        AdverseEventRef result = new()
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = "2.16.840.1.113883.10.20.24.3.146"
        };

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create an EncounterRef from a health event and code
    /// </summary>
    private static EncounterRef CreateEncounterRef(IHealthEvent @event, CodeRootRef code)
    {
        // Base builder for the encounter wrappers. EffectiveTime is a fresh DateRangeRef on each
        // call, which lets wrappers change its Low or High in place without touching any other
        // ref.
        return new EncounterRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code)
        };
    }

    /// <summary>
    /// Create a ProcedureRef from a health event and code
    /// </summary>
    private static ProcedureRef CreateProcedureRef(IHealthEvent @event, CodeRootRef code)
    {
        // Unlike the other base builders, Text starts as code.Name. CreateProcedurePerformed,
        // CreateDeviceApplied and CreateDeviceOrdered all replace it with the first measure's
        // value set name, so code.Name does not reach the objects those public methods return.
        return new ProcedureRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Name,
            ActivityCode = CreateCodeSetRef(code)
        };
    }

    /// <summary>
    /// Create a PhysicalExamPerformedRef from a health event and code
    /// </summary>
    private static PhysicalExamPerformedRef CreatePhysicalExamPerformedRef(IHealthEvent @event, CodeRootRef code)
    {
        // Fixes the physical exam template here, and both public CreatePhysicalExamPerformed
        // overloads rely on it already being set when they compute SourceId.
        return new PhysicalExamPerformedRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = "2.16.840.1.113883.10.20.24.3.59"
        };
    }

    /// <summary>
    /// Create an AssessmentPerformedRef from a health event and code
    /// </summary>
    private static AssessmentPerformedRef CreateAssessmentPerformedRef(IHealthEvent @event, CodeRootRef code)
    {
        // Uses the same template as the public four-argument CreateAssessmentPerformedRef
        // overload, so both paths produce ids in the same format for the same event and code.
        return new AssessmentPerformedRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = "2.16.840.1.113883.10.20.24.3.144"
        };
    }

    /// <summary>
    /// Create an InterventionPerformedRef from a health event and code
    /// </summary>
    private static InterventionPerformedRef CreateInterventionPerformedRef(IHealthEvent @event, CodeRootRef code)
    {
        // Template is fixed here, and all three CreateInterventionPerformed overloads start from
        // this builder.
        return new InterventionPerformedRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = "2.16.840.1.113883.10.20.24.3.32"
        };
    }

    /// <summary>
    /// Create a ResultActivityRef from a health event and code
    /// </summary>
    private static ResultActivityRef CreateResultActivityRef(IHealthEvent @event, CodeRootRef code)
    {
        // Sets no template. The diagnostic study, intervention order, lab result, lab performed
        // and immunization wrappers each assign their own before computing SourceId.
        return new ResultActivityRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code)
        };
    }

    /// <summary>
    /// Create an OrderActivityRef from a health event and code
    /// </summary>
    private static OrderActivityRef CreateOrderActivityRef(IHealthEvent @event, CodeRootRef code)
    {
        // Base for the diagnostic study order and lab test order wrappers, which add their own
        // templates afterwards.
        return new OrderActivityRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code)
        };
    }

    /// <summary>
    /// Create a refusal ResultActivityRef from a health event, code, and templateId
    /// </summary>
    public static ResultActivityRef CreateRefusal(IHealthEvent @event, CodeRootRef code, string templateId)
    {
        // The template comes from the caller instead of a constant, so one builder serves refusals
        // for any activity type.
        ResultActivityRef result = new()
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = templateId,
        };

        // Chooses the code segment of the SourceId. If the value sets include the
        // "direct-reference-code" marker and Code is non-empty, Code is used; otherwise the first
        // value set entry is used, or null if the list is empty. ValueSets
        // ["direct-reference-code"] with Code "X1" gives "X1", and ["VS-A","VS-B"] gives "VS-A".
        // ["direct-reference-code"] with an empty Code falls back to the marker string itself.
        var valueCode = result.ActivityCode.ValueSets.Contains("direct-reference-code")
            && !string.IsNullOrEmpty(result.ActivityCode.Code)
            ? result.ActivityCode.Code : result.ActivityCode.ValueSets.FirstOrDefault();
        // Unlike the other builders, the third segment here may be a value set entry rather than
        // ActivityCode.Code.
        result.SourceId = CreateSourceId(result.IEN, result.FileId, valueCode, result.Template);
        return result;
    }

    /// <summary>
    /// Create a CommunicationRef from a health event and code
    /// </summary>
    private static CommunicationRef CreateCommunication(IHealthEvent @event, CodeRootRef code)
    {
        // Base builder for both CreateCommunicationPerformed overloads; it sets no template or
        // SourceId.
        return new CommunicationRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code)
        };
    }

    /// <summary>
    /// Create an ActivityRef from a health event and code
    /// </summary>
    private static ActivityRef CreateActivityRef(IHealthEvent @event, CodeRootRef code)
    {
        // Fills only the shared fields and leaves Template and SourceId unset.
        return new ActivityRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code)
        };
    }

    /// <summary>
    /// Create a DiagnosisRef from a health event and code
    /// </summary>
    public static DiagnosisRef CreateDiagnosisRef(this IHealthEvent @event, CodeRootRef code)
    {
        // An extension on the event. Its template is shared with CreateEncounterDiagnosisRef, but
        // this method gets a deterministic SourceId while that one gets a random GUID.
        DiagnosisRef result = new()
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = "2.16.840.1.113883.10.20.24.3.137"
        };

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a SymptomRef from a health event and code
    /// </summary>
    public static SymptomRef CreateSymptom(IHealthEvent @event, CodeRootRef code)
    {
      // Same shape as CreateDiagnosisRef with its own template, so for the same event and code the
      // two ids differ only in the template segment.
      SymptomRef result = new()
      {
          IEN = @event.Id,
          FileId = @event.FileNumber,
          EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
          Text = code.Measures?.FirstOrDefault()?.ValueSetName,
          ActivityCode = CreateCodeSetRef(code),
          Template = "2.16.840.1.113883.10.20.24.3.138"
      };

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
      return result;
    }

    /// <summary>
    /// Create an EncounterDiagnosisRef from a health event and code
    /// </summary>
    public static EncounterDiagnosisRef CreateEncounterDiagnosisRef(IHealthEvent @event, CodeRootRef code)
    {
        // SourceId is a new random GUID rather than a CreateSourceId key. Every call yields a
        // distinct id even for identical inputs, and the id cannot be recomputed later from the
        // event and code.
        return new EncounterDiagnosisRef
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
            Text = code.Measures?.FirstOrDefault()?.ValueSetName,
            ActivityCode = CreateCodeSetRef(code),
            Template = "2.16.840.1.113883.10.20.24.3.137",
            SourceId = Guid.NewGuid().ToString(),
        };
    }

    /// <summary>
    /// Create a ResultRef from a code and result type
    /// </summary>
    public static ResultRef CreateResultRef(this CodeRootRef code, string resultType)
    {
        // Builds a coded result from Code, CodeSystem and a copied ValueSets list; CodeSystemName
        // is not carried over. A null ValueSets makes the List constructor throw. The
        // intervention, physical exam and null-tolerant CreateResultRef overloads call this with
        // "CD".
        return new ResultRef
        {
            ResultType = resultType,
            Code = new CodeSetRef
            {
                Code = code.Code,
                CodeSystem = code.CodeSystem,
                ValueSets = new List<string>(code.ValueSets)
            }
        };
    }

  /// <summary>
  /// Holds only the event's time range and the reason code, with no IEN, FileId or SourceId. It can
  /// be passed to the reason overload of CreateInterventionPerformed, which stores it as
  /// NegationReason.
  /// </summary>
  public static ReasonRef CreateReasonRef(IHealthEvent @event, CodeRootRef code)
  {
      return new ReasonRef
      {
          EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
          ReasonCode = new CodeSetRef
          {
              Code = code.Code,
              CodeSystem = code.CodeSystem,
              ValueSets = new List<string>(code.ValueSets)
          }
      };
  }

  /// <summary>
  /// locationType is stored as Type, and Text is left unset. SourceId is a random GUID, so repeated
  /// calls for the same event never share an id.
  /// </summary>
  public static ParticipantRef CreateParticipantRef(this IHealthEvent @event, CodeRootRef code, string locationType)
  {
    return new ParticipantRef
    {
        IEN = @event.Id,
        FileId = @event.FileNumber,
        EffectiveTime = new DateRangeRef { Low = @event.Low, High = @event.High },
        ActivityCode = CreateCodeSetRef(code),
        Type = locationType,
        SourceId = Guid.NewGuid().ToString()
    };
  }

    /// <summary>
    /// Create an intervention performed ref
    /// </summary>
    public static ResultActivityRef CreateInterventionPerformed(this IHealthEvent @event, CodeRootRef code, ProviderRef? provider = null)
    {
        // AuthorDate comes from the event's Low, which is also the start of the effective time.
        InterventionPerformedRef result = CreateInterventionPerformedRef(@event, code);
        result.AuthorDate = @event.Low;
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Provider = provider;

        // The provider plays no part in the key, so two interventions that differ only in provider
        // get the same SourceId.
        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create an intervention performed ref with reason
    /// </summary>
    public static ResultActivityRef CreateInterventionPerformed(this IHealthEvent @event, CodeRootRef code, ReasonRef reason, ProviderRef? provider = null)
    {
        // Same steps as the plain overload plus NegationReason. The reason does not enter the key,
        // so a negated and a plain intervention for the same event and code share a SourceId.
        InterventionPerformedRef result = CreateInterventionPerformedRef(@event, code);
        result.AuthorDate = @event.Low;
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.NegationReason = reason;
        result.Provider = provider;

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create an intervention performed ref with a coded result attribute
    /// </summary>
    public static ResultActivityRef CreateInterventionPerformed(this IHealthEvent @event, CodeRootRef code, CodeRootRef attribute, ProviderRef? provider = null)
    {
        InterventionPerformedRef result = CreateInterventionPerformedRef(@event, code);
        result.AuthorDate = @event.Low;
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        // A null attribute still yields a ResultRef with ResultType "CD" and no code, so Result is
        // never null on this path.
        result.Result = attribute == null ? new ResultRef { ResultType = "CD" } : CreateResultRef(attribute, "CD");
        result.Provider = provider;

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a diagnostic study order ref
    /// </summary>
    public static OrderActivityRef CreateDiagnosticStudyOrder(IHealthEvent @event, CodeRootRef code)
    {
        // The order builder sets no template, so the assignment below must come before SourceId is
        // computed or the key would miss this template.
        OrderActivityRef result = CreateOrderActivityRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Template = "2.16.840.1.113883.10.20.24.3.17";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a diagnostic study performed ref
    /// </summary>
    public static ResultActivityRef CreateDiagnosticStudyPerformed(this IHealthEvent @event, CodeRootRef code)
    {
        // Passes a null typed as ResultRef?, which selects the three-argument overload and leaves
        // Result null.
        return CreateDiagnosticStudyPerformed(@event, code, (ResultRef?)null);
    }

    /// <summary>
    /// Create a diagnostic study performed ref with date range
    /// </summary>
    public static ResultActivityRef CreateDiagnosticStudyPerformed(this IHealthEvent @event, CodeRootRef code, DateTime low, DateTime high, ResultRef? result)
    {
        // Builds the complete ref first and then replaces EffectiveTime with the caller's low and
        // high. The SourceId already computed contains no dates, so it still matches.
        ResultActivityRef activity = CreateDiagnosticStudyPerformed(@event, code, result);
        activity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        activity.EffectiveTime = new DateRangeRef { Low = low, High = high };

        return activity;
    }

    /// <summary>
    /// Create a diagnostic study performed ref
    /// </summary>
    public static ResultActivityRef CreateDiagnosticStudyPerformed(this IHealthEvent @event, CodeRootRef code, ResultRef? result)
    {
        // The diagnostic study template is set on a plain result activity. The caller's result,
        // which may be null, is stored as given.
        ResultActivityRef activity = CreateResultActivityRef(@event, code);
        activity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        activity.Template = "2.16.840.1.113883.10.20.24.3.18";
        activity.Result = result;

        activity.SourceId = CreateSourceId(activity.IEN, activity.FileId, activity.ActivityCode.Code, activity.Template);
        return activity;
    }

    /// <summary>
    /// Create a procedure performed ref
    /// </summary>
    public static ProcedureRef CreateProcedurePerformed(this IHealthEvent @event, CodeRootRef code, ProviderRef? provider = null)
    {
        // Uses the same template as CreateDeviceApplied, so a procedure and an applied device
        // built from the same event and code get the same SourceId.
        ProcedureRef result = CreateProcedureRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Template = "2.16.840.1.113883.10.20.24.3.64";
        result.Provider = provider;

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a physical exam performed ref
    /// </summary>
    public static PhysicalExamPerformedRef CreatePhysicalExamPerformed(this IHealthEvent @event, CodeRootRef code, CodeRootRef? attribute, DateTime authorDate, ProviderRef? provider = null)
    {
        // AuthorDate comes from the caller rather than the event's Low. A null attribute becomes
        // an empty "CD" result, so Result is always set.
        PhysicalExamPerformedRef result = CreatePhysicalExamPerformedRef(@event, code);
        result.AuthorDate = authorDate;
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Result = attribute == null ? new ResultRef { ResultType = "CD" } : CreateResultRef(attribute, "CD");
        result.Provider = provider;

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a physical exam performed ref with result
    /// </summary>
    public static PhysicalExamPerformedRef CreatePhysicalExamPerformed(this IHealthEvent @event, CodeRootRef code, ResultRef? result, ProviderRef? provider = null)
    {
        // AuthorDate is the event's Low, and the caller's ResultRef is stored as is, even when
        // null; only this overload allows a null Result.
        PhysicalExamPerformedRef peActivity = CreatePhysicalExamPerformedRef(@event, code);
        peActivity.AuthorDate = @event.Low;
        peActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        peActivity.Result = result;
        peActivity.Provider = provider;

        peActivity.SourceId = CreateSourceId(peActivity.IEN, peActivity.FileId, peActivity.ActivityCode.Code, peActivity.Template);
        return peActivity;
    }

    /// <summary>
    /// Create an assessment performed ref
    /// </summary>
    public static AssessmentPerformedRef CreateAssessmentPerformed(this IHealthEvent @event, CodeRootRef code, ProviderRef? provider = null)
    {
        // AuthorDate is the event's Low and no Result is set; the provider is attached but does
        // not affect the key.
        AssessmentPerformedRef result = CreateAssessmentPerformedRef(@event, code);
        result.AuthorDate = @event.Low;
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Provider = provider;

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create an assessment performed ref with result
    /// </summary>
    public static AssessmentPerformedRef CreateAssessmentPerformed(this IHealthEvent @event, CodeRootRef code, ResultRef? result, ProviderRef? provider = null)
    {
        // Same as the provider-only overload, with the caller's result, which may be null, stored
        // as Result.
        AssessmentPerformedRef aActivity = CreateAssessmentPerformedRef(@event, code);
        aActivity.AuthorDate = @event.Low;
        aActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        aActivity.Result = result;
        aActivity.Provider = provider;

        aActivity.SourceId = CreateSourceId(aActivity.IEN, aActivity.FileId, aActivity.ActivityCode.Code, aActivity.Template);
        return aActivity;
    }

    /// <summary>
    /// Create an assessment performed ref
    /// </summary>
    public static AssessmentPerformedRef CreateAssessmentPerformedRef(IHealthEvent @event, CodeRootRef code, DateTime date, ResultRef? result)
    {
        // Built directly rather than through the private builder. AuthorDate, Low and High all
        // come from date, so the event's own Low and High are ignored. A date of D gives a point
        // range D to D.
        AssessmentPerformedRef activity = new()
        {
            IEN = @event.Id,
            FileId = @event.FileNumber,
            AuthorDate = date,
            EffectiveTime = new DateRangeRef { Low = date, High = date },
            ActivityCode = CreateCodeSetRef(code),
            Result = result,
            Template = "2.16.840.1.113883.10.20.24.3.144",
            Text = code.Measures?.FirstOrDefault()?.ValueSetName
        };

        activity.SourceId = CreateSourceId(activity.IEN, activity.FileId, activity.ActivityCode.Code, activity.Template);
        return activity;
    }

    /// <summary>
    /// Create an encounter performed ref
    /// </summary>
    public static EncounterRef CreateEncounterPerformed(this IHealthEvent @event, CodeRootRef code, CodeSetRef encounterClass, CodeRootRef? modifierCode = null)
    {
      // The modifier is optional and is converted only when present; encounterClass is stored
      // exactly as passed.
      EncounterRef result = CreateEncounterRef(@event, code);
      result.EncounterClass = encounterClass;
      result.Modifier = modifierCode != null ? CreateCodeSetRef(modifierCode) : null;
      result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      result.Template = "2.16.840.1.113883.10.20.24.3.23";

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
      return result;
    }

    /// <summary>
    /// Create an encounter performed ref with high time
    /// </summary>
    public static EncounterRef CreateEncounterPerformed(this IHealthEvent @event, CodeRootRef code, CodeSetRef encounterClass, CodeRootRef modifierCode, DateTime high)
    {
      // Only High is replaced, in place, on the range the builder just created, so Low stays the
      // event's Low. The modifier is still null-checked even though the parameter is not marked
      // nullable.
      EncounterRef result = CreateEncounterRef(@event, code);
      result.EncounterClass = encounterClass;
      result.Modifier = modifierCode != null ? CreateCodeSetRef(modifierCode) : null;
      result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      result.Template = "2.16.840.1.113883.10.20.24.3.23";
      result.EffectiveTime.High = high;

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
      return result;
    }

    /// <summary>
    /// Create encounter class from a visit
    /// </summary>
    public static CodeSetRef CreateEncounterClass(this Visit? visit)
    {
      // Arms are tested top to bottom and the first match wins. A visit whose WhereSeen contains
      // "103390000" gets that code even if it is also virtual or an emergency. Emergency is tested
      // before hospital, so a visit matching both gets "EMER". A null visit and any visit matching
      // nothing else both get "AMB".
      string encounterClassCode = visit switch
      {
        null => "AMB",
        _ when visit.WhereSeen.Contains("103390000") => "103390000",
        _ when visit.IsVirtual => "VR",
        _ when visit.IsEmergencyVisit() => "EMER",
        _ when visit.IsHospitalVisit() => "IMP",
        _ when visit.IsEncounterVisit() => "AMB",
        _ => "AMB"
      };

      // Every result carries the same code system and name, whichever arm produced the code.
      return new CodeSetRef
      {
      Code = encounterClassCode,
      CodeSystem = "2.16.840.1.113883.5.4",
      CodeSystemName = "ActCode"
      };
    }

    /// <summary>
    /// Create a device applied ref
    /// </summary>
    public static ProcedureRef CreateDeviceApplied(this IHealthEvent @event, CodeRootRef code)
    {
      // Uses the procedure builder and the procedure performed template, so only the method name
      // separates this from CreateProcedurePerformed, apart from the provider.
      ProcedureRef result = CreateProcedureRef(@event, code);
      result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      result.Template = "2.16.840.1.113883.10.20.24.3.64";

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
      return result;
    }

    /// <summary>
    /// Create a device ordered ref
    /// </summary>
    public static ProcedureRef CreateDeviceOrdered(IHealthEvent @event, CodeRootRef code)
    {
      // Sets the device-ordered template, then copies the activity code into DeviceCode so both
      // fields hold the same coding.
      ProcedureRef result = CreateProcedureRef(@event, code);
      result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      result.Template = "2.16.840.1.113883.10.20.24.3.9";
      result.DeviceCode = result.ActivityCode;

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
      return result;
    }

    /// <summary>
    /// Create an intervention order ref
    /// </summary>
    public static ResultActivityRef CreateInterventionOrder(this IHealthEvent @event, CodeRootRef code, ProviderRef? provider = null)
    {
      // A result activity with the intervention order template. The provider is attached but does
      // not enter the key.
      ResultActivityRef result = CreateResultActivityRef(@event, code);
      result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      result.Template = "2.16.840.1.113883.10.20.24.3.31";
      result.Provider = provider;

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
      return result;
    }

    /// <summary>
    /// Create a communication performed ref
    /// </summary>
    public static CommunicationRef CreateCommunicationPerformed(this IHealthEvent @event, CodeRootRef code)
    {
      // The communication template is set before the key is built, and the event's time range is
      // kept.
      CommunicationRef comActivity = CreateCommunication(@event, code);
      comActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      comActivity.Template = "2.16.840.1.113883.10.20.24.3.156";

      comActivity.SourceId = CreateSourceId(comActivity.IEN, comActivity.FileId, comActivity.ActivityCode.Code, comActivity.Template);
      return comActivity;
    }

    /// <summary>
    /// Create a communication performed ref with low time
    /// </summary>
    public static CommunicationRef CreateCommunicationPerformed(this IHealthEvent @event, CodeRootRef code, DateTime low)
    {
      // Replaces the event's range with a point at low, so Low and High are both the caller's
      // value.
      CommunicationRef comActivity = CreateCommunication(@event, code);
      comActivity.EffectiveTime = new DateRangeRef { Low = low, High = low };
      comActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      comActivity.Template = "2.16.840.1.113883.10.20.24.3.156";

      comActivity.SourceId = CreateSourceId(comActivity.IEN, comActivity.FileId, comActivity.ActivityCode.Code, comActivity.Template);
      return comActivity;
    }

    /// <summary>
    /// Create a laboratory test result ref
    /// </summary>
    public static ResultActivityRef CreateLaboratoryTestResult(IHealthEvent @event, CodeRootRef code)
    {
      // Keeps the event's time range and sets the lab result template.
      ResultActivityRef resultActivity = CreateResultActivityRef(@event, code);
      resultActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      resultActivity.Template = "2.16.840.1.113883.10.20.24.3.40";

      resultActivity.SourceId = CreateSourceId(resultActivity.IEN, resultActivity.FileId, resultActivity.ActivityCode.Code, resultActivity.Template);
      return resultActivity;
    }

    /// <summary>
    /// Create a laboratory test result ref with result and low date
    /// </summary>
    public static ResultActivityRef CreateLaboratoryTestResult(IHealthEvent @event, CodeRootRef code, ResultRef? result, DateTime? low)
    {
      // When low is null the event's range is kept. Otherwise both Low and High become low, giving
      // a point range. Result is stored as given and may be null.
      ResultActivityRef resultActivity = CreateResultActivityRef(@event, code);
      resultActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      resultActivity.Template = "2.16.840.1.113883.10.20.24.3.40";
      resultActivity.Result = result;
      if (low.HasValue) resultActivity.EffectiveTime = new DateRangeRef { Low = low.Value, High = low };

      resultActivity.SourceId = CreateSourceId(resultActivity.IEN, resultActivity.FileId, resultActivity.ActivityCode.Code, resultActivity.Template);
      return resultActivity;
    }

    /// <summary>
    /// Create a laboratory test performed ref
    /// </summary>
    public static ResultActivityRef CreateLaboratoryTestPerformed(IHealthEvent @event, CodeRootRef code)
    {
      // Same as CreateLaboratoryTestResult except for the lab performed template.
      ResultActivityRef resultActivity = CreateResultActivityRef(@event, code);
      resultActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      resultActivity.Template = "2.16.840.1.113883.10.20.24.3.38";

      resultActivity.SourceId = CreateSourceId(resultActivity.IEN, resultActivity.FileId, resultActivity.ActivityCode.Code, resultActivity.Template);
      return resultActivity;
    }

    /// <summary>
    /// Create a laboratory test order ref
    /// </summary>
    public static OrderActivityRef CreateLaboratoryTestOrder(IHealthEvent @event, CodeRootRef code, DateTime? low)
    {
      // When low is given, only Low is set on the new range, so the event's High is dropped and
      // High keeps the DateRangeRef default. When low is null, the event's range is kept.
      OrderActivityRef orderActivity = CreateOrderActivityRef(@event, code);
      orderActivity.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
      if (low.HasValue)
      {
        orderActivity.EffectiveTime = new DateRangeRef { Low = low.Value };
      }

      orderActivity.Template = "2.16.840.1.113883.10.20.24.3.37";

      orderActivity.SourceId = CreateSourceId(orderActivity.IEN, orderActivity.FileId, orderActivity.ActivityCode.Code, orderActivity.Template);
      return orderActivity;
    }

    /// <summary>
    /// Create a result ref from a result type and value
    /// </summary>
    public static ResultRef CreateResultRef(string resultType, string value, string? unit = null)
    {
      // A plain value result without a code. The type, value and optional unit are stored as
      // strings.
      return new ResultRef
      {
      ResultType = resultType,
      Value = value,
      Unit = unit
      };
    }

    /// <summary>
    /// Null-tolerant extension: a null code returns an empty "CD" result instead of throwing.
    /// </summary>
    public static ResultRef CreateResultRef(this CodeRootRef? code)
    {
      if (code == null)
      {
        return new ResultRef { ResultType = "CD" };
      }

      // Because code is a CodeRootRef and not a string, this call goes to the (CodeRootRef,
      // string) overload.
      return CreateResultRef(code, "CD");
    }

    /// <summary>
    /// Produces the same empty "CD" result as the null path of the extension above.
    /// </summary>
    public static ResultRef CreateEmptyResultRef()
    {
        return new ResultRef { ResultType = "CD" };
    }

    /// <summary>
    /// Create a medication order ref
    /// </summary>
    public static MedicationRef CreateMedicationOrder(this IHealthEvent @event, CodeRootRef code)
    {
        // Keeps the event's time range and sets the medication order template.
        MedicationRef result = CreateMedicationRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Template = "2.16.840.1.113883.10.20.24.3.47";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a medication administered ref
    /// </summary>
    public static MedicationRef CreateMedicationAdministered(this IHealthEvent @event, CodeRootRef code)
    {
        // Keeps the event's time range and sets the medication administered template.
        MedicationRef result = CreateMedicationRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Template = "2.16.840.1.113883.10.20.24.3.42";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a medication administered ref with low date
    /// </summary>
    public static MedicationRef CreateMedicationAdministered(this IHealthEvent @event, CodeRootRef code, DateTime? low)
    {
        // With low, the range holds only Low, dropping the event's High; without it, the event's
        // range is kept. The template matches the overload above, so ids agree for the same event
        // and code.
        MedicationRef result = CreateMedicationRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        if (low.HasValue)
        {
            result.EffectiveTime = new DateRangeRef { Low = low.Value };
        }

        result.Template = "2.16.840.1.113883.10.20.24.3.42";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }
        
    /// <summary>
    /// Create a medication discharged ref
    /// </summary>
    public static MedicationRef CreateMedicationDischarged(IHealthEvent @event, CodeRootRef code, DateTime releaseDate)
    {
        // The range becomes a point at releaseDate and the discharge template is set.
        MedicationRef result = CreateMedicationRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.EffectiveTime = new DateRangeRef { Low = releaseDate, High = releaseDate };
        result.Template = "2.16.840.1.113883.10.20.24.3.105";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a medication discharged ref with orderId
    /// </summary>
    public static MedicationRef CreateMedicationDischarged(IHealthEvent @event, CodeRootRef code, string orderId)
    {
        // Keeps the event's range and stores orderId. The order id is not part of the key, so two
        // refs differing only in orderId share a SourceId.
        MedicationRef result = CreateMedicationRef(@event, code);
        result.OrderId = orderId;
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Template = "2.16.840.1.113883.10.20.24.3.105";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a medication dispensed ref
    /// </summary>
    public static MedicationRef CreateMedicationDispensed(IHealthEvent @event, CodeRootRef code, DateTime dispensedDate)
    {
        // The range becomes a point at dispensedDate.
        MedicationRef result = CreateMedicationRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.EffectiveTime = new DateRangeRef { Low = dispensedDate, High = dispensedDate };
        result.Template = "2.16.840.1.113883.10.20.22.4.18"; // C-CDA Medication Dispensed template

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a medication active ref with expiration date
    /// </summary>
    public static MedicationRef CreateMedicationActive(IHealthEvent @event, CodeRootRef code, DateTime? expirationDate, string orderId)
    {
        // High is replaced in place by expirationDate. When that is null it clears the event's
        // High, while Low stays the event's Low. orderId is stored but not used in the key.
        MedicationRef result = CreateMedicationRef(@event, code);
        result.OrderId = orderId;
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.EffectiveTime.High = expirationDate;
        result.Template = "2.16.840.1.113883.10.20.24.3.41";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create an immunization administered ref
    /// </summary>
    public static ResultActivityRef CreateImmunizationAdministered(this IHealthEvent @event, CodeRootRef code)
    {
        // A result activity with the immunization template, keeping the event's time range.
        ResultActivityRef result = CreateResultActivityRef(@event, code);
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Template = "2.16.840.1.113883.10.20.24.3.140";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create an encounter order ref
    /// </summary>
    public static EncounterRef CreateEncounterOrder(IHealthEvent @event, CodeRootRef code, DateTime orderDate)
    {
        // The range is replaced by one holding only orderDate as Low, so the event's High is
        // dropped.
        EncounterRef result = CreateEncounterRef(@event, code);
        result.EffectiveTime = new DateRangeRef { Low = orderDate };
        result.Text = code.Measures?.FirstOrDefault()?.ValueSetName;
        result.Template = "2.16.840.1.113883.10.20.24.3.22";

        result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
        return result;
    }

    /// <summary>
    /// Create a transfer from encounter ref
    /// </summary>
    public static EncounterRef CreateTransferFrom(IHealthEvent @event, CodeRootRef code, DateTime transferDate)
    {
      // Low and High are both set in place to transferDate on the builder's fresh range. Text
      // keeps the first-measure name the builder already assigned.
      EncounterRef result = CreateEncounterRef(@event, code);
      result.EffectiveTime.Low = transferDate;
      result.EffectiveTime.High = transferDate;
      result.Template = "2.16.840.1.113883.10.20.24.3.141";

      result.SourceId = CreateSourceId(result.IEN, result.FileId, result.ActivityCode.Code, result.Template);
      return result;
    }

    /// <summary>
    /// Create a provider reference from a provider domain object
    /// </summary>
    public static ProviderRef? CreateProviderRef(this Provider? provider)
    {
        // A null provider gives a null ref, so callers must handle a null return.
        if (provider == null) return null;

        // After the check above, provider is non-null, so the ?. operators here always go on to
        // the member call.
        ProviderRef result = new()
        {
            Id = provider.Id,
            FirstName = provider?.FirstName(),
            LastName = provider?.LastName(),
            NPI = provider?.Npi
        };

        return result;
    }
}
