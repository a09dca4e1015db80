/*
 * Loads one patient's demographics and clinical history for a reporting period from a tenant's
 * database using Dapper, and lists patients who had qualifying visits in a date range.
 * GetPatientById opens a single connection, runs the main demographic query, then fills the
 * patient's collections through private query helpers. Each helper gets a look-back window derived
 * from the period's start and end. After the problem list is linked to the patient, visits come
 * from the visit repository. Those visits are used to prune problems and, when a hospital stay
 * began before the period, to widen the start date used for medication orders. Helper results
 * share the same open connection and must be awaited before it is disposed.
 */
using Dapper;
using Extractor.Core.Domain;
using Extractor.Core.Models;
using Extractor.Core.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Extractor.Core.Repositories
{
    /// <summary>
    /// Read-only repository: every method builds and runs SQL or stored-procedure calls and maps
    /// the rows into domain models; nothing is written back.
    /// </summary>
    public class PatientRepository : IPatientRepository
    {
        /// <summary>
        /// Supplies a database connection for a tenant's server; each public method asks it for a
        /// new connection and disposes it when done.
        /// </summary>
        private readonly ISessionFactoryBuilder sessionFactoryBuilder;
        /// <summary>
        /// Used only after all patient-level data is loaded, to fetch the patient's visits for the
        /// same period.
        /// </summary>
        private readonly IVisitRepository visitRepository;
        public PatientRepository(ISessionFactoryBuilder sessionFactoryBuilder, IVisitRepository visitRepository)
        {
            this.sessionFactoryBuilder = sessionFactoryBuilder;
            this.visitRepository = visitRepository;
        }
        /// <summary>
        /// Builds the full patient for the period start..end. Most history windows end at start
        /// rather than end, so they describe what happened before the period. For example, with
        /// start 2023-01-01 and end 2023-12-31: CPTs and procedures cover 2013-12-31..2023-01-01;
        /// exams, radiology and labs cover 2018-12-31..2023-01-01; medications cover
        /// 2021-12-31..2023-01-01; POVs and measurements cover 2021-11-01..2023-01-01; BCMA logs
        /// run from 2021-01-01 with no upper bound; and contraindications cover
        /// 2021-01-01..2023-12-31.
        /// </summary>
        public async Task<Patient> GetPatientById(Tenant tenant, string id, DateTime start, DateTime end)
        {
            // Every helper below runs on this one connection, and each returned task is awaited
            // before the next call starts. So only one command is active at a time, and all of
            // them finish before the using block disposes the connection.
            using (var connection = sessionFactoryBuilder.GetDbConnection(tenant.Server))
            {
                // QuerySingle throws unless exactly one row comes back. Because of the inner join,
                // the patient must exist in both VA_PATIENT and PATIENT, or the whole load fails.
                // The scalar subqueries each take the first matching row. Medicaid only counts
                // eligibility with no end date or ending on or after the period start. MBI takes
                // the latest effective date on or before the period end. Dates are sent as
                // yyyy-MM-dd text.
                var patient = connection.QuerySingle<Patient>(@"SELECT patient.IEN as ID, patient.Name as FullName,patient.DATE_OF_BIRTH as DateOfBirth, patient.Age,
                                patient.DATE_OF_DEATH as DateOfDeath,patient.SEX as SEX,patient.STREET_ADDRESS_LINE_1 as StreetLine1,
                                patient.STREET_ADDRESS_LINE_2 as StreetLine2,patient.STREET_ADDRESS_LINE_3 as StreetLine3,patient.CITY as CITY,
                                patient.ZIP4 as ZipCode,patient.STATE_NAME as STATE, 
                                (SELECT TOP(1) me.MEDICARE_NUMBER From BMW.MEDICARE_ELIGIBLE me where me.PATIENT_NAME = @PatientId) as MedicareNumber,
                                (SELECT TOP(1) MEDICAID_ELIGIBLE FROM BMW.ELIGIBILITY_DATES_9000004C9000004_11 WHERE MEDICAID_ELIGIBLE->PATIENT_NAME=@PatientId AND (ELIG__END_DATE IS NULL OR ELIG__END_DATE>=@StartDate)) as MedicaidNumber,
                                (SELECT TOP(1) MBI FROM bmw.MBI_9000001C9000001_44 WHERE PATIENT=@PatientId AND EFFECTIVE_DATE<=@EndDate ORDER BY EFFECTIVE_DATE DESC) as MostRecentMbi,
                                (SELECT TOP(1) es.ELIGIBILITY_STATUS From BMW.PATIENT es where es.ROWID = @PatientId) as EligibilityStatus,     
                                (SELECT TOP(1) bm.GESTATIONAL_AGE_WKS From BMW.BIRTH_MEASUREMENT bm where bm.PATIENT = @PatientId) as GestationalAgeWeeks,
                                (SELECT TOP(1) bm.BW_GRAMS From BMW.BIRTH_MEASUREMENT bm where bm.PATIENT = @PatientId) as BirthWeightInGrams,
                                (SELECT TOP(1) r.RACE_INFORMATION->HL7_VALUE from BMW.RACE_INFORMATION_2c2_02 as r where r.VA_PATIENT= @PatientId) as Race,                                
                                (SELECT TOP(1) e.ETHNICITY_INFORMATION->CDC_VALUE from BMW.ETHNICITY_INFORMATION_2C2_06 as e where e.VA_PATIENT= @PatientId) as Ethnicity,                                
                                patient.VETERAN_YN as IsVeteran,
                                IP.CURRENT_EMAIL_ADDRESS as EmailAddress,
                                IP.NUMBER_IN_HOUSEHOLD as NumberInHousehold,
                                IP.TOTAL_HOUSEHOLD_INCOME as TotalHouseholdIncome,       
                                IP.HOUSEHOLD_INCOME_PERIOD as HouseholdIncomeperiod                                
                                FROM BMW.VA_PATIENT patient  INNER JOIN BMW.PATIENT IP on patient.IEN = IP.IEN
                                WHERE patient.IEN=@PatientId", new
                {
                    PatientId = id,
                    StartDate = start.ToString("yyyy-MM-dd"),
                    EndDate =end.ToString("yyyy-MM-dd")
                });
                // Race and ethnicity come back as code pairs. If the patient has no row, both
                // codes are null rather than an exception being thrown.
                patient.RaceInfo = GetPatientRaceInfo(connection, id);
                patient.EthnicityInfo = GetPatientEthnicityInfo(connection, id);
                // Homeless and migrant answers are the single most recent entry each, or null when
                // the patient has none.
                patient.HomelessQuestion = GetPatientHomelessQuestion(connection, id);
                patient.MigrantQuestion = GetPatientMigrantQuestion(connection, id);
                // Only insurance whose eligibility overlaps start..end is kept;
                // GetPatientInsurerTypes does that filtering in memory.
                patient.InsurerTypes.AddRange(GetPatientInsurerTypes(connection, id, start, end));
                // Problems are read here but not attached until AddPatientEntities runs below.
                // They have no date filter; pruning happens after visits are known.
                var patProblems = GetPatientProblems(connection, id);

                // Allergies have no date window; only rows marked entered in error are excluded by
                // the query.
                patient.Allergies.AddRange(await GetPatientAllergies(connection, id));                
                // Immunizations have no lower bound: every immunization whose visit is on or
                // before the period start is included.
                patient.Immunizations.AddRange(await GetPatientImmunizations(connection, id, start));                
                patient.PastCpts.AddRange(await GetPatientCpt(connection, id, end.AddYears(-10), start));
                patient.Exams.AddRange(await GetPatientExams(connection, id, end.AddYears(-5), start));
                // Refusals, consults, referrals and unit doses use the reporting period itself
                // rather than a look-back window.
                patient.Refusals.AddRange(await GetPatientRefusals(connection, id, start, end));
                patient.Consultations.AddRange(await GetPatientRequestConsults(connection, id, start, end));
                patient.Referrals.AddRange(await GetPatientReferrals(connection, id, start, end));
                patient.UnitDoses.AddRange(await GetPatientUnitDoses(connection, id, start, end));
                // Non-verified orders have a lower bound only, so anything ordered from the start
                // onward is included, even after end.
                patient.NonVerifiedOrders.AddRange(await GetPatientNonVerifiedOrders(connection, id, start));
                // BCMA logs start two years before the period start and have no upper bound.
                patient.MedicationLogs.AddRange(await GetPatientBcmaLogs(connection, id, start.AddYears(-2)));
                patient.PastRadiologies.AddRange(await GetPatientRadiology(connection, id, end.AddYears(-5), start));
                patient.PastLabs.AddRange(await GetPatientLabs(connection, id, end.AddYears(-5), start));
                patient.PastProcedures.AddRange(await GetPatientProcedure(connection, id, end.AddYears(-10), start));
                patient.PastMedications.AddRange(await GetPatientMedications(connection, id, end.AddYears(-2), start));
                patient.PastPovs.AddRange(await GetPatientPov(connection, id, start.AddMonths(-14), start));//1 include pov before second prenatal
                patient.PastMeasurements.AddRange(await GetPatientMeasurements(connection, id, start.AddMonths(-14), start));//1 include vm before second prenatal
                patient.LabOrders.AddRange(await GetPatientLabOrders(connection, id, start, end));
                // Contraindications span from two years before start to the end of the period, so
                // they cover both history and the period itself.
                patient.BiContradictions.AddRange(await GetPatientBiContradictions(connection, id, start.AddYears(-2),  end));
                // Reproductive factors are matched on the row id equal to the patient id, with no
                // date filter.
                patient.ReproductiveFactors.AddRange(await GetPatientReproductiveFactors(connection, id));
                // Problems must be added to patient.Problems and linked back to the patient before
                // the RemoveAll passes below, since those passes edit that list.
                AddPatientEntities(patient, patProblems, patient.Problems);
                // The visit lookup uses the Id read back by the main query rather than the id
                // argument, and the same start and end as the rest of the load.
                var visits = visitRepository.GetVisitsByPatientandDateRange(tenant, patient.Id.ToString(), start, end);
                // Invalid visits are dropped and the rest are materialised, so the four removals
                // that follow test the same list. The first and third removals only drop problems
                // that are not active and have no onset date, linked through a valid visit's POV
                // or a past POV. The second drops any problem whose POV falls on the same calendar
                // day as the problem's Low date, whatever its status. The fourth drops problems
                // already recorded as a valid visit's inpatient problem.
                var validVisits = visits.Where(v => v.IsValid()).ToList();
                //remove not timed problems
                patient.Problems.RemoveAll(x => validVisits.Any(v => v.PurposeOfVisits.Any(p => p.ProblemListEntry == x.Id)) && !x.IsActive() && !x.DateOnSet.HasValue);
                //remove problems related same day
                patient.Problems.RemoveAll(x => validVisits.Any(v => v.PurposeOfVisits.Any(p => p.ProblemListEntry == x.Id && x.Low.Date.Equals(p.Low.Date))));
                //remove problems related to previous pov, but status is historical
                patient.Problems.RemoveAll(x => patient.PastPovs.Any(p => p.ProblemListEntry == x.Id) && !x.IsActive() && !x.DateOnSet.HasValue);
                //removed problems added to the pov
                patient.Problems.RemoveAll(x => validVisits.Any(v => v.InpatientProblems.Any(p => p.Problem == x.Id)));
                // Moves the start back to the earliest hospital visit when that stay began before
                // the period. For example, with start 2023-01-01 and a hospital visit whose Low is
                // 2022-12-28, start becomes 2022-12-28. This only affects medication orders,
                // because every other query has already run with the original start.
                if (validVisits.Any(v => v.IsHospitalVisit()))
                {
                    var minHospDate = validVisits.Where(v => v.IsHospitalVisit()).Min(s => s.Low);
                    if (minHospDate < start)
                    {
                        start = minHospDate;
                    }
                }

                // Medication orders are loaded last so they use the possibly widened start, which
                // makes them cover the whole of an admission that began before the period.
                patient.MedicationOrders.AddRange(await GetPatientMedicationOrders(connection, id, start, end));
                // Only visits that passed IsValid are exposed on the patient.
                patient.Visits = validVisits;
                return patient;
            }
        }
        /// <summary>
        /// Returns insurance entries whose eligibility overlaps startDate..endDate. An entry is
        /// kept when it has a start on or before endDate, and either no end or an end on or after
        /// startDate. For a 2023 period, eligibility 2022-06-01..2023-03-31 is kept,
        /// 2022-01-01..2022-12-31 is dropped, and an entry with no start date is always dropped.
        /// </summary>
        private IEnumerable<InsuranceSummaryModel> GetPatientInsurerTypes(IDbConnection connection, string id, DateTime startDate, DateTime endDate)
        {
            // DISTINCT removes identical rows on the database side; the id, insurance and date
            // columns are what make a row unique.
            var list = connection.Query<InsuranceSummaryModel>(@"SELECT Distinct Id,
                INSURANCE_ID as InsuranceId,
                INSURER_TYPE as InsurerType,
                ELIGIBILITY_BEGIN_DATE as EligibilityBegin,
                ELIGIBILITY_END_DATE as EligibilityEnd 
                FROM BMW_BSF_VW.AG_INSURANCE_SUMMARY_VIEW WHERE PATIENT_ID = @Id", new { Id = id });
            // When there are no rows, a new empty list is returned, so callers always get a list
            // they can AddRange from.
            if (list.Any())
            {
                // The in-memory Distinct uses the model's own equality, which is reference
                // equality unless InsuranceSummaryModel overrides it.
                return list.Where(t =>
                   t.Start().HasValue && t.Start().Value <= endDate 
                   && (!t.End().HasValue || t.End().Value >= startDate)).Select(s=>s).Distinct().ToList();
            }

            return new List<InsuranceSummaryModel>();
        }

        /// <summary>
        /// Returns the latest migrant-worker answer, or null when the patient has none.
        /// </summary>
        private MigrantQuestion GetPatientMigrantQuestion(IDbConnection connection, string id)
        {
            // IEN is cast to int so the ordering is numeric: entry 10 sorts above entry 9, which
            // text ordering would reverse.
            return connection.QuerySingleOrDefault<MigrantQuestion>(@"SELECT TOP 1 MIGRANT_WORKER_STATUS AS MigrantWorkerStatus, MIGRANT_WORKER_QUESTION_DATE AS MigrantWorkerQuestionDate, MIGRANT_WORKER_TYPE AS MigrantWorkerType
            FROM BMW.MIGRANT_WORKER_QUESTION_DATE_9000001C9000001_84 WHERE PATIENT = @Id ORDER BY cast(IEN as int) DESC", new { Id = id });
        }
        /// <summary>
        /// Returns the latest homeless-status answer, or null when there is none, using the same
        /// numeric IEN ordering as the migrant question.
        /// </summary>
        private HomelessQuestion GetPatientHomelessQuestion(IDbConnection connection, string id)
        {
            return connection.QuerySingleOrDefault<HomelessQuestion>(@"SELECT TOP 1 HOMELESS_STATUS AS HomelessStatus, HOMELESS_STATUS_QUESTION_DATE AS HomelessStatusQuestionDate, HOMELESS_TYPE AS HomelessType
                FROM BMW.HOMELESS_STATUS_QUESTION_DATE_9000001C9000001_85 WHERE PATIENT = @Id ORDER BY cast(IEN as int) DESC", new { Id = id });
        }
        /// <summary>
        /// Returns every orientation attached to the patient's most recent orientation record by
        /// DATE_01. If several records share that latest date, rows from all of them are returned.
        /// The -&gt; references follow a pointer column to a field of the referenced row.
        /// </summary>
        private IEnumerable<SexualOrientation> GetPatientSexualOrientations(IDbConnection connection, string id)
        {
            return connection.Query<SexualOrientation>(@"SELECT SEXUAL_ORIENTATION_9000001C9000001_9301->DATE_01 as DateEntered, SEXUAL_ORIENTATION->SNOMED_CODE as Code, SEXUAL_ORIENTATION->SEXUAL_ORIENTATION as Name 
                FROM  BMW.SEXUAL_ORIENTATION_9000001_9301C9000001_93011 WHERE SEXUAL_ORIENTATION_9000001C9000001_9301->PATIENT=@Id AND SEXUAL_ORIENTATION_9000001C9000001_9301->DATE_01=(SELECT TOP 1 DATE_01 FROM BMW.SEXUAL_ORIENTATION_9000001C9000001_9301 WHERE PATIENT=@Id ORDER by DATE_01 DESC)", new { Id=id});
        }
        /// <summary>
        /// Same pattern as sexual orientation: all gender-identity values belonging to records
        /// dated at the patient's latest DATE_01.
        /// </summary>
        private IEnumerable<GenderIdentity> GetPatientGenderIdentities(IDbConnection connection, string id)
        {
            return connection.Query<GenderIdentity>(@"SELECT GENDER_IDENTITY->SNOMED_CODE as Code, GENDER_IDENTITY->GENDER_IDENTITY as Name
                FROM  BMW.GENDER_IDENTITY_9000001_9401C9000001_94011 WHERE GENDER_IDENTITY_9000001C9000001_9401->PATIENT=@Id AND GENDER_IDENTITY_9000001C9000001_9401->DATE_01=(SELECT TOP 1 DATE_01 FROM BMW.GENDER_IDENTITY_9000001C9000001_9401 WHERE PATIENT=@Id ORDER by DATE_01 DESC)", new { Id = id });
        }
        /// <summary>
        /// Selects the HL7 and CDC race codes in the same order as the tuple's elements. With no
        /// matching row, the default tuple has both values null.
        /// </summary>
        private (string hl7Code, string cdcCode) GetPatientRaceInfo(IDbConnection connection, string id)
        {
            return connection.QuerySingleOrDefault<(string hl7Code, string cdcCode)>(@"SELECT TOP(1) r.RACE_INFORMATION->HL7_VALUE as hl7Code, r.RACE_INFORMATION->CDC_VALUE as cdcCode from BMW.RACE_INFORMATION_2c2_02 as r where r.VA_PATIENT = @Id", new { Id = id });
        }
        /// <summary>
        /// Same as the race lookup, but reads from the ethnicity table; it returns the first match
        /// only.
        /// </summary>
        private (string hl7Code, string cdcCode) GetPatientEthnicityInfo(IDbConnection connection, string id)
        {
            return connection.QuerySingleOrDefault<(string hl7Code, string cdcCode)>(@"SELECT TOP(1) r.ETHNICITY_INFORMATION->HL7_VALUE as hl7Code, r.ETHNICITY_INFORMATION->CDC_VALUE as cdcCode from BMW.ETHNICITY_INFORMATION_2C2_06 as r where r.VA_PATIENT= @Id", new { Id = id });
        }
        /// <summary>
        /// Returns every problem for the patient, active or not. SeverityCodes arrives as JSON
        /// array text built from the severity rows that point at each problem, and is empty when
        /// there are none.
        /// </summary>
        private IEnumerable<Problem> GetPatientProblems(IDbConnection connection, string id)
        {
            return connection.Query<Problem>(@"SELECT RowId as Id, STATUS as StatusCode, DIAGNOSIS->CODE_NUMBER as DiagnosisCode, LATERALITY_ATTRIBUTEQUALIFIER as LateralityAttributeQualifier, 
                                  DATE_OF_ONSET as DateOnSet, DATE_ENTERED as DateEntered, SNOMED_CT_CONCEPT_CODE as SnomedConceptCode, DATE_LAST_MODIFIED as DateLastModified,
                                (SELECT JSON_ARRAYAGG(Code) from (select  SEVERITY as Code from BMW.SEVERITY_9000011C9000011_13 WHERE PROBLEM= prb.RowId)) AS SeverityCodes
                                  FROM BMW.PROBLEM as prb
                                  WHERE PATIENT_NAME = @Id", new { Id = id });
        }
        /// <summary>
        /// Lists (patient id, name) pairs for patients with a visit in the range or a hospital
        /// discharge in the range. It opens and disposes its own connection for the tenant's
        /// server.
        /// </summary>
        public async Task<IEnumerable<(long, string)>> GetPatientListByVisitDate(Tenant tenant, DateTime startDate, DateTime endDate)
        {
            using (var connection = sessionFactoryBuilder.GetDbConnection(tenant.Server))
            {
                // The first branch keeps visits with service category A, O, T or M admitted within
                // the inclusive range. The second keeps hospitalisations discharged within the
                // range. Both skip names starting with DEMO,PATIENT, and skip SSNs starting with
                // 00000 unless a reason for no SSN is recorded. UNION removes duplicate id and
                // name pairs, so a patient found by both branches appears once.
                var querry = @"SELECT Patient_NAME as Id,PATIENT_NAME->NAME_NAME as Name from BMW.VISIT
                        WHERE SERVICE_CATEGORY IN ('A','O','T','M') AND VISITADMIT_DATETIME >= @StartDate AND VISITADMIT_DATETIME <= @EndDate AND PATIENT_NAME->NAME_NAME NOT LIKE 'DEMO,PATIENT%' AND (PATIENT_NAME->REASON_FOR_NO_SSN IS NOT NULL OR PATIENT_NAME->SSN NOT LIKE '00000%')
                        UNION
                        SELECT PATIENT_NAME as Id,PATIENT_NAME->NAME_NAME as Name from BMW.V_HOSPITALIZATION
                        WHERE DATE_OF_DISCHARGE >= @StartDate AND DATE_OF_DISCHARGE <= @EndDate and PATIENT_NAME is not null AND PATIENT_NAME->NAME_NAME NOT LIKE 'DEMO,PATIENT%' AND (PATIENT_NAME->REASON_FOR_NO_SSN IS NOT NULL OR PATIENT_NAME->SSN NOT LIKE '00000%')";

                // The query is awaited inside the using block, so the connection stays open until
                // the rows are read. Returning the task without awaiting would let the connection
                // be disposed first.
                return await connection.QueryAsync<(long Id, string Name)>(querry, new { StartDate = startDate, EndDate = endDate });
            }
        }

        /// <summary>
        /// Calls a stored procedure with full date-time text for both bounds. Like the other
        /// private helpers, it returns Dapper's task unawaited, so the caller must await it while
        /// the connection is still open.
        /// </summary>
        private Task<IEnumerable<PatientRefusalServiceNmi>> GetPatientRefusals(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var procName = "BMW_BSF_SP.CQM_GetPatientRefusalListQ";
            return connection.QueryAsync<PatientRefusalServiceNmi>(procName, new { Id = id, StartDate = start.ToString("yyyy-MM-dd HH:mm:ss"), EndDate = end.ToString("yyyy-MM-dd HH:mm:ss") }, commandType: CommandType.StoredProcedure);
        }
        /// <summary>
        /// Returns contraindications that have no deletion time and were noted within start..end.
        /// Bounds are sent as yyyy-MM-dd text. Snomeds is JSON array text of the SNOMED codes
        /// linked to each contraindication.
        /// </summary>
        private Task<IEnumerable<PatientBiContraindication>> GetPatientBiContradictions(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT RowId AS Id, VACCINE->HL7CVX_CODE AS CVXCode,DATE_NOTED AS DateNoted,REASON_FOR_CONTRAINDICATION AS Reason, REASON_FOR_CONTRAINDICATION_CONTRAINDICATION_REASON AS ReasonText,
(select JSON_ARRAYAGG(Code) from (select  SNOMED_CODES as Code from BMW.SNOMED_CODES_9002084_11C9002084_111 where BI_PATIENT_CONTRAINDICATIONS = bpc.RowId)) AS Snomeds
from BMW.BI_PATIENT_CONTRAINDICATIONS bpc WHERE DATETIME_CONTRAIND_DELETED is null 
                        AND DATE_NOTED >=@StartDate AND DATE_NOTED <= @EndDate AND PATIENT_NAME = @Id";
            return connection.QueryAsync<PatientBiContraindication>(querry, new { Id = id, StartDate = start.ToString("yyyy-MM-dd"), EndDate = end.ToString("yyyy-MM-dd") });
        }
        /// <summary>
        /// Returns consult requests dated within the inclusive range. Provider is a JSON object
        /// holding the sending provider's id, name and NPI. Snomeds is a JSON array of the closing
        /// SNOMED codes.
        /// </summary>
        private Task<IEnumerable<RequestConsultation>> GetPatientRequestConsults(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT RowId as Id, DATE_OF_REQUEST as RequestDate, SNOMED_CT as Snomed, CPRS_STATUS_NAME as CprsStatusName,
                        JSON_OBJECT('Id':SENDING_PROVIDER, 'Name':SENDING_PROVIDER->NAME, 'Npi':SENDING_PROVIDER->NPI) as Provider,
                        (select JSON_ARRAYAGG(Code) from (select  CLOSED_SCT as Code from BMW.CLOSED_SCT_123C123_999999911 where REQUESTCONSULTATION = rc.RowId)) AS Snomeds
                        FROM BMW.REQUESTCONSULTATION as rc
                        WHERE DATE_OF_REQUEST >=@StartDate AND DATE_OF_REQUEST <= @EndDate AND PATIENT_NAME = @Id";
            return connection.QueryAsync<RequestConsultation>(querry, new { Id = id, StartDate = start, EndDate =end });
        }
        /// <summary>
        /// Referrals are filtered on the date the consult report was reviewed, not on the creation
        /// date. Referrals never reviewed have a null date, so they fail the range test and are
        /// left out.
        /// </summary>
        private Task<IEnumerable<RcisReferral>> GetPatientReferrals(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            // Only the first closed clinical-term SNOMED found for each referral is returned, as a
            // single value rather than an array.
            var querry = @"SELECT RowId as Id, CONSULT_REPORT_DATE_REVIEWED as DateReviewed, DATE_CLOSED as DateClosed, DATE_CREATED as DateCreated, V_REFERRAL->SNOMED_CT as ReferralSnomed, STATUS_OF_REFERRAL as StatusOfReferral,
                        JSON_OBJECT('Id':REQUESTING_PROVIDER, 'Name':REQUESTING_PROVIDER->NAME, 'Npi':REQUESTING_PROVIDER->NPI) as Provider,
                        (select TOP(1)  SNOMED_CLOSED_CLINCAL_TERM as Code from BMW.SNOMED_CLOSED_CLINCAL_TERM_90001C90001_23 where RCIS_REFERRAL= rf.RowId) AS ClinicalTermSnomed
                        FROM BMW.RCIS_REFERRAL rf
                        WHERE CONSULT_REPORT_DATE_REVIEWED >=@StartDate AND CONSULT_REPORT_DATE_REVIEWED <= @EndDate AND PATIENT = @Id";
            return connection.QueryAsync<RcisReferral>(querry, new { Id = id, StartDate = start, EndDate = end});
        }
        /// <summary>
        /// Returns all allergies not entered in error, with no date limit. RxNorms is a JSON array
        /// of the ingredient RxNorm codes for each allergy.
        /// </summary>
        private Task<IEnumerable<PatientAllergies>> GetPatientAllergies(IDbConnection connection, string id)
        {
            var querry = @"SELECT RowId as Id, ORIGINATION_DATETIME as OriginationDate,
                            (select JSON_ARRAYAGG(RXNORM) from (select RXNORM from BMW.DRUG_INGREDIENTS_120_8C120_802 where PATIENT_ALLERGIES = pa.RowId)) AS RxNorms,
                            REACTANT as Reactant
                            FROM BMW.PATIENT_ALLERGIES as pa
                        WHERE PATIENT = @Id AND ENTERED_IN_ERROR IS NULL";
            return connection.QueryAsync<PatientAllergies>(querry, new { Id = id });
        }
        /// <summary>
        /// Bounds are converted with ToInternal before being handed to the stored procedure, unlike
        /// the text or DateTime bounds used by the inline queries.
        /// </summary>
        private Task<IEnumerable<MedOrder>> GetPatientMedicationOrders(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var list = connection.QueryAsync<MedOrder>(
            "BMW_BSF_SP.CQM_GetPatientMedicationListQ", new { Id = id, StartDate = start.ToInternal(), EndDate = end.ToInternal() }, commandType: CommandType.StoredProcedure);
            return list;

        }
        /// <summary>
        /// Lab orders come from a stored procedure, with bounds converted the same way as for
        /// medication orders.
        /// </summary>
        private Task<IEnumerable<LabOrder>> GetPatientLabOrders(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var list = connection.QueryAsync<LabOrder>(
            "BMW_BSF_SP.CQM_GetPatientLabOrderListQ", new { Id = id, StartDate = start.ToInternal(), EndDate = end.ToInternal() }, commandType: CommandType.StoredProcedure);
            return list;
        }
        /// <summary>
        /// Unit doses start within the inclusive range. RxNorm is taken from the first drug row for
        /// the same orderable item that has a non-null RXCUI, so it is null when no such drug
        /// exists.
        /// </summary>
        private Task<IEnumerable<UnitDose>> GetPatientUnitDoses(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT RowId as Id, START_DATETIME as StartDate, ORDER_DATE as OrderDate,
                        (SELECT TOP 1 RXCUI from BMW.DRUG as d where d.PHARMACY_ORDERABLE_ITEM = ud.ORDERABLE_ITEM and d.RXCUI is not null) as RxNorm
                        from BMW.UNIT_DOSE_55C55_06 as ud 
                        WHERE START_DATETIME >=@StartDate AND START_DATETIME <= @EndDate AND PHARMACY_PATIENT = @Id";
            return connection.QueryAsync<UnitDose>(querry, new { Id = id, StartDate = start, EndDate =end });
        }
        /// <summary>
        /// Returns medication administration logs from start onward. OrderedRxNorm comes from the
        /// drug catalogue and DispensedRxNorm from the first dispensed drug. RouteSNOMED is only
        /// looked up when the order reference ends in U: the last character is stripped to get the
        /// unit-dose IEN, so 123U looks up unit dose 123. Any other reference yields null.
        /// </summary>
        private Task<IEnumerable<BcmaMedicationLog>> GetPatientBcmaLogs(IDbConnection connection, string id, DateTime start)
        {
            var querry = @"SELECT RowId as Id, ACTION_DATETIME as ActionDate, INJECTION_SITE as InjectionSite,
                        (SELECT TOP 1 RXCUI from BMW.DRUG as d where d.PHARMACY_ORDERABLE_ITEM = bml.ADMINISTRATION_MEDICATION and d.RXCUI is not null) as OrderedRxNorm,
                        (select TOP 1 DISPENSE_DRUG->RXCUI from BMW.DISPENSE_DRUG_53_79C53_795 where BCMA_MEDICATION_LOG = bml.RowId) as DispensedRxNorm,
                        (CASE 
                        WHEN RIGHT(bml.ORDER_REFERENCE_NUMBER, 1)='U' THEN (SELECT TOP 1 MED_ROUTE->SNOMED_CODE from BMW.UNIT_DOSE_55C55_06 AS UD55 WHERE UD55.PHARMACY_PATIENT=bml.PATIENT_NAME & UD55.IEN=LEFT(bml.ORDER_REFERENCE_NUMBER, LEN(bml.ORDER_REFERENCE_NUMBER)-1))                        
                        ELSE NULL END) AS RouteSNOMED
                        
                        from BMW.BCMA_MEDICATION_LOG as bml
                        WHERE PATIENT_NAME = @Id AND ACTION_DATETIME>=@StartDate";
            return connection.QueryAsync<BcmaMedicationLog>(querry, new { Id = id, StartDate = start});
        }
        /// <summary>
        /// Returns non-verified orders from start onward, with one RxNorm taken from the first
        /// dispensed drug of each order.
        /// </summary>
        private Task<IEnumerable<NonVerifiedOrders>> GetPatientNonVerifiedOrders(IDbConnection connection, string id, DateTime start)
        {
            var querry = @"SELECT RowId as Id, ORDER_DATE as OrderDate, 
                        (select TOP 1 DISPENSE_DRUG->RXCUI from BMW.DISPENSE_DRUG_53_1C53_11 where NONVERIFIED_ORDERS = nvo.RowId) as RxNorm
                        from BMW.NONVERIFIED_ORDERS as nvo 
                        WHERE PATIENT_NAME = @Id AND ORDER_DATE>=@StartDate";
            return connection.QueryAsync<NonVerifiedOrders>(querry, new { Id = id, StartDate = start });
        }
        /// <summary>
        /// Exams are filtered on the event date and time. SNOMEDS and LOINCS are JSON arrays of the
        /// codes linked to each exam.
        /// </summary>
        private Task<IEnumerable<VExam>> GetPatientExams(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT IEN as Id,VISIT as VisitId,EVENT_DATE_AND_TIME as EventDateTime, DATETIME_ENTERED AS EnteredDateTime,VISIT_VISITADMIT_DATETIME as VisitDate,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_13C9000010_1326 where V_EXAM = exam.RowId)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_13C9000010_1327 where V_EXAM = exam.RowId)) AS LOINCS
                                FROM BMW.V_EXAM as exam
                                WHERE PATIENT_NAME=@Id and EVENT_DATE_AND_TIME>=@StartDate and EVENT_DATE_AND_TIME<=@EndDate";
            return connection.QueryAsync<VExam>(querry, new { Id = id, StartDate = start, EndDate = end });
        }
        /// <summary>
        /// CPT entries are filtered on the visit admit date, not the event date. The visit's
        /// service category is included so callers can tell the kind of encounter.
        /// </summary>
        private Task<IEnumerable<VCpt>> GetPatientCpt(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT RowId as Id,EVENT_DATE_AND_TIME as EventDateTime,VISIT as VisitId,VISIT->SERVICE_CATEGORY as VisitServiceCategory,
                            VISIT_VISITADMIT_DATETIME as VisitAdmitDateTime, CPT_CPT_CODE as CptCode,
                            JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                            (select JSON_ARRAYAGG(CODE) from (select  SNOMED as CODE from BMW.SNOMED_9000010_18C9000010_1826 where V_CPT = cpt.RowId)) AS SNOMEDS,
                            (select JSON_ARRAYAGG(CODE) from (select  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_18C9000010_1827 where V_CPT = cpt.RowId)) AS LOINCS
	                        FROM BMW.V_CPT as cpt
	                        WHERE PATIENT_NAME=@Id and VISIT_VISITADMIT_DATETIME>=@StartDate and VISIT_VISITADMIT_DATETIME<=@EndDate";
            return connection.QueryAsync<VCpt>(querry, new { Id = id, StartDate = start, EndDate = end });
        }
        /// <summary>
        /// The only bound is an upper one on the visit date, so the full immunization history up to
        /// start is returned.
        /// </summary>
        private Task<IEnumerable<VImmunization>> GetPatientImmunizations(IDbConnection connection, string id, DateTime start)
        {
            var querry = @"SELECT IEN as Id, EVENT_DATE_AND_TIME as EventDateTime, VISIT_VISITADMIT_DATETIME as VisitDate,
                                DATETIME_ENTERED as EnteredDateTime,VISIT as VisitId,
                                IMMUNIZATION->HL7CVX_CODE as ImmunizationCode,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_11C9000010_1126 where V_IMMUNIZATION= i.RowId)) AS SNOMEDS
                                FROM BMW.V_IMMUNIZATION as i
                                WHERE PATIENT_NAME = @Id and VISIT_VISITADMIT_DATETIME<=@StartDate";
            return connection.QueryAsync<VImmunization>(querry, new { Id = id, StartDate = start});
        }
        /// <summary>
        /// Radiology entries are filtered on the event date and time. Both SNOMED and LOINC code
        /// lists come back as JSON arrays.
        /// </summary>
        private Task<IEnumerable<VRadiology>> GetPatientRadiology(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT IEN as Id,VISIT as VisitId,CPT_CODE as Cpt,EVENT_DATETIME as EventDateTime,DATETIME_ENTERED as EnteredDateTime, VISIT_VISITADMIT_DATETIME as VisitDate,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED as CODE from BMW.SNOMED_9000010_22C9000010_2226 where V_RADIOLOGY= r.RowId)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_22C9000010_2227 where V_RADIOLOGY= r.RowId)) AS LOINCS
                                FROM BMW.V_RADIOLOGY as r
                                WHERE r.PATIENT_NAME=@Id and r.EVENT_DATETIME>=@StartDate and r.EVENT_DATETIME<=@EndDate";
            return connection.QueryAsync<VRadiology>(querry, new { Id = id, StartDate = start, EndDate = end });
        }
        /// <summary>
        /// Only labs with status flag R are returned, filtered on the visit admit date. Loinc joins
        /// the code and its check digit with a hyphen, so code 1234 with check digit 5 becomes
        /// 1234-5. Loincs holds any extra LOINC codes as a JSON array.
        /// </summary>
        private Task<IEnumerable<VLab>> GetPatientLabs(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT IEN as Id, VISIT as VisitId, ORDERING_DATE as OrderingDate, VISIT_VISITADMIT_DATETIME  as VisitDate,
                                COLLECTION_DATE_AND_TIME as CollectionDate, RESULT_DATE_AND_TIME as ResultDate,UNITS,
                                CURRENT_STATUS_FLAG as CurrentStatusFlag,RESULTS as Results,LOINC_CODE->Code||'-'||LOINC_CODE->CHECK_DIGIT as Loinc,                                
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT loinc_codes AS CODE from bmw.LOINC_CODES_9000010_09C9000010_0927 where v_lab =L.ROWID)) AS Loincs
                                FROM BMW.V_LAB AS L                               
                                WHERE L.PATIENT_NAME=@Id AND CURRENT_STATUS_FLAG='R' and L.VISIT_VISITADMIT_DATETIME>=@StartDate and L.VISIT_VISITADMIT_DATETIME<=@EndDate";
            return connection.QueryAsync<VLab>(querry, new { Id = id , StartDate =start, EndDate =end });
        }
        /// <summary>
        /// Procedures are filtered on the visit admit date. The principal-procedure flag and the
        /// procedure code come straight from the row.
        /// </summary>
        private Task<IEnumerable<VProcedure>> GetPatientProcedure(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT IEN as Id, VISIT as VisitId,EVENT_DATETIME as EventDateTime,PROCEDURE_DATE as ProcedureDate,PRINCIPLE_PROCEDURE as Principal,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                PROCEDURE_01_CODE_NUMBER as ProcedureCode, VISIT_VISITADMIT_DATETIME as VisitDate
                                FROM BMW.V_PROCEDURE
                                WHERE PATIENT_NAME=@Id and VISIT_VISITADMIT_DATETIME>=@StartDate and VISIT_VISITADMIT_DATETIME<=@EndDate";
            return connection.QueryAsync<VProcedure>(querry, new { Id = id, StartDate = start, EndDate = end });
        }
        /// <summary>
        /// Each V_MEDICATION row is left-joined to its prescription, so a medication linked to
        /// several prescriptions appears once per prescription.
        /// </summary>
        private Task<IEnumerable<VMedication>> GetPatientMedications(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            // Column order matters for the split. Everything before PrescriptionIEN maps to
            // VMedication. PrescriptionIEN and every column after it, including Dosage and
            // RouteSNOMED, map to Prescription.
            var querry = @"SELECT m.IEN as Id,Visit as VisitId,VISIT_VISITADMIT_DATETIME as VisitDateTime, 
                                (SELECT ORDER_NUMBER from BMW.NONVA_MEDS_55C55_05 WHERE PCC_LINK=m.IEN) AS NonVaOrderId ,
                                DATE_DISCONTINUED as DiscontinuedDate, EHR_OUTSIDE_MED as EhrOutsideMed, PRESCRIPTION_NUMBER as RxNumber, 
                                MEDICATION->RXCUI as RxNorm,                                                             
                                p.IEN as PrescriptionIEN, p.REMARKS as Remarks, p.EXPIRATION_DATE as ExpirationDate, p.DISCHARGE_MEDICATION as DischargeMedication, 
                                p.LAST_DISPENSED_DATE as LastDispensedDate, p.RELEASED_DATETIME as ReleasedDate, p.ISSUE_DATE as IssueDate, p.STATUS as StatusCode,
                                p.QTY AS Quantity,p.DAYS_SUPPLY AS Supply,p.OF_REFILLS As Refills,p.PLACER_ORDER_ As PrescriptionOrderId,
                                (SELECT TOP 1 DISPENSE_UNITS_PER_DOSE FROM BMW.MEDICATION_INSTRUCTIONS_52C52_0113 WHERE PRESCRIPTION = p.IEN) AS Dosage,
                                (SELECT TOP 1 ROUTE->SNOMED_CODE FROM BMW.MEDICATION_INSTRUCTIONS_52C52_0113 WHERE PRESCRIPTION = p.IEN) AS RouteSNOMED
                                FROM BMW.V_MEDICATION m
                                LEFT JOIN BMW.PRESCRIPTION p
                                ON m.IEN = p.PCC_LINK
                                WHERE  m.PATIENT_NAME=@Id and m.VISIT_VISITADMIT_DATETIME>=@StartDate and m.VISIT_VISITADMIT_DATETIME<=@EndDate";
            // The map function attaches each row's Prescription to its VMedication and returns the
            // medication; splitOn names the first Prescription column.
            return connection.QueryAsync<VMedication, Prescription, VMedication>(querry, (presProfile, prescription) =>
            {
                presProfile.Prescription = prescription;
                return presProfile;
            }, new { Id = id, StartDate = start, EndDate = end }, splitOn: "PrescriptionIEN");
        }
        /// <summary>
        /// Returns POVs within the visit-date range. ProblemListEntry is the problem id that
        /// GetPatientById compares against patient.Problems when pruning. Status, laterality and
        /// severity are read through that problem entry.
        /// </summary>
        private Task<IEnumerable<VPurposeOfVisit>> GetPatientPov(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT IEN as Id,PRESENT_ON_ADMISSION  AS PresentOnAdmission, EVENT_DATE_AND_TIME as EventDateTime, SNOMED_CONCEPT_ID as SnomedConceptId,VISIT_VISITADMIT_DATETIME as VisitDate,
                                POV_CODE_NUMBER as PovCodeNumber,PRIMARY_SNOMED as PrimarySnomed,VISIT as VisitId,
                                PROBLEM_LIST_ENTRY ProblemListEntry,PROBLEM_LIST_ENTRY->LATERALITY_ATTRIBUTEQUALIFIER as LateralityAttributeQualifier, PROBLEM_LIST_ENTRY->STATUS as StatusCode,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(Code) from (select  SEVERITY as Code from BMW.SEVERITY_9000011C9000011_13 WHERE PROBLEM= PROBLEM_LIST_ENTRY)) AS SeverityCodes
                                FROM BMW.V_POV  
                                WHERE PATIENT_NAME=@Id and VISIT_VISITADMIT_DATETIME>=@StartDate and VISIT_VISITADMIT_DATETIME<=@EndDate";
            
            
            return connection.QueryAsync<VPurposeOfVisit>(querry, new { Id = id, StartDate = start, EndDate = end });
        }
        /// <summary>
        /// Returns measurements not entered in error, within the visit-date range. The patient's
        /// date of birth is repeated on every row. SNOMED and LOINC codes come back as JSON arrays.
        /// </summary>
        private Task<IEnumerable<VMeasurement>> GetPatientMeasurements(IDbConnection connection, string id, DateTime start, DateTime end)
        {
            var querry = @"SELECT m.PATIENT_NAME->DOB as DateOfBirth, IEN Id, DATETIME_VITALS_ENTERED as VitalsEnteredDateTime, VISIT VisitId ,EVENT_DATE__TIME EventDateTime,DATETIME_ENTERED EnteredDateTime,VALUE,TYPE_TYPE TypeCode,ENTERED_IN_ERROR EnteredInError,VISIT_VISITADMIT_DATETIME as VisitDate,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_01C9000010_0126 where V_MEASUREMENT = m.IEN)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_01C9000010_0127 where V_MEASUREMENT= m.IEN)) AS LOINCS 
                                FROM BMW.V_MEASUREMENT as m
                                WHERE m.ENTERED_IN_ERROR is null AND m.PATIENT_NAME=@Id and m.VISIT_VISITADMIT_DATETIME>=@StartDate and m.VISIT_VISITADMIT_DATETIME<=@EndDate";
            return connection.QueryAsync<VMeasurement>(querry, new { Id = id, StartDate = start, EndDate = end });
        }

        //Should take the most recent, but the only risk factor is HX_OB > 3 (would have to be 4+ previous pregnancies), and risk factor doesn't have to be explicit, so we'll take the first
        private Task<IEnumerable<ReproductiveFactors>> GetPatientReproductiveFactors(IDbConnection connection, string id)
        {
            // The filter compares the table's ROWID with the patient id, so this returns the
            // reproductive-factor record stored under that patient's row id, with no date limit.
            var querry = @"SELECT RowId AS Id,PREMATURE_BIRTHS AS PrematureBirths,PREMATURE_BIRTHS_DT_UPDATED AS PrematureBirthsUpdated,PREMATURE_BIRTHS_LOINC AS PrematureBirthsLoinc,
                FULL_TERM_BIRTHS_LOINC AS FullTermBirthsLoinc,FULL_TERM_BIRTHS AS FullTermBirths,FULL_TERM_BIRTHS_DT_UPDATED AS FullTermBirthsUpdated,
                TOTAL__BIRTH_PARITY_LOINC AS TotalBirthParityLoinc,TOTAL__PREGNANCIES AS TotalPregnancies,TOTAL__PREG_UPDATED AS TotalPregUpdated,
                CURRENTLY_PREGNANT AS CurrentlyPregnant,TOTAL__PREG_GRAVIDA_LOINC AS TotalPregGravidaLoinc,CURRENTLY_PREGNANT_DT_UPDATED AS CurrentlyPregnantUpdated,
                EDD_LOINC AS EddLoinc,EDD_LMP AS EddLMP,EDD_LMP_DATETIME_ENTERED AS EddLMPEntered,DATETIME_DEFINITIVE_EDD AS DefinitiveEdd,EDD_ULTRASOUND AS EddUltrasound,
                DATE_REPRO_HX_OBTAINED AS ObtainedDate FROM BMW.REPRODUCTIVE_FACTORS WHERE ROWID=@Id";
            // Every matching record is returned unfiltered; GetPatientById adds them all to
            // ReproductiveFactors.
            return connection.QueryAsync<ReproductiveFactors>(querry, new { Id = id });
        }

        //adds each entity to the list and links it back to the patient
        //works with IPatientEntity (properties referenced from a Patient object)
        internal static void AddPatientEntities<T>(Patient pat, IEnumerable<T> lookup, IList<T> list) where T : class, IPatientEntity
        {
            // The lookup is enumerated once. Entities appear in list in lookup order, and an
            // entity that appears twice in lookup is added twice.
            foreach (var value in lookup)
            {
                list.Add(value);
                // The back-reference is set on the same instance that went into the list, so each
                // entity points at pat.
                value.Patient = pat;
            }
        }
    }
}
