using Cqm.Models.Onc;
using Cqm.Models.Qrda;
using Extractor.Core.Domain;
using Extractor.Core.Models;
using Extractor.Core.Repositories;
using Extractor.Core.Services;
using Extractor.Core.Translators;
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Infrastructure.Services;

/// <summary>
/// Lists a tenant's patients from RPMS and turns one patient's record into a Cat I record with the
/// translators, which look codes up in the tenant's reference database.
/// </summary>
public class ExtractionService : IExtractionService
{
    private readonly IPatientRepository patientRepository;
    /// <summary>
    /// Gives each GenerateCat1Async call its own scope, so the scoped tenant provider and the
    /// services that read it are not shared between calls or tenants.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;

    public ExtractionService(IPatientRepository patientRepository, IServiceScopeFactory scopeFactory)
    {
        this.patientRepository = patientRepository;
        this.scopeFactory = scopeFactory;
    }

    public async Task<IEnumerable<(long id, string name)>> GetPatientsAsync(Tenant tenant, DateTime startDate, DateTime endDate)
    {
        // The date range is passed through unchanged; no filtering or ordering happens here.
        return await patientRepository.GetPatientListByVisitDate(tenant, startDate, endDate);
    }

    /// <summary>
    /// The patient goes through PatientTranslator, the visits through VisitTranslator with the
    /// tenant's reporting program, and the patient's own lists through their translators; each
    /// event is added to the list of its type, payers to the patient.
    /// </summary>
    public async Task<Cat1RootRef> GenerateCat1Async(Tenant tenant, long patientId, DateTime startDate, DateTime endDate, MeasureTarget measureTarget)
    {
        // The repository takes the id as a string. The patient is read before the scope exists, so
        // this call does not depend on the tenant provider.
        var patient = await patientRepository.GetPatientById(tenant, patientId.ToString(), startDate, endDate);

        using var scope = scopeFactory.CreateScope();
        // Must run before the first GetRequiredService below: the provider holds no tenant until
        // it is set, and services resolved in this scope read the tenant from it.
        scope.ServiceProvider.GetRequiredService<ITenantProvider>().SetTenant(tenant.Id);
        var translators = scope.ServiceProvider;

        // Patient is assigned in the initializer, before any event is added, because Add puts
        // payer events into root.Patient.Payers.
        var root = new Cat1RootRef { Patient = translators.GetRequiredService<PatientTranslator>().Translate(patient, tenant, startDate) };
        // Each Translate call runs here, in the listed order, as the chain is built. Concat keeps
        // that order, so within each root list the events appear in translator order. Only the
        // visits receive the tenant's reporting program, and the characteristics translator takes
        // the whole patient and the start date.
        var events = translators.GetRequiredService<VisitTranslator>().Translate(patient.Visits, tenant.Server.ReportingProgram)
            .Concat(translators.GetRequiredService<PatientProblemsTranslator>().Translate(patient.Problems.Cast<IProblem>().ToList()))
            .Concat(translators.GetRequiredService<PatientAllergiesTranslator>().Translate(patient.Allergies))
            .Concat(translators.GetRequiredService<ImmunizationTranslator>().Translate(patient.Immunizations))
            .Concat(translators.GetRequiredService<PastCptTranslator>().Translate(patient.PastCpts))
            .Concat(translators.GetRequiredService<ExamTranslator>().Translate(patient.Exams))
            .Concat(translators.GetRequiredService<PatientRefusalsTranslator>().Translate(patient.Refusals))
            .Concat(translators.GetRequiredService<PatientRequestConsultTranslator>().Translate(patient.Consultations))
            .Concat(translators.GetRequiredService<PatientReferralTranslator>().Translate(patient.Referrals))
            .Concat(translators.GetRequiredService<UnitDoseTranslator>().Translate(patient.UnitDoses))
            .Concat(translators.GetRequiredService<NonVerifiedOrderTranslator>().Translate(patient.NonVerifiedOrders))
            .Concat(translators.GetRequiredService<BcmaMedicationLogTranslator>().Translate(patient.MedicationLogs))
            .Concat(translators.GetRequiredService<RadiologyTranslator>().Translate(patient.PastRadiologies))
            .Concat(translators.GetRequiredService<VisitLabTranslator>().Translate(patient.PastLabs))
            .Concat(translators.GetRequiredService<ProcedureTranslator>().Translate(patient.PastProcedures))
            .Concat(translators.GetRequiredService<VisitMedicationTranslator>().Translate(patient.PastMedications))
            .Concat(translators.GetRequiredService<PurposeOfVisitTranslator>().Translate(patient.PastPovs))
            .Concat(translators.GetRequiredService<MeasurementTranslator>().Translate(patient.PastMeasurements))
            .Concat(translators.GetRequiredService<PatientMedicationOrderTranslator>().Translate(patient.MedicationOrders))
            .Concat(translators.GetRequiredService<PatientLabOrderTranslator>().Translate(patient.LabOrders))
            .Concat(translators.GetRequiredService<PatientBiContraindicationTranslator>().Translate(patient.BiContradictions))
            .Concat(translators.GetRequiredService<PatientReproductiveFactorsTranslator>().Translate(patient.ReproductiveFactors))
            .Concat(translators.GetRequiredService<PatientCharacteristicsTranslator>().Translate(patient, startDate));

        // Enumerating inside the method matters: any translator output that is still lazy is
        // produced here, while the scope is alive. A null event matches no case in Add and is
        // dropped.
        foreach (var @event in events)
            Add(root, @event);

        return root;
    }

    /// <summary>
    /// A subtype is matched before its base; characteristics with no code come through as null
    /// and are left out.
    /// </summary>
    private static void Add(Cat1RootRef root, EventRef @event)
    {
        // There is no default branch, so an event of a type not listed is dropped without error.
        // C# rejects a case that an earlier case already covers, so a base type cannot be moved
        // above its subtype.
        switch (@event)
        {
            case DiagnosisRef diagnosis: root.Diagnosis.Add(diagnosis); break;
            case EncounterRef encounter: root.Encounters.Add(encounter); break;
            case AllergyIntoleranceRef allergy: root.AllergyIntoleranceActivities.Add(allergy); break;
            case InterventionPerformedRef intervention: root.InterventionPerformed.Add(intervention); break;
            case CommunicationRef communication: root.Communications.Add(communication); break;
            case SymptomRef symptom: root.Symptoms.Add(symptom); break;
            case MedicationRef medication: root.Medications.Add(medication); break;
            case PayerRef payer: root.Patient.Payers.Add(payer); break;
            case PhysicalExamPerformedRef exam: root.PhysicalExamsPerformed.Add(exam); break;
            case AssessmentPerformedRef assessment: root.AssessmentPerformed.Add(assessment); break;
            case OrderActivityRef order: root.OrderActivities.Add(order); break;
            case ProcedureRef procedure: root.Procedures.Add(procedure); break;
            case ResultActivityRef result: root.ResultActivities.Add(result); break;
            case ActivityRef activity: root.Activities.Add(activity); break;
        }
    }
}
