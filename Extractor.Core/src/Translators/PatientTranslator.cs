/*
 * Maps a domain patient and its tenant into the QRDA patient reference used for reporting.
 * Demographic codes are normalized to a fixed set of accepted values, and gaps are filled from
 * tenant defaults. Translate builds the reference in one pass: it copies identifiers, birth data,
 * veteran status and any migrant and homeless answers, then resolves sex, ethnicity, race and
 * address. It writes the tenant's default ethnicity and race back onto the passed-in patient when
 * those fields are empty, so the caller's patient object is changed by the call.
 */
using System;
using Cqm.Models.Qrda;
using Extractor.Core.Domain;
using Extractor.Core.Models;

namespace Extractor.Core.Translators
{
    public class PatientTranslator
    {
        /// <summary>
        /// Only these exact strings are recognised as sex values. Anything else, such as lowercase
        /// 'm' or another letter, is reported as an empty gender code.
        /// </summary>
        private const string Male = "M";
        private const string Female = "F";

        /// <summary>
        /// The ethnicity and race constants serve both as the accepted input values and as the
        /// reported output codes in the switches below.
        /// </summary>
        private const string HispanicOrLatino = "2135-2";
        private const string NotHispanicOrLatino = "2186-5";
        private const string UnKnownByPatient = "9999-4";

        private const string AmericanIndianOrAlaskaNative = "1002-5";
        private const string Asian = "2028-9";
        private const string BlackOrAfricanAmerican = "2054-5";
        private const string NativeHawaiianOrOtherPacificIslander = "2076-8";
        private const string White = "2106-3";

        public PatientTranslator()
        {
        }

        public PatientRef Translate(Patient patient, Tenant tenant, DateTime periodStartDate)
        {
            // Name uses a nested initializer, which assigns Given and Family on the existing Name
            // object of PatientRef rather than creating a new one.
            var patientRef = new PatientRef
            {
                PatientId = patient.Id.ToString(),
                Name = { Given = patient.Name.FirstName, Family = patient.Name.LastName },
                BirthTime = patient.DateOfBirth,
                Age = patient.Age,
                AdministrativeGenderCode = patient.Sex switch
                {
                    Male => Male,
                    Female => Female,
                    _ => string.Empty
                },

                IsVeteran = patient.IsVeteran,
                PeriodStartDate = periodStartDate
            };

            // Questionnaire sections stay null on the reference when the patient has no answer;
            // they are never created empty.
            if (patient.MigrantQuestion != null)
            {
                patientRef.MigrantWorker = new MigrantWorker
                {
                    MigrantWorkerQuestionDate = patient.MigrantQuestion.MigrantWorkerQuestionDate,
                    MigrantWorkerStatus = patient.MigrantQuestion.MigrantWorkerStatus,
                    MigrantWorkerType = patient.MigrantQuestion.MigrantWorkerType
                };
            }

            if (patient.HomelessQuestion != null)
            {
                patientRef.Homeless = new Homeless
                {
                    HomelessStatus = patient.HomelessQuestion.HomelessStatus,
                    HomelessStatusQuestionDate = patient.HomelessQuestion.HomelessStatusQuestionDate,
                    HomelessType = patient.HomelessQuestion.HomelessType
                };
            }

            // There are some cases where ethnicity has not been set
            if (string.IsNullOrEmpty(patient.Ethnicity))
            {
                // Changes the caller's patient. If the tenant default is also empty, the switch
                // below still takes its default branch.
                patient.Ethnicity = tenant.DefaultEthinicityCode;
            }

            // Every value other than HispanicOrLatino is reported as NotHispanicOrLatino,
            // including UnKnownByPatient and an empty tenant default.
            patientRef.EthnicGroupCode = patient.Ethnicity switch
            {
                HispanicOrLatino => HispanicOrLatino,
                _ => NotHispanicOrLatino
            };

            // When the first element of the detailed pair is empty, the whole pair is replaced by
            // two UnKnownByPatient values, whatever the second element holds.
            patientRef.EthnicityCodes = string.IsNullOrEmpty(patient.EthnicityInfo.Item1) ? (UnKnownByPatient, UnKnownByPatient) : patient.EthnicityInfo;

            // Patients with an unknown Race are reported as Race = 9999-4 by the source system.
            // This data is interpreted as though the source system assigned the patient a race code that wasn't found
            // in the eCQM's code sets. Extractor amends this data to report the patient as Race =1002-5.
            if (string.IsNullOrEmpty(patient.Race))
            {
                patient.Race = tenant.DefaultRaceCode;
            }

            // The catch-all arm applies the amendment described above to every unmatched value,
            // not only to UnKnownByPatient. For example, an empty tenant default also becomes
            // AmericanIndianOrAlaskaNative.
            patientRef.RaceCode = patient.Race switch
            {
                AmericanIndianOrAlaskaNative => AmericanIndianOrAlaskaNative,
                Asian => Asian,
                BlackOrAfricanAmerican => BlackOrAfricanAmerican,
                NativeHawaiianOrOtherPacificIslander => NativeHawaiianOrOtherPacificIslander,
                White => White,
                _ => AmericanIndianOrAlaskaNative
            };

            // Same rule as for ethnicity: an empty first element replaces both parts of the race
            // pair with UnKnownByPatient.
            patientRef.RaceCodes = string.IsNullOrEmpty(patient.RaceInfo.Item1) ? (UnKnownByPatient, UnKnownByPatient) : patient.RaceInfo;

            // When the patient's address is not valid, the tenant institution's address is
            // reported instead. Both arms build an Address, so the reference always has one.
            patientRef.Address = patient.HasValidAddress switch
            {
                false => new Cqm.Models.Qrda.Address
                {
                    Street = tenant.Institution.Street,
                    City = tenant.Institution.City,
                    State = tenant.Institution.State,
                    PostalCode = tenant.Institution.Zip
                },
                _ => new Cqm.Models.Qrda.Address
                {
                    Street = patient.StreetLine1,
                    City = patient.City,
                    State = patient.State,
                    PostalCode = patient.ZipCode
                }
            };

            // Blank identifiers and email leave these properties at whatever PatientRef
            // initialises them to, rather than being set to an empty string.
            if (!string.IsNullOrEmpty(patient.MedicareNumber))
            {
                patientRef.PatientHicn = patient.MedicareNumber;
            }

            if (!string.IsNullOrEmpty(patient.MostRecentMbi))
            {
                patientRef.PatientMbi = patient.MostRecentMbi;
            }

            if (!string.IsNullOrEmpty(patient.EmailAddress))
            {
                patientRef.Email = patient.EmailAddress;
            }

            return patientRef;
        }

        private double CalculatePovertyIncome(double annualSalary, int household, string state)
        {
            // https://aspe.hhs.gov/topics/poverty-economic-mobility/poverty-guidelines/prior-hhs-poverty-guidelines-federal-register-references/2011-poverty-guidelines
            var poverty = state switch
            {
                "HAWAII" => ((household - 1) * 6190) + 17310,
                "ALASKA" => ((household - 1) * 6730) + 18810,
                _ => ((household - 1) * 5380) + 15060
            };

            return annualSalary / poverty * 100;
        }

        // convert salary to annual amount based on frequency
        private double CalculateAnnualSalary(double payment, string frequency)
        {
            return frequency switch
            {
                "W" => payment * 52,
                "B" => payment * 26,
                "M" => payment * 12,
                "Y" => payment,
                // or invalid frequency
                _ => payment
            };
        }
    }
}
