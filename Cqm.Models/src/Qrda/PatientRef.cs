/*
 * Patient demographics for one record; Cat1RootRef.Id and Cat1RootRef.ToString both read from it.
 */
using System;
using System.Collections.Generic;

namespace Cqm.Models.Qrda
{
    public class PatientRef
    {
        public bool Anonymize { get; set; }

        /// <summary>
        /// Name, Address and Payers start non-null so callers can fill them in place. Homeless,
        /// MigrantWorker, IsVeteran and TotalHouseholdIncome stay null until they are set.
        /// </summary>
        public PatientRef()
        {
            Name = new Name() ;
            Address = new Address();
            
            Payers = new List<PayerRef>();
        }


        public string PatientId { set; get; }
        public string PatientHicn { set; get; }
        public string PatientMbi { set; get; }
        public Name Name { set; get; }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime BirthTime { set; get; }
        public string Age { get; set; }

        public Address Address { set; get; }

        public string Telecom { set; get; }
        public string Email { set; get; }
        public string RaceCode { set; get; }
        /// <summary>
        /// The code and its code system travel together as one tuple, and nothing here keeps the
        /// tuple in step with RaceCode.
        /// </summary>
        public (string Code, string Codesystem) RaceCodes { get; set; }
        public string EthnicGroupCode { set; get; }

        public (string Code, string Codesystem) EthnicityCodes { get; set; }
        
        public string AdministrativeGenderCode { set; get; }

        public List<PayerRef> Payers { set; get; }

        public bool? IsVeteran { get; set; }

        public double? TotalHouseholdIncome { set; get; }

        public Homeless Homeless { set; get; }

        public MigrantWorker MigrantWorker { set; get; }

        /// <summary>
        /// Period of the report
        /// </summary>
        public DateTime PeriodStartDate { set; get; }

        /// <summary>
        /// Prints the identifiers, name, birth time, race code and ethnicity code, but not the
        /// address, contact details, gender or payers. The Anonymize flag does not change the
        /// output.
        /// </summary>
        public override string ToString()
        {
            return $"Id:{PatientId}, Name:{Name}, HICN:{PatientHicn}, MBI:{PatientMbi} DOB: {BirthTime}, Race:{RaceCode}, Ethnicity:{EthnicGroupCode}";
        }
    }
}
