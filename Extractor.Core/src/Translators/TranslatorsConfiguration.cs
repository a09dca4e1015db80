/*
 * Registers the translators and encounter-attribute classes with the dependency-injection
 * container so consumers can resolve them. Every entry is transient, so each resolution builds a
 * new instance and takes its constructor dependencies, such as ICodeSetService, from the same
 * container. Those dependencies have to be registered as well, or resolution throws.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Extractor.Core.Translators;

public static class TranslatorsConfiguration
{
    public static void AddTranslators(this IServiceCollection services)
    {
        // Each registration maps only the concrete class, so consumers must request that class
        // rather than an interface it implements, such as IVisitTranslator<VTreatmentRegimen>.
        services.AddTransient<VisitTranslator>();
        services.AddTransient<ImmunizationTranslator>();
        services.AddTransient<VisitCptTranslator>();
        services.AddTransient<PastCptTranslator>();
        services.AddTransient<PurposeOfVisitTranslator>();
        services.AddTransient<ProcedureTranslator>();
        services.AddTransient<HealthFactorsTranslator>();
        services.AddTransient<PatientEducationTranslator>();
        services.AddTransient<ReferralTranslator>();
        services.AddTransient<TreatmentRegimenTranslator>();
        services.AddTransient<ExamTranslator>();
        services.AddTransient<InfantFeedingTranslator>();
        services.AddTransient<VisitLabTranslator>();
        services.AddTransient<MicroBiologiesTranslator>();
        services.AddTransient<MeasurementTranslator>();
        services.AddTransient<DeliveryTranslator>();
        services.AddTransient<RadiologyTranslator>();
        services.AddTransient<AmiTranslator>();
        services.AddTransient<PatientAllergiesTranslator>();
        services.AddTransient<PatientProblemsTranslator>();
        services.AddTransient<PatientRefusalsTranslator>();
        services.AddTransient<PatientRequestConsultTranslator>();
        services.AddTransient<PatientReferralTranslator>();
        services.AddTransient<UnitDoseTranslator>();
        services.AddTransient<BcmaMedicationLogTranslator>();
        services.AddTransient<NonVerifiedOrderTranslator>();
        services.AddTransient<VisitMedicationTranslator>();
        services.AddTransient<PatientMedicationOrderTranslator>();
        services.AddTransient<PayerTranslator>();
        services.AddTransient<FaceToFaceAndWhereSeenTranslator>();
        services.AddTransient<PatientAdmissionTranslator>();
        services.AddTransient<PatientTranslator>();

        services.AddTransient<EmergencyVisitTranslator>();
        services.AddTransient<ERDischargeDisposition>();

        services.AddTransient<EncounterDiagnosis>();
        services.AddTransient<EncounterDiagnosisMeasurement>();
        services.AddTransient<EncounterDiagnosisVDelivery>();
        services.AddTransient<HospitalizationDischargeDisposition>();
        services.AddTransient<PayerTranslator>();
        services.AddTransient<PatientCharacteristicsTranslator>();

        // TransferOfCareAttribute implements IEncounterAttributes<ERVisit> but is still registered
        // here under its own type only.
        services.AddTransient<TransferOfCareAttribute>();
        services.AddTransient<HospitalizationAdmissionTransferOfCareAttribute>();
        services.AddTransient<PatientMovementICUTransferAttribute>();
        services.AddTransient<EncounterInpatientProblems>();
        
        services.AddTransient<PatientLabOrderTranslator>();

        services.AddTransient<PatientBiContraindicationTranslator>();
        services.AddTransient<VisitDentalTranslator>();
        services.AddTransient<PatientReproductiveFactorsTranslator>();

        // A new translator is resolvable only after a line is added to this method.
        services.AddTransient<VisitHSLOCCode>();
    }
}
