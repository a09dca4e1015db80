/*
 * Evaluates a per-patient hospital measure over delivery encounters, reporting patient population,
 * denominator and denominator exclusion as counts of encounters. PatientPopulation must run first:
 * it creates the CMS1028v3Query held in the shared Query field, which Denominator and
 * DenominatorExclusion then read and which is null before that call. The nested query builds
 * encounter sets in layers. Inpatient encounters ending in the period are narrowed to ages in the
 * 8 to 64 Between range, then to those with a delivery procedure during the hospitalization, then
 * to those with gestational age of at least 20 weeks. Transfusion, hysterectomy, expiration,
 * complication and COVID sets filter that 20-week set and are combined with LINQ Union, Intersect
 * and Except.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
public abstract class CMS1028v3EvaluatorBase: LogicEvaluator
{
    /// <summary>
    /// Codes and value set identifiers below are passed to HasActivity, HasDiagnosis or
    /// ValueSets.Contains to select matching encounters, diagnoses and procedures.
    /// </summary>
    public const string AssessmentPerformed_DateAndTimeOfObstetricDeliveryCode = "93857-1";
    public const string AssessmentPerformed_DeliveryDateEstimatedCode = "11778-8";
    public const string AssessmentPerformed_EstimatedGestationalAgeAtDelivery = "2.16.840.1.113762.1.4.1045.26";
    public const string Diagnosis_20to42PlusWeeksGestation = "2.16.840.1.113762.1.4.1110.67";
    public const string Diagnosis_COVID19Confirmed = "2.16.840.1.113762.1.4.1029.373";
    public const string Discharge_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
    public const string Diagnosis_PlacentaIncretaOrPercreta = "2.16.840.1.113762.1.4.1029.388";
    public const string Diagnosis_RespiratoryConditionsRelatedToCOVID19 = "2.16.840.1.113762.1.4.1029.376";
    public const string Diagnosis_SevereMaternalMorbidityDiagnoses = "2.16.840.1.113762.1.4.1029.255";
    public const string EncounterPerformed_EDVisitAndOBTriage = "2.16.840.1.113762.1.4.1029.369";
    public const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    public const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
    public const string LaboratoryTestPerformed_Hematocrit = "2.16.840.1.113762.1.4.1045.114";
    public const string LaboratoryTestPerformed_WhiteBloodCellsCount = "2.16.840.1.113762.1.4.1045.129";
    public const string PhysicalExamPerformed_HeartRateCode = "8867-4";
    public const string PhysicalExamPerformed_SystolicBloodPressureCode = "8480-6";
    public const string ProcedurePerformed_BloodTransfusion = "2.16.840.1.113762.1.4.1029.213";
    public const string ProcedurePerformed_ConversionofCardiacRhythm = "2.16.840.1.113762.1.4.1029.357";
    public const string ProcedurePerformed_DeliveryProcedures = "2.16.840.1.113762.1.4.1045.59";
    public const string ProcedurePerformed_Hysterectomy = "2.16.840.1.113762.1.4.1029.358";
    public const string ProcedurePerformed_RespiratorySupportProceduresRelatedToCOVID19 = "2.16.840.1.113762.1.4.1029.379";
    public const string ProcedurePerformed_SevereMaternalMorbidityProcedures = "2.16.840.1.113762.1.4.1029.256";
    public const string ProcedurePerformed_Tracheostomy = "2.16.840.1.113762.1.4.1029.359";
    public const string ProcedurePerformed_Ventilation = "2.16.840.1.113762.1.4.1029.360";
    
    /// <summary>
    /// Assigned only in PatientPopulation. Each call replaces it with a new query, so sets cached
    /// in the previous query's private fields are not reused for the next patient.
    /// </summary>
    protected CMS1028v3Query Query;
    /// <summary>
    /// Present-on-admission values accepted by POA_NoOrUnableToDetermine. A severe maternal
    /// morbidity diagnosis counts only when its PresentOnAdmission equals one of these strings
    /// exactly.
    /// </summary>
    protected static readonly string[] PresentOnAdmission_NoUnableToDetermine = new string[] { "N", "U", "W" };
    protected static readonly string[] PresentOnAdmission_YesOrExempt = new string[] { "1", "Y" };
    public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
// If the 20-week delivery set is empty, neither SetInitialPopulation nor SetDenominator is called,
// so the result keeps whatever denominator it already held.
var disc =Query.DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation;
if (disc.Count != 0)
{
Query.SetInitialPopulation(disc);
              result.SetDenominator(disc.Count);
}
    }
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
// Encounters are drawn from the same 20-week delivery set that Denominator counts, so each
// excluded encounter is also a denominator encounter.
var disc =Query.DeliveryEncountersWithCovidAndRespiratoryConditionOrProcedure;
if (disc.Count != 0)
{
// The count is recorded before RemoveAll receives the same list.
result.SetDenominatorExclusion(disc.Count);
Query.RemoveAll(disc);
}
    }
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
// Builds a new query from this patient and period; every later property read on Query depends on
// this step.
Query=new CMS1028v3Query(patient, period);
if (Query.DeliveryEncounterWithAgeRange.Count != 0)
{
// This list is built through GetOrBuild, the same path that Denominator and the other properties
// use for it.
Query.SetInitialPopulation(Query.DeliveryEncounterWithAgeRange);
            result.SetPatientPopulation(Query.DeliveryEncounterWithAgeRange.Count);
}
    }
    protected class CMS1028v3Query : EncounterQuery
    {
private List<ProcedureRef> _cardiacConversionTracheostomyOrVentilationProcedures;
private List<EncounterRef> _deliveryEncountersWithBloodTransfusion;
private List<EncounterRef> _deliveryEncountersWithCardiacConversionTracheostomyOrVentilationProcedures;
private List< EncounterRef > _deliveryEncountersWithExpiration;
private List< EncounterRef > _deliveryEncountersWithHysterectomy;
private List< EncounterRef > _deliveryEncountersWithSevereObstetricComplications;
private List< EncounterRef > _deliveryEncountersWithSevereObstetricComplicationsDiagnosisOrProcedureExcludingBloodTransfusion;
        public CMS1028v3Query( PatientRoot patient, MeasurementPeriod period ): base( patient, period )
        {
        }
        public List< ProcedureRef > CardiacConversionTracheostomyOrVentilationProcedures
        {
            get
            {
// Filters every performed procedure of the patient, not only those tied to a delivery encounter.
// Matching against a hospitalization happens in
// DeliveryEncountersWithCardiacConversionTracheostomyOrVentilationProcedures. The ??= assignment
// builds the list on the first read, and later reads of this query return that list.
return _cardiacConversionTracheostomyOrVentilationProcedures ??= new List< ProcedureRef >(_patient.ProceduresPerformed.Where(pp => pp.HasActivity(ProcedurePerformed_ConversionofCardiacRhythm, ProcedurePerformed_Tracheostomy, ProcedurePerformed_Ventilation)));
            }
        }
        public List< EncounterRef > DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation
        {
            get
            {
return GetOrBuild(_buildDeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation, "DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation");
            }
        }
        public List< EncounterRef > DeliveryEncountersWithBloodTransfusion
        {
            get
            {
// Built on the first read by the local function below, then returned from the field on later reads
// of this query.
return _deliveryEncountersWithBloodTransfusion ??= _build();
                
                List< EncounterRef > _build()
                {
// ToList filters the patient's procedures once, so the per-encounter Any below scans only
// transfusions rather than every procedure again.
var transfusions = _patient.ProceduresPerformed.Where( x => x.HasActivity(CMS1028v3EvaluatorBase.ProcedurePerformed_BloodTransfusion)).ToList();
var q = new List< EncounterRef >(
from a in
(
from enc in DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation
select new
{
enc,
hospitalization = this._patient.HospitalizationWithEDOBTriageObservation( enc ),
}
)
where transfusions.Any(transfusion => transfusion.StartsDuringDayOf(a.hospitalization))
select a.enc);
return q;
                }
            }
        }
        public List< EncounterRef > DeliveryEncountersWithCalculatedGestationalAgeGreaterThanOrEqualTo20Weeks
        {
            get
            {
// Has no backing field, so the list is rebuilt on every read. A calculated age of 0 fails this
// test and leaves the encounter to the estimated or coded fallbacks.
var q = new List< EncounterRef >(
from enc in this.DeliveryEncounterWithAgeRange
where _patient.CalculatedGestationalAge( enc ) >= 20
select enc );
return q;
            }
        }
        public List< EncounterRef > DeliveryEncountersWithCardiacConversionTracheostomyOrVentilationProcedures
        {
            get
            {
// Each encounter is kept when at least one cardiac rhythm conversion, tracheostomy or ventilation
// procedure StartsDuringDayOf its hospitalization.
return _deliveryEncountersWithCardiacConversionTracheostomyOrVentilationProcedures ??= _build();
                
                List< EncounterRef > _build()
                {
var q = new List< EncounterRef >(
from a in
(
from enc in DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation
select new
{
enc,
hospitalization = this._patient.HospitalizationWithEDOBTriageObservation( enc ),
}
)
where CardiacConversionTracheostomyOrVentilationProcedures.Any(pp => {
return pp.StartsDuringDayOf(a.hospitalization);})
select a.enc);
return q;
                }
            }
        }
        public List< EncounterRef > DeliveryEncountersWithCovidAndRespiratoryConditionOrProcedure
        {
            get
            {
// Both conditions are required: a confirmed COVID diagnosis on the encounter, plus either a
// related respiratory diagnosis on the encounter or a respiratory support procedure that starts
// during the day of its hospitalization.
var q = new List< EncounterRef >(
from enc in DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation
where ( enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_COVID19Confirmed))) && (
(from d in enc.Diagnosis where d.HasActivity(Diagnosis_RespiratoryConditionsRelatedToCOVID19) select d).Any() || this._patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_RespiratorySupportProceduresRelatedToCOVID19) && pp.StartsDuringDayOf(this._patient.HospitalizationWithEDOBTriageObservation(enc))

)
)
select enc );
return q;
            }
        }
        public List< EncounterRef > DeliveryEncountersWithEstimatedGestationalAgeAssessmentGreaterThanOrEqualTo20Weeks
        {
            get
            {
var q = new List< EncounterRef >(
from enc in this.DeliveryEncounterWithAgeRange
where _patient.CalculatedGestationalAge( enc ) == 0 && _patient.LastEstimatedGestationalAge( enc ) >= 20
select enc );
return q;
            }
        }
        public List< EncounterRef > DeliveryEncountersWithExpiration
        {
            get
            {
// DischargeCode is checked for null first because encounters without a discharge code would
// otherwise throw when ValueSets is read.
return _deliveryEncountersWithExpiration ??= new List< EncounterRef >(DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation.Where(enc => enc.DischargeCode != null && enc.DischargeCode.ValueSets.Contains(Discharge_PatientExpired)));
            }
        }
        public List<EncounterRef> DeliveryEncountersWithGestationalAgeGreaterThanOrEqualTo20WeeksBasedOnCoding {
            get
            {
// Third fallback: used only when calculated and last estimated ages are both 0. For example, cga
// 0, ega 0 with a 20 to 42+ week diagnosis qualifies, but cga 0, ega 18 does not, because ega is
// not 0 and 18 also failed the estimated test.
var q = new List< EncounterRef >(
from a in
(
from enc in this.DeliveryEncounterWithAgeRange
select new
{
enc,
cga = _patient.CalculatedGestationalAge( enc ),
}
)
select new
{
a,
ega = _patient.LastEstimatedGestationalAge( a.enc ),
}
into b
where b.a.cga == 0 && b.ega == 0 && b.a.enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_20to42PlusWeeksGestation))
select b.a.enc);
return q;
            }
        }
        public List< EncounterRef > DeliveryEncountersWithHysterectomy
        {
            get
            {
return _deliveryEncountersWithHysterectomy ??= _build();
                
                List< EncounterRef > _build()
                {
// Hysterectomies are materialized once, and each delivery encounter is kept when any of them
// StartsDuringDayOf its hospitalization.
var hysterectomy = _patient.ProceduresPerformed.Where( pp => pp.HasActivity( ProcedurePerformed_Hysterectomy )).ToList();
var q = new List< EncounterRef >(
from a in
(
from enc in DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation
select new
{
enc,
hospitalization = this._patient.HospitalizationWithEDOBTriageObservation( enc ),
}
)
where hysterectomy.Any(pp => {
return pp.StartsDuringDayOf(a.hospitalization);})
select a.enc);
return q;
                }
            }
        }
        public List< EncounterRef > DeliveryEncountersWithSevereObstetricComplications
        {
            get
            {
// Union of three sets, with duplicates removed: diagnosis or procedure complications, expirations,
// and transfusions. An encounter with both a transfusion and an expiration appears once.
return _deliveryEncountersWithSevereObstetricComplications ??= new List< EncounterRef >(DeliveryEncountersWithSevereObstetricComplicationsDiagnosisOrProcedureExcludingBloodTransfusion.Union(DeliveryEncountersWithExpiration).Union(DeliveryEncountersWithBloodTransfusion));
            }
        }
        public List< EncounterRef > DeliveryEncountersWithSevereObstetricComplicationsDiagnosisOrProcedureExcludingBloodTransfusion
        {
            get
            {
return _deliveryEncountersWithSevereObstetricComplicationsDiagnosisOrProcedureExcludingBloodTransfusion ??= _build();
                
                List< EncounterRef > _build()
                {
// The present-on-admission test applies only to diagnoses. Qualifying procedures need only to
// start during the day of the hospitalization.
var q = new List< EncounterRef >(
from a in
(
from enc in DeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation
select new
{
enc,
hospitalization = this._patient.HospitalizationWithEDOBTriageObservation( enc ),
}
)
where a.enc.Diagnosis.Any(d => POA_NoOrUnableToDetermine(d) && d.HasActivity(Diagnosis_SevereMaternalMorbidityDiagnoses)) || this._patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_SevereMaternalMorbidityProcedures) && pp.StartsDuringDayOf(a.hospitalization))

select a.enc);
return q;
                }
            }
        }
        public List< EncounterRef > DeliveryEncountersWithSevereObstetricComplicationsExcludingBloodTransfusions
        {
            get
            {
// Same as DeliveryEncountersWithSevereObstetricComplications but leaving out the transfusion set.
// It is rebuilt on every read.
var q = new List< EncounterRef >(
from enc in DeliveryEncountersWithSevereObstetricComplicationsDiagnosisOrProcedureExcludingBloodTransfusion.Union(DeliveryEncountersWithExpiration)
select enc );
return q;
            }
        }
        public List< EncounterRef > DeliveryEncountersWithSevereObstetricComplicationsExcludingBloodTransfusionsOnly
        {
            get
            {
var q = new List< EncounterRef >(
from enc in DeliveryEncountersWithSevereObstetricComplications.Intersect(DeliveryEncountersWithSevereObstetricComplicationsExcludingBloodTransfusions)
select enc );
return q;
            }
        }
        public List< EncounterRef > DeliveryEncounterWithAgeRange
        {
            get
            {
return GetOrBuild(_buildDeliveryEncounterWithAgeRange, "DeliveryEncounterWithAgeRange");
            }
        }
        public List< EncounterRef > EncounterWithAgeRange
        {
            get
            {
return GetOrBuild(_buildEncounterWithAgeRange, "EncounterWithAgeRange");
            }
        }
        public List< EncounterRef > InpatientEncounter
        {
            get
            {
return GetOrBuild(_buildInpatientEncounter, "InpatientEncounter");
            }
        }
        public List<EncounterRef> SOCExcludingBloodTransfusionsOnlyWithHysterectomyOrBloodTransfulsionWithPlacentaIncretaOrPlacentaPercretaWithoutAdditionalSOC {
            get
            {
// Keeps encounters with a placenta increta or percreta diagnosis and a transfusion or
// hysterectomy. It then removes any with a POA-qualified morbidity diagnosis, a cardiac
// conversion, tracheostomy or ventilation procedure, or an expiration. Except also drops
// duplicates.
var q = new List< EncounterRef >(
from enc in this.DeliveryEncountersWithSevereObstetricComplicationsExcludingBloodTransfusionsOnly.Where( enc => enc.HasDiagnosis(Diagnosis_PlacentaIncretaOrPercreta) && (DeliveryEncountersWithBloodTransfusion.Contains(enc) || DeliveryEncountersWithHysterectomy.Contains(enc))).Except(( from enc in this.DeliveryEncountersWithSevereObstetricComplicationsExcludingBloodTransfusionsOnly where enc.Diagnosis.Any(d => POA_NoOrUnableToDetermine(d) && d.HasActivity(Diagnosis_SevereMaternalMorbidityDiagnoses)) select enc ).Union(( from enc in DeliveryEncountersWithCardiacConversionTracheostomyOrVentilationProcedures select enc ).Union( from enc in DeliveryEncountersWithExpiration select enc )) )
select enc );

return q;
            }
        }
        public List< EncounterRef > SOCWithHysterectomyOrBloodTransfusionWithPlacentaIncretaOrPlacentaPercretaWithoutAdditionalSOC
        {
            get
            {
// Same filter as the property above, but it starts from the full complication set including
// transfusions, so encounters that qualify only by transfusion can be kept.
var q = new List< EncounterRef >(
from enc in this.DeliveryEncountersWithSevereObstetricComplications.Where( enc => enc.HasDiagnosis(Diagnosis_PlacentaIncretaOrPercreta) && (DeliveryEncountersWithBloodTransfusion.Contains(enc) || DeliveryEncountersWithHysterectomy.Contains(enc))).Except(( from enc in this.DeliveryEncountersWithSevereObstetricComplications where enc.Diagnosis.Any(d => POA_NoOrUnableToDetermine(d) && d.HasActivity(Diagnosis_SevereMaternalMorbidityDiagnoses)) select enc ).Union(( from enc in DeliveryEncountersWithCardiacConversionTracheostomyOrVentilationProcedures select enc ).Union( from enc in DeliveryEncountersWithExpiration select enc )) )
select enc );
return q;
            }
        }
        public bool POA_NoOrUnableToDetermine(EncounterDiagnosisRef diag)
        {
// A null PresentOnAdmission returns false, since neither array holds null.
return CMS1028v3EvaluatorBase.PresentOnAdmission_NoUnableToDetermine.Contains(diag.PresentOnAdmission);
        }
        private List< EncounterRef > _buildDeliveryEncountersAtGreaterThanOrEqualTo20WeeksGestation()
        {
// Combines the three gestational age paths with Union. Because the estimated and coded paths
// require the earlier ages to be 0, an encounter normally enters through just one path.
var q = new List< EncounterRef >(DeliveryEncountersWithCalculatedGestationalAgeGreaterThanOrEqualTo20Weeks.Union(DeliveryEncountersWithEstimatedGestationalAgeAssessmentGreaterThanOrEqualTo20Weeks).Union(DeliveryEncountersWithGestationalAgeGreaterThanOrEqualTo20WeeksBasedOnCoding));
return q;
        }
        private List< EncounterRef > _buildDeliveryEncounterWithAgeRange()
        {
// The cross join yields one row per matching delivery procedure. Two delivery procedures in one
// hospitalization would list the encounter twice without the Distinct below.
var q = new List< EncounterRef >(
from a in
(
from enc in this.EncounterWithAgeRange
select new
{
enc,
hospitalization = this._patient.HospitalizationWithEDOBTriageObservation( enc ),
}
)
from pp in _patient.ProceduresPerformed
where
pp.HasActivity(ProcedurePerformed_DeliveryProcedures) && pp.StartsDuring(a.hospitalization)
select a.enc).Distinct().ToList();
return q;
        }
        private List< EncounterRef > _buildEncounterWithAgeRange()
        {
var q = new List< EncounterRef >(
from enc in this.InpatientEncounter
where ((double)this._patient.AgeAtStart( enc )).Between( 8, 64, true, true )
select enc );
return q;
        }
        private List< EncounterRef > _buildInpatientEncounter()
        {
// Selects inpatient encounters whose end falls within the measurement period. Start dates are not
// checked.
var q = new List< EncounterRef >(
from enc in this._encounters
where enc.HasActivity(CMS1028v3EvaluatorBase.EncounterPerformed_EncounterInpatient) && enc.EndsDuring(this._period)
select enc );
return q;
        }
    }
}
}
