/*
 * Loads one patient's visits for a date range from a tenant's database and attaches every kind of
 * clinical record linked to those visits. GetVisitsByPatientandDateRange runs the visit query
 * first. It then passes the list of visit ids to each private fetch method, all on the same
 * connection, so every record type is read with one batched IN query instead of one query per
 * visit. Each result is grouped into a dictionary keyed by visit id, and AddVisitEntity copies the
 * matching list onto each visit and sets the record's back-reference to it. Admissions are the one
 * two-step case: their ids drive the ward-transfer query, and transfers are linked to admissions
 * before admissions are linked to visits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Extractor.Core.Domain;
using Extractor.Core.Models;
using Extractor.Core.Services;

namespace Extractor.Core.Repositories
{
    /// <summary>
    /// Reads visits and their child records with Dapper. The only state it holds is the connection
    /// source, and each call opens and disposes its own connection.
    /// </summary>
    public class VisitRepository : IVisitRepository
    {
        /// <summary>
        /// Connection source; GetVisitsByPatientandDateRange asks it for one connection per call,
        /// chosen by the tenant's server.
        /// </summary>
        private readonly ISessionFactoryBuilder sessionFactory;

        /// <summary>
        /// Keeps the factory as given; no connection is made until a query method runs.
        /// </summary>
        public VisitRepository(ISessionFactoryBuilder sessionFactory)
        {
            this.sessionFactory = sessionFactory;
        }

        /// <summary>
        /// Returns a flat list of visits with every child collection filled. Parent visits also
        /// list their children in ChildVisits, so a child visit appears both in the list and under
        /// its parent. Both date bounds are inclusive. A visit is included when its admit time
        /// falls in the range, or when a hospitalization tied to it was discharged in the range.
        /// For example, a stay admitted three days before startDate and discharged on endDate is
        /// found only through the second branch.
        /// </summary>
        public IEnumerable<Visit> GetVisitsByPatientandDateRange(Tenant tenant, string patient, DateTime startDate, DateTime endDate)
        {
            // The connection is disposed when the method returns. Dapper buffers Query results by
            // default, and every result here is made into a list or dictionary before the using
            // block ends, so nothing reads from the connection after disposal.
            using (var connection = sessionFactory.GetDbConnection(tenant.Server))
            {
                // The first branch reads visits directly. The second reaches them through
                // hospitalization rows via the VISIT pointer and skips hospitalizations with no
                // visit. UNION drops rows that are identical in both branches. WhereSeen,
                // FaceToFace and Providers are JSON arrays aggregated per visit from child tables.
                // HSLOCCode comes from a subquery that does not refer to the visit, so every row
                // carries the same value.
                var visits = connection.Query<Visit>(@"SELECT IEN as Id,DELETE_FLAG as DeleteFlag,VISITADMIT_DATETIME as VisitDate,CHECK_OUT_DATETIME as CheckOutDate,SERVICE_CATEGORY as ServiceCategory,
                            (select JSON_ARRAYAGG(CODE) from (select  WHERE_SEEN_SNOMED_CT as CODE from BMW.WHERE_SEEN_SNOMED_CT_9000010C9000010_02601 where VISIT = v.IEN)) as WhereSeen,
                            (select JSON_ARRAYAGG(CODE) from (select  FACE_TO_FACE_SNOMED_CT as CODE from BMW.FACE_TO_FACE_SNOMED_CT_9000010C9000010_02801 where VISIT = v.IEN)) as FaceToFace,
                            (select JSON_ARRAYAGG(NPI) from (SELECT PROVIDER->NPI FROM BMW.V_PROVIDER WHERE VISIT = v.IEN)) as Providers,
                            SERVICE_CATEGORY ,PARENT_VISIT_LINK as ParentVisit,
                            (SELECT NHSN_CODE_CODE from bmw.cqm_nhsn_hl_mapping WHERE LOCATION=1) AS HSLOCCode
                            FROM BMW.VISIT as v 
                            WHERE PATIENT_NAME = @PatientId AND VISITADMIT_DATETIME>=@StartDate and VISITADMIT_DATETIME<=@EndDate
                            UNION
                            SELECT VISIT as Id, VISIT->DELETE_FLAG as DeleteFlag, VISIT_VISITADMIT_DATETIME as VisitDate, VISIT->CHECK_OUT_DATETIME as CheckOutDate,VISIT->SERVICE_CATEGORY as ServiceCategory,
                            (select JSON_ARRAYAGG(CODE) from (select  WHERE_SEEN_SNOMED_CT as CODE from BMW.WHERE_SEEN_SNOMED_CT_9000010C9000010_02601 where VISIT = vh.VISIT)) as WhereSeen,
                            (select JSON_ARRAYAGG(CODE) from (select  FACE_TO_FACE_SNOMED_CT as CODE from BMW.FACE_TO_FACE_SNOMED_CT_9000010C9000010_02801 where VISIT = vh.VISIT)) as FaceToFace,
                            (select JSON_ARRAYAGG(NPI) from (SELECT PROVIDER->NPI FROM BMW.V_PROVIDER WHERE VISIT = vh.VISIT)) as Providers,
                            VISIT->SERVICE_CATEGORY ,VISIT->PARENT_VISIT_LINK as ParentVisit,
                            (SELECT NHSN_CODE_CODE from bmw.cqm_nhsn_hl_mapping WHERE LOCATION=1) AS HSLOCCode
                            FROM BMW.V_HOSPITALIZATION as vh
                            WHERE PATIENT_NAME = @PatientId AND DATE_OF_DISCHARGE>=@StartDate and DATE_OF_DISCHARGE<=@EndDate and vh.VISIT is not null ", new { PatientId = patient, StartDate = startDate, EndDate = endDate }).ToList();
                // These ids feed every child query below. Dapper expands the list into one
                // parameter per id for each IN @VisitIds clause.
                var visitIds = visits.Select(x => x.Id).ToList();
                // Each fetch is grouped by VisitId into lists, so AddVisitEntity can find one
                // visit's records with a single dictionary lookup. Visits with no records of a
                // type simply have no key in that dictionary.
                var cpts = GetCptsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var pov = GetPurposeOfVisitByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var hosp = GetHospitalizationByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var exams = GetExamsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var labs = GetLabsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var microbiologies = GetMicrobiologiesByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var radiologies = GetRadiologiesByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var procedures = GetProceduresByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var healthfactors = GetHealthFactorsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var immunizations = GetImmunizationsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var measurements = GetMeasurementsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                // Admissions stay a flat list because the transfer query on the next line needs
                // their ids. They are grouped by visit only when they are attached in the loop
                // below.
                var admissions = GetAdmissionByVisit(connection, visitIds).ToList();
                // Transfers belong to admissions, not visits, so they are keyed by AdmissionId.
                // This call must follow the admission query because that query's ids drive it.
                var transfers = GetWardTransfersByAdmissions(connection, admissions.Select(x => x.Id).ToList()).GroupBy(x => x.AdmissionId).ToDictionary(x => x.Key, x => x.ToList());
                var infantFeedings = GetInfantFeedingsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var deliveries = GetDeliveriesByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var amis = GetAmisByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var education = GetPatientEducationsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var referral = GetReferralsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var erVisits = GetERVisitsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var treatmentRegimens = GetTreatmentRegimensByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var medications = GetMedicationsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var inpatientProblems = GetInpatientProblemsByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());
                var dentalCodes = GetDentalCodesByVisit(connection, visitIds).GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList());

                // Links transfers to admissions before the visit loop, so each admission already
                // holds its movements when it is attached to a visit. Admissions without transfers
                // keep their Movements collection unchanged.
                foreach (var admission in admissions)
                {
                    if (transfers.ContainsKey(admission.Id))
                    {
                        foreach (var patientMovement in transfers[admission.Id])
                        {
                            admission.Movements.Add(patientMovement);
                            // The back-reference lets a movement reach its admission, in the same
                            // way AddVisitEntity points visit records at their visit.
                            patientMovement.Admission = admission;
                        }
                    }
                }
                // Gives each visit its child visits and every kind of record. The order of the
                // AddVisitEntity calls does not matter, because each call writes a different
                // collection.
                foreach (var visit in visits)
                {
                    // A child is nested only when its parent is in this result. A visit whose
                    // ParentVisit lies outside the date range stays in the flat list and is not
                    // attached anywhere.
                    var childvisit = visits.Where(x => x.ParentVisit == visit.Id);
                    visit.ChildVisits.AddRange(childvisit);
                    // Each call adds the records keyed by this visit's Id to the given collection
                    // and points each record back at the visit.
                    AddVisitEntity(visit, cpts, visit.VCpts);
                    AddVisitEntity(visit, hosp, visit.VHospitalizations);
                    AddVisitEntity(visit, pov, visit.PurposeOfVisits);
                    AddVisitEntity(visit, exams, visit.VExams);
                    AddVisitEntity(visit, labs, visit.VLabs);
                    AddVisitEntity(visit, microbiologies, visit.VMicrobiologies);
                    AddVisitEntity(visit, procedures, visit.Procedures);
                    AddVisitEntity(visit, radiologies, visit.VRadiologies);
                    AddVisitEntity(visit, healthfactors, visit.VHealthFactors);
                    AddVisitEntity(visit, immunizations, visit.Immunizations);
                    AddVisitEntity(visit, measurements, visit.VMeasurements);
                    AddVisitEntity(visit, infantFeedings, visit.VInfantFeedings);
                    AddVisitEntity(visit, deliveries, visit.VDeliveries);
                    AddVisitEntity(visit, amis, visit.VAmis);
                    AddVisitEntity(visit, education, visit.VPatientEducations);
                    AddVisitEntity(visit, referral, visit.VReferrals);
                    AddVisitEntity(visit, erVisits, visit.ERVisits);
                    AddVisitEntity(visit, treatmentRegimens, visit.VTreatmentRegimens);
                    AddVisitEntity(visit, medications, visit.VMedications);
                    AddVisitEntity(visit, inpatientProblems, visit.InpatientProblems);
                    AddVisitEntity(visit, dentalCodes, visit.VDentalCodes);

                    // Admissions are grouped by VisitId, taken from the movement's visit file
                    // entry column. Each visit therefore receives the admission movements recorded
                    // against it, together with the transfers linked above.
                    AddVisitEntity(visit, admissions.GroupBy(x => x.VisitId).ToDictionary(x => x.Key, x => x.ToList()), visit.Admissions);
                }
                // Returns the list itself, so callers get the same visit objects that the child
                // records point back to.
                return visits;
            }
        }
        /// <summary>
        /// Loads medications together with their prescription, if any, as one object pair per row.
        /// </summary>
        private IEnumerable<VMedication> GetMedicationsByVisit(IDbConnection connection, IList<string> visits)
        {
            // The LEFT JOIN keeps medications that have no prescription. NonVaOrderId comes from
            // the non-VA medication entry linked to this medication. Dosage and RouteSNOMED each
            // take the first matching instruction row of the prescription. Every column from
            // PrescriptionIEN onward belongs to the prescription, so PrescriptionIEN has to stay
            // the first of the p columns.
            var sql = @"SELECT m.IEN as Id,Visit as VisitId,VISIT_VISITADMIT_DATETIME as VisitDateTime, 
                                (SELECT ORDER_NUMBER from BMW.NONVA_MEDS_55C55_05 WHERE PCC_LINK=m.IEN) AS NonVaOrderId,
                                DATE_DISCONTINUED as DiscontinuedDate, EHR_OUTSIDE_MED as EhrOutsideMed, PRESCRIPTION_NUMBER as RxNumber, 
                                MEDICATION->RXCUI as RxNorm ,
                                p.IEN as PrescriptionIEN, p.REMARKS as Remarks, p.EXPIRATION_DATE as ExpirationDate, p.DISCHARGE_MEDICATION as DischargeMedication, 
                                p.LAST_DISPENSED_DATE as LastDispensedDate, p.RELEASED_DATETIME as ReleasedDate, p.ISSUE_DATE as IssueDate, p.STATUS as StatusCode,
                                p.QTY AS Quantity,p.DAYS_SUPPLY AS Supply,p.OF_REFILLS As Refills,p.PLACER_ORDER_ As PrescriptionOrderId ,
                                (SELECT TOP 1 DISPENSE_UNITS_PER_DOSE FROM BMW.MEDICATION_INSTRUCTIONS_52C52_0113 WHERE PRESCRIPTION = p.IEN) AS Dosage,
                                (SELECT TOP 1 ROUTE->SNOMED_CODE FROM BMW.MEDICATION_INSTRUCTIONS_52C52_0113 WHERE PRESCRIPTION = p.IEN) AS RouteSNOMED                             
                                FROM BMW.V_MEDICATION m
                                LEFT JOIN BMW.PRESCRIPTION p
                                ON m.IEN = p.PCC_LINK
                                WHERE VISIT IN @VisitIds";
            // Dapper splits each row at PrescriptionIEN: earlier columns fill VMedication, later
            // ones fill Prescription, and the lambda joins the two objects.
            return connection.Query<VMedication, Prescription, VMedication>(sql, (presProfile, prescription) =>
            {
                presProfile.Prescription = prescription;
                return presProfile;
            }, new { VisitIds = visits }, splitOn: "PrescriptionIEN");
        }
        /// <summary>
        /// Loads the movements recorded against the given visits. Their ids later select ward
        /// transfers.
        /// </summary>
        private IEnumerable<PatientAdmission> GetAdmissionByVisit(IDbConnection connection, IList<string> visits)
        {
            // IsICU comes from the ward definition matched by ward name, and the LEFT JOIN leaves
            // it null when no definition matches. HSLOC is the first NHSN code mapped to the
            // ward's hospital location.
            var sql = @"SELECT pm.IEN as Id,pm.DATETIME as DateTime, pm.MAS_MOVEMENT_TYPE as MovementType, 
                                pm.VISIT_FILE_ENTRY as VisitId,
                                pm.FACILITY_TREATING_SPECIALTY->IHS_CODE as IhsCode,
                                pm.DISCHARGECHECKOUT_MOVEMENT_DATETIME as DischargeTime,
                                wd.ICUSCU_WARD as IsICU,
                                (SELECT TOP 1 nhsn.NHSN_CODE_CODE from bmw.cqm_nhsn_hl_mapping nhsn WHERE nhsn.LOCATION=pm.WARD_LOCATION->HOSPITAL_LOCATION_FILE_POINTER ) AS HSLOC 
                                FROM BMW.PATIENT_MOVEMENT as pm
                                LEFT JOIN BMW.IHS_WARD_DEFINITION wd 
                                ON pm.WARD_LOCATION = wd.WARD_NAME
                                WHERE VISIT_FILE_ENTRY IN @VisitIds";
            return connection.Query<PatientAdmission>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads movements that point back to the given admissions through
        /// ADMISSIONCHECKIN_MOVEMENT, limited to three movement types.
        /// </summary>
        private IEnumerable<PatientMovement> GetWardTransfersByAdmissions(IDbConnection connection, IList<string> admissions)
        {
            // Uses the same ward and NHSN lookups as the admission query and adds discharge code
            // and transaction name. AdmissionId is the column the caller groups these rows by.
            var sql = @"SELECT pm.IEN as Id,pm.DATETIME as DateTime, pm.MAS_MOVEMENT_TYPE as MovementType, 
                                pm.ADMISSIONCHECKIN_MOVEMENT as AdmissionId ,
                                pm.FACILITY_TREATING_SPECIALTY->Specialty,
                                pm.FACILITY_TREATING_SPECIALTY->IHS_CODE as IhsCode,
                                pm.DISCHARGECHECKOUT_MOVEMENT_DATETIME as DischargeTime,
                                pm.DISCHARGE_STATUSUB04_CODE As DischargeCode,
                                pm.TRANSACTION_02_NAME AS TransactionName,
                                wd.ICUSCU_WARD as IsICU,
                                (SELECT TOP 1 nhsn.NHSN_CODE_CODE from bmw.cqm_nhsn_hl_mapping nhsn WHERE nhsn.LOCATION=pm.WARD_LOCATION->HOSPITAL_LOCATION_FILE_POINTER ) AS HSLOC                                 
                                FROM BMW.PATIENT_MOVEMENT as pm
                                LEFT JOIN BMW.IHS_WARD_DEFINITION wd 
                                ON pm.WARD_LOCATION = wd.WARD_NAME
                                WHERE MAS_MOVEMENT_TYPE in (4,16,20) AND
                                ADMISSIONCHECKIN_MOVEMENT IN @AdmissionIds";
            return connection.Query<PatientMovement>(sql, new { AdmissionIds = admissions });
        }
        /// <summary>
        /// Loads hospitalization records for the visits with discharge date, discharge SNOMED and
        /// admission source.
        /// </summary>
        private IEnumerable<VHospitalization> GetHospitalizationByVisit(IDbConnection connection, IList<string> visits)
        {
            // MedListReviewedDate is the latest review event for the same patient and visit with
            // clinical action 5 that happened strictly before discharge, or any such event when
            // there is no discharge date. For example, events at 9:00 and 15:00 with discharge at
            // 12:00 give 9:00. With no matching event, MAX yields null.
            var sql = @"SELECT IEN as Id, DATE_OF_DISCHARGE as DischargeDate, VISIT as VisitId, DISCHARGE_SNOMED_CT as DischargeSnomed, ADMISSION_SOURCEUB92->UB92_CODE as AdmissionSource,
                                (SELECT TOP 1 MAX(EVENT_DATE_AND_TIME) FROM BMW.V_UPDATEDREVIEWED AS VUR WHERE VUR.PATIENT_NAME= vh.PATIENT_NAME AND VUR.VISIT=vh.VISIT AND VUR.CLINICAL_ACTION=5 AND (vh.DATE_OF_DISCHARGE IS NULL OR EVENT_DATE_AND_TIME<vh.DATE_OF_DISCHARGE)) AS MedListReviewedDate
                                FROM BMW.V_Hospitalization vh
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VHospitalization>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads treatment regimen records with their SNOMED code and encounter provider.
        /// </summary>
        private IEnumerable<VTreatmentRegimen> GetTreatmentRegimensByVisit(IDbConnection connection, IList<string> visits)
        {
            // Provider is JSON text holding the encounter provider's pointer value, name and NPI.
            // The other record queries below build it the same way.
            var sql = @"SELECT IEN as Id,Visit as VisitId,EVENT_DATE__TIME as EventDateTime, DATETIME_ENTERED as EnteredDateTime,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                SNOMED_CT as SnomedCode 
                                FROM BMW.V_TREATMENTREGIMEN
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VTreatmentRegimen>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads purpose-of-visit entries together with details read from their linked problem list
        /// entry.
        /// </summary>
        private IEnumerable<VPurposeOfVisit> GetPurposeOfVisitByVisit(IDbConnection connection, IList<string> visits)
        {
            // Status and laterality are read through the problem list entry pointer. SeverityCodes
            // is a JSON array of the severity values stored for that problem. VisitServiceCategory
            // is read through the visit pointer, so each entry carries its visit's category.
            var sql = @"SELECT IEN as Id, PRESENT_ON_ADMISSION AS PresentOnAdmission,EVENT_DATE_AND_TIME as EventDateTime, SNOMED_CONCEPT_ID as SnomedConceptId,VISIT_VISITADMIT_DATETIME as VisitDate,
                                POV_CODE_NUMBER as PovCodeNumber,PRIMARY_SNOMED as PrimarySnomed,VISIT as VisitId,VISIT->SERVICE_CATEGORY as VisitServiceCategory,
                                PROBLEM_LIST_ENTRY ProblemListEntry,PROBLEM_LIST_ENTRY->LATERALITY_ATTRIBUTEQUALIFIER as LateralityAttributeQualifier, PROBLEM_LIST_ENTRY->STATUS as StatusCode,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(Code) from (select  SEVERITY as Code from BMW.SEVERITY_9000011C9000011_13 WHERE PROBLEM= PROBLEM_LIST_ENTRY)) AS SeverityCodes 
                                FROM BMW.V_POV  
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VPurposeOfVisit>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads exams with their SNOMED and LOINC code lists.
        /// </summary>
        private IEnumerable<VExam> GetExamsByVisit(IDbConnection connection, IList<string> visits)
        {
            // Id is the RowId, which the SNOMED and LOINC subqueries also match on. IEN is read as
            // a separate column.
            var sql = @"SELECT RowId as Id, IEN,VISIT as VisitId,EVENT_DATE_AND_TIME AS EventDateTime, DATETIME_ENTERED AS EnteredDateTime,VISIT_VISITADMIT_DATETIME as VisitDate,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_13C9000010_1326 where V_EXAM = exam.RowId)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_13C9000010_1327 where V_EXAM = exam.RowId)) AS LOINCS
                                FROM BMW.V_EXAM as exam
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VExam>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads procedures with their principal flag, procedure code, dates and provider.
        /// </summary>
        private IEnumerable<VProcedure> GetProceduresByVisit(IDbConnection connection, IList<string> visits)
        {
            // SNOMEDS aggregates codes from the child table rows that reference this procedure
            // row.
            var sql = @"SELECT IEN as Id, VISIT as VisitId,EVENT_DATETIME as EventDateTime,PROCEDURE_DATE as ProcedureDate,PRINCIPLE_PROCEDURE as Principal,
                                PROCEDURE_01_CODE_NUMBER as ProcedureCode, VISIT_VISITADMIT_DATETIME as VisitDate,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_08C9000010_0826 where V_PROCEDURE = proc.RowId)) AS SNOMEDS
                                FROM BMW.V_PROCEDURE as proc
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VProcedure>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads radiology records with their CPT code, dates and provider.
        /// </summary>
        private IEnumerable<VRadiology> GetRadiologiesByVisit(IDbConnection connection, IList<string> visits)
        {
            // SNOMEDS and LOINCS are JSON arrays aggregated from child tables keyed by the
            // radiology row's RowId.
            var sql = @"SELECT IEN as Id,VISIT as VisitId,CPT_CODE as Cpt,EVENT_DATETIME as EventDateTime,DATETIME_ENTERED as EnteredDateTime,VISIT_VISITADMIT_DATETIME as VisitDate, 
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED as CODE from BMW.SNOMED_9000010_22C9000010_2226 where V_RADIOLOGY= r.RowId)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_22C9000010_2227 where V_RADIOLOGY= r.RowId)) AS LOINCS
                                FROM BMW.V_RADIOLOGY as r
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VRadiology>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads health factor records with their provider and code lists.
        /// </summary>
        private IEnumerable<VHealthFactors> GetHealthFactorsByVisit(IDbConnection connection, IList<string> visits)
        {
            // Both code lists are matched on the health factor row's RowId, which is aliased as r
            // in this query.
            var sql = @"SELECT IEN as Id, VISIT as VisitId,EVENT_DATE_AND_TIME as EventDateTime,DATETIME_ENTERED as EnteredDateTime ,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_23C9000010_2326 where V_HEALTH_FACTORS= r.RowId)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_23C9000010_2327 where V_HEALTH_FACTORS= r.RowId)) AS LOINCS
                                FROM BMW.V_HEALTH_FACTORS as r
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VHealthFactors>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads patient education records with length, level of understanding and SNOMED topic.
        /// </summary>
        private IEnumerable<VPatientEducation> GetPatientEducationsByVisit(IDbConnection connection, IList<string> visits)
        {
            // LengthOfEducation is read from the minutes column unchanged. SNOMEDS and LOINCS are
            // aggregated from child tables keyed by the education row.
            var sql = @"SELECT IEN as Id, VISIT as VisitId , EVENT_DATE_AND_TIME as EventDateTime,DATETIME_ENTERED as EnteredDateTime,
                                LENGTH_OF_EDUC_MINUTES as LengthOfEducation,LEVEL_OF_UNDERSTANDING as LevelOfUnderstanding,SNOMED_TOPIC as SnomedTopic,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_16C9000010_1626 where V_PATIENT_ED= ed.RowId)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_16C9000010_1627 where V_PATIENT_ED= ed.RowId)) AS LOINCS
                                FROM BMW.V_PATIENT_ED as ed
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VPatientEducation>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads referrals, each with a single SNOMED code and no aggregated code lists.
        /// </summary>
        private IEnumerable<VReferral> GetReferralsByVisit(IDbConnection connection, IList<string> visits)
        {
            // Reads the referral table directly with no joins.
            var sql = @"SELECT IEN as Id, VISIT as VisitId , EVENT_DATE__TIME as EventDateTime,DATETIME_ENTERED as EnteredDateTime,SNOMED_CT as SnomedCode,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider
                                FROM BMW.V_REFERRAL
                                WHERE VISIT IN @VisitIds";
            return connection.Query<VReferral>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads ER visit records with admission, decision-to-admit, transfer and departure values.
        /// </summary>
        private IEnumerable<ERVisit> GetERVisitsByVisit(IDbConnection connection, IList<string> visits)
        {
            // DispositionOfCare is taken from the first emergency visit record for the same visit,
            // and is null when there is none.
            var sql = @"SELECT IEN as Id,ADMISSION_TIMESTAMP as AdmissionTimestamp, VISIT as VisitId , DECISION_TO_ADMIT_DT as DecisionToAdmitDate,
                                TRANSFERRED_FROM_NEW_NAME as TransferredFromName, DEPARTURE_TIME as DepartureTime,ER.TRANSFERRED as Transferred,
                                (SELECT TOP 1 DISPOSITION_OF_CARE from bmw.V_EMERGENCY_VISIT_RECORD WHERE VISIT = ER.VISIT ) AS DispositionOfCare
                                FROM BMW.ER_VISIT as ER
                                WHERE VISIT IN @VisitIds";
            return connection.Query<ERVisit>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads immunizations with their CVX code and SNOMED list.
        /// </summary>
        private IEnumerable<VImmunization> GetImmunizationsByVisit(IDbConnection connection, IList<string> visits)
        {
            // ImmunizationCode is read through the IMMUNIZATION pointer, so it is the code stored
            // on the referenced immunization entry.
            var sql = @"SELECT IEN as Id, EVENT_DATE_AND_TIME as EventDateTime, VISIT_VISITADMIT_DATETIME as VisitDate,
                                DATETIME_ENTERED as EnteredDateTime,VISIT as VisitId,
                                IMMUNIZATION->HL7CVX_CODE as ImmunizationCode,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_11C9000010_1126 where V_IMMUNIZATION= i.RowId)) AS SNOMEDS
                                FROM BMW.V_IMMUNIZATION as i
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VImmunization>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads lab results for the visits, filtered by status flag.
        /// </summary>
        private IEnumerable<VLab> GetLabsByVisit(IDbConnection connection, IList<string> visits)
        {
            // Only rows whose CURRENT_STATUS_FLAG is 'R' are returned. Loinc joins the code and
            // its check digit with a hyphen, so code 2345 with check digit 7 becomes "2345-7".
            // Loincs separately aggregates codes from the child table keyed by the lab row.
            var sql = @"SELECT IEN as Id, VISIT as VisitId, ORDERING_DATE as OrderingDate,VISIT_VISITADMIT_DATETIME  as VisitDate,
                                COLLECTION_DATE_AND_TIME as CollectionDate, RESULT_DATE_AND_TIME as ResultDate,UNITS,
                                CURRENT_STATUS_FLAG as CurrentStatusFlag,RESULTS as Results,LOINC_CODE->Code||'-'||LOINC_CODE->CHECK_DIGIT as Loinc,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT loinc_codes AS CODE from bmw.LOINC_CODES_9000010_09C9000010_0927 where v_lab =L.ROWID)) AS Loincs
                                FROM BMW.V_LAB AS L
                                WHERE L.VISIT IN @VisitIds  AND CURRENT_STATUS_FLAG='R'";

            return connection.Query<VLab>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads microbiology results, building Loinc the same way as labs but with no status
        /// filter.
        /// </summary>
        private IEnumerable<VMicrobiology> GetMicrobiologiesByVisit(IDbConnection connection, IList<string> visits)
        {
            // Has no subqueries, so each microbiology row maps to exactly one result.
            var sql = @"SELECT IEN as Id, VISIT as VisitId, 
                                ORDERING_DATE as OrderingDate,
                                COLLECTION_DATE_AND_TIME as CollectionDate, COMPLETE_DATE as CompleteDate,
                                RESULT as Result,LOINC_CODE->Code||'-'||LOINC_CODE->CHECK_DIGIT as Loinc
                                FROM BMW.V_MICROBIOLOGY
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VMicrobiology>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads infant feeding choice records with their SNOMED list.
        /// </summary>
        private IEnumerable<VInfantFeeding> GetInfantFeedingsByVisit(IDbConnection connection, IList<string> visits)
        {
            // SNOMEDS is matched on the feeding record's RowId through the child table.
            var sql = @"SELECT IEN as Id, EVENT_DATE_AND_TIME as EventDateTime, VISIT as VisitId,
                                DATETIME_ENTERED as EnteredDateTime,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_44C9000010_4426 where V_INFANT_FEEDING_CHOICES= f.RowId)) AS SNOMEDS
                                FROM BMW.V_INFANT_FEEDING_CHOICES as f
                                WHERE VISIT IN @VisitIds";

            return connection.Query<VInfantFeeding>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads delivery records, excluding those marked entered in error.
        /// </summary>
        private IEnumerable<VDelivery> GetDeliveriesByVisit(IDbConnection connection, IList<string> visits)
        {
            // NewBorns is JSON text built from the newborn rows of this delivery. It holds
            // delivery time and EGA values with their LOINC and SNOMED codes.
            var sql = @"SELECT IEN as Id, LABOR_ESTABLISHED_SNOMED as LaborEstablishedSnomed, LABORCAESAREAN_ESTABLISHED as LaborEstablishedDateTime, Visit as VisitId,
                                LABOR_INDUCTION_SNOMED as LaborInductionSnomed,DATETIME_LABOR_INDUCTION_INIT as LaborInductionDateTime,DATETIME_ENTERED as EnteredDateTime,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAY(JSON_OBJECT('Id':RowId,'EgaAtDelivery':EGA_AT_DELIVERY,'DateTimeDelivery': DATETIME_OF_DELIVERY, 'DateTimeDeliveryLoinc':DATETIME_OF_DELIVERY_LOINC,'EgaAtDeliveryLoinc':EGA_AT_DELIVERY_LOINC,'DateTimeDeliverySnomed':DATETIME_OF_DELIVERY_SNOMED, 'EgaAtDeliverySnomed':EGA_AT_DELIVERY_CONCEPT_ID)) FROM BMW.NEWBORN_9000010_64C9000010_6411 WHERE V_DELIVERY = d.IEN) as NewBorns
                                FROM BMW.V_DELIVERY as d
                                WHERE ENTERED_IN_ERROR is null
                                AND VISIT IN @VisitIds";

            return connection.Query<VDelivery>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads AMI records, excluding those marked entered in error.
        /// </summary>
        private IEnumerable<VAmi> GetAmisByVisit(IDbConnection connection, IList<string> visits)
        {
            // Findings is JSON text built from the EKG finding rows of the record, each with its
            // LOINC, event time, entry time and RowId.
            var sql = @"SELECT RowId as Id,EVENT_DATE__TIME as EventDateTime, VISIT as VisitId, EKG_DONE_DATETIME as EKGDoneDate,FIBRINOLYTIC_THERAPY_INITIATED as FibrinolyticTherapyInitiated,
                                FIBRINOLYTIC_THER_DT_ENTERED as FibrinolyticTherapyEntered, DATETIME_PCI_PROC_INITIATED as DateTimePciInitiated,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAY(JSON_OBJECT ('Loinc':LOINC ,'EventDateTime':EVENT_DATETIME,'EnteredDateTime':DATETIME_ENTERED,'Id':RowId)) FROM BMW.EKG_FINDINGS_9000010_62C9000010_6214 WHERE V_AMI= v.IEN) as Findings 
                                FROM
                                BMW.V_AMI as v
                                WHERE ENTERED_IN_ERROR is null
                                AND VISIT IN @VisitIds";

            return connection.Query<VAmi>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads measurements for the visits. Entered-in-error rows are filtered out, so
        /// EnteredInError is null on every returned row.
        /// </summary>
        private IEnumerable<VMeasurement> GetMeasurementsByVisit(IDbConnection connection, IList<string> visits)
        {
            // DateOfBirth is read through the patient pointer and repeated on each row. TypeCode
            // comes from the measurement type column.
            var sql = @"SELECT m.PATIENT_NAME->DOB as DateOfBirth,IEN Id, DATETIME_VITALS_ENTERED as VitalsEnteredDateTime, VISIT VisitId ,EVENT_DATE__TIME EventDateTime,DATETIME_ENTERED EnteredDateTime,VALUE,TYPE_TYPE TypeCode,ENTERED_IN_ERROR EnteredInError,VISIT_VISITADMIT_DATETIME as VisitDate,
                                JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  SNOMED_CT as CODE from BMW.SNOMED_CT_9000010_01C9000010_0126 where V_MEASUREMENT = m.IEN)) AS SNOMEDS,
                                (SELECT JSON_ARRAYAGG(CODE) from (SELECT  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_01C9000010_0127 where V_MEASUREMENT= m.IEN)) AS LOINCS 
                                FROM BMW.V_MEASUREMENT as m
                                WHERE m.ENTERED_IN_ERROR is null AND VISIT IN @VisitIds";

            return connection.Query<VMeasurement>(sql, new { VisitIds = visits });
        }
        /// <summary>
        /// Loads CPT entries with modifiers, code lists and a linked diagnosis.
        /// </summary>
        private IEnumerable<VCpt> GetCptsByVisit(IDbConnection connection, IList<string> visits)
        {
            // Modifier and Modifier2 are read through their pointers. Diagnosis is the SNOMED
            // concept of the purpose-of-visit entry that the CPT's DIAGNOSIS column names on the
            // same visit.
            var sql = @"SELECT RowId as Id,EVENT_DATE_AND_TIME as EventDateTime, VISIT as VisitId, VISIT->SERVICE_CATEGORY as VisitServiceCategory,
                            VISIT_VISITADMIT_DATETIME as VisitAdmitDateTime, CPT_CPT_CODE as CptCode, MODIFIER->MODIFIER as Modifier, MODIFIER_2->MODIFIER as Modifier2,
                            JSON_OBJECT('Id':ENCOUNTER_PROVIDER, 'Name':ENCOUNTER_PROVIDER->NAME, 'Npi':ENCOUNTER_PROVIDER->NPI) as Provider,
                            (select JSON_ARRAYAGG(CODE) from (select  SNOMED as CODE from BMW.SNOMED_9000010_18C9000010_1826 where V_CPT = cpt.RowId)) AS SNOMEDS,
                            (select JSON_ARRAYAGG(CODE) from (select  LOINC_CODES as CODE from BMW.LOINC_CODES_9000010_18C9000010_1827 where V_CPT = cpt.RowId)) AS LOINCS,
                            (SELECT SNOMED_CONCEPT_ID FROM BMW.V_POV WHERE POV=cpt.DIAGNOSIS AND VISIT=cpt.VISIT) AS Diagnosis
	                        FROM BMW.V_CPT as cpt
	                        where VISIT IN @VisitIds";

            return connection.Query<VCpt>(sql, new { VisitIds = visits });

        }
        /// <summary>
        /// Loads problems flagged as used for an inpatient visit.
        /// </summary>
        private IEnumerable<InpatientProblems> GetInpatientProblemsByVisit(IDbConnection connection, IList<string> visits)
        {
            // VisitId is the USED_FOR_INPATIENT column, so the caller groups these rows by the
            // visit in which the problem was used. PresentOnAdmission is read from the
            // purpose-of-visit row for the same visit and problem.
            var sql = @"select RowId AS Id,PROBLEM->DIAGNOSIS->CODE_NUMBER as DiagnosisCode,
                    PROBLEM as PROBLEM, PROBLEM->STATUS as StatusCode,
                    PROBLEM->SNOMED_CT_CONCEPT_CODE as SnomedConceptCode, USED_FOR_INPATIENT as VisitId,
                    PROBLEM->LATERALITY_ATTRIBUTEQUALIFIER as LateralityAttributeQualifier,
(SELECT JSON_ARRAYAGG(Code) from (select  sevc.SEVERITY as Code from BMW.SEVERITY_9000011C9000011_13 as sevc WHERE sevc.PROBLEM= inpp.PROBLEM)) AS SeveritySnomeds,
(SELECT PRESENT_ON_ADMISSION FROM BMW.V_POV pov WHERE pov.VISIT=inpp.USED_FOR_INPATIENT AND pov.PROBLEM_LIST_ENTRY=inpp.PROBLEM) AS PresentOnAdmission
FROM BMW.USED_FOR_INPATIENT_9000011C9000011_15 as inpp where USED_FOR_INPATIENT IN @VisitIds";

            return connection.Query<InpatientProblems>(sql, new { VisitIds = visits });

        }
        /// <summary>
        /// Loads dental service codes, which are attached to visits like the other record types.
        /// </summary>
        private IEnumerable<VDental> GetDentalCodesByVisit(IDbConnection connection, IList<string> visits)
        {
            // Rows are grouped by visit and SERVICE_CODE_CODE, which gives one row per service
            // code in each requested visit.
            var sql = @"SELECT RowId as Id,  VISIT as VisitId, VISIT->SERVICE_CATEGORY as VisitServiceCategory,
                            VISIT_VISITADMIT_DATETIME as VisitAdmitDateTime, SERVICE_CODE_CODE as ServiceCode
	                        FROM BMW.V_DENTAL 
	                        WHERE VISIT IN @VisitIds GROUP BY VISIT, SERVICE_CODE_CODE";


            return connection.Query<VDental>(sql, new { VisitIds = visits });

        }

        /// <summary>
        /// Moves one visit's records from a lookup built by grouping on VisitId into the given
        /// collection. It only appends, so calling it twice for the same visit and list adds each
        /// item twice.
        /// </summary>
        internal static void AddVisitEntity<T>(Visit visit, IDictionary<string, List<T>> lookup, IList<T> list) where T : class, IVisitEntity
        {
            // A visit with no records of this type leaves the collection unchanged.
            if (!lookup.ContainsKey(visit.Id))
                return;
            var items = lookup[visit.Id];
            foreach (var item in items)
            {
                list.Add(item);
                // The back-reference makes each record point at the Visit object held in the
                // returned list.
                item.Visit = visit;
            }

        }

    }
}
