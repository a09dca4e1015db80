using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Cqm.Models.Qrda;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4Patient : ParserBase
    {
        #region Consts

        private const String PatientIenRootId = "1.3.6.1.4.1.115";
        private const String PatientPinRootId = "2.16.840.1.113883.3.249.15";
        private const String PatientHicRootId = "2.16.840.1.113883.4.572";
        private const String PatientMbiRootId = "2.16.840.1.113883.4.927";

        #endregion Consts

        public PatientRef LoadPatient(XElement xml)
        {
            var root = new PatientRef();
            var patientRoleXml = xml.ElementNS("recordTarget").ElementNS("patientRole");
            if ((patientRoleXml.ElementsNS("id").Count() > 0))
            {
                // Ids are processed in document order, and later matches overwrite earlier ones.
                // PatientPinRootId and PatientIenRootId both write PatientId, so whichever comes
                // last wins. Every id must have a root, and a matching id must also have an
                // extension.
                foreach (var patIdXml in patientRoleXml.ElementsNS("id"))
                {
                    var id = patIdXml.AttributeNS("root").Value;
                    switch (id)
                    {
                        case PatientPinRootId:
                            root.PatientId = patIdXml.AttributeNS("extension").Value;
                            break;

                        case PatientIenRootId:
                            root.PatientId = patIdXml.AttributeNS("extension").Value;
                            break;

                        case PatientHicRootId:
                            root.PatientHicn = patIdXml.AttributeNS("extension").Value;
                            break;

                        case PatientMbiRootId:
                            root.PatientMbi = patIdXml.AttributeNS("extension").Value;
                            break;

                        default:
                            break;
                    }
                }
            }
            var patientXml = patientRoleXml.ElementNS("patient");
            var addrXml = patientRoleXml.ElementNS("addr");
            // Each tel: or mailto: value overwrites the previous one, so the last of each kind is
            // kept. Replace strips every occurrence of the prefix, not only the leading one.
            foreach (var telecom in patientRoleXml.ElementsNS("telecom"))
            {
                var val = telecom.AttributeNS("value")?.Value;
                if (val?.StartsWith("tel:") == true)
                {
                    root.Telecom = val.Replace("tel:", "");
                }
                if (val?.StartsWith("mailto:") == true)
                {
                    root.Email = val.Replace("mailto:", "");
                }
            }
            var nameXml = patientXml.ElementNS("name");
            root.Name.Given = nameXml.ElementNS("given").Value;
            root.Name.Family = nameXml.ElementNS("family").Value;
            var birthTimeXml = patientXml.ElementNS("birthTime");
            // Throws if the birth time fits none of the formats in
            // Cat1R4Constants.DateTimeFormats.
            root.BirthTime = DateTime.ParseExact(birthTimeXml.AttributeNS("value").Value, Cat1R4Constants.DateTimeFormats, null, DateTimeStyles.None);
            var validGenderCodes = new List<string> { "M", "F", "UN" };
            // Any exception while reading the gender code is swallowed. Whatever was assigned up
            // to that point is then judged by the check below.
            try
            {
                var administrativeGenderCodeXml = patientXml.ElementNS("administrativeGenderCode");
                root.AdministrativeGenderCode = administrativeGenderCodeXml.NullableAttributeNS("code").Value;
                // OTH is mapped through a translation in the code system checked below. For
                // example, translation code 248153007 gives "M", and any unmatched code gives
                // "UN". With no such translation, OTH stays and is then replaced by the fallback.
                if (root.AdministrativeGenderCode == "OTH")
                {
                    var translation = administrativeGenderCodeXml.ElementNS("translation");
                    if (translation != null)
                    {
                        if (translation.Attribute("codeSystem")?.Value == "2.16.840.1.113883.6.96") //SNOMED
                        {
                            root.AdministrativeGenderCode = translation.Attribute("code")?.Value == "248152002" ? "F" : //  Female
                               (translation.Attribute("code")?.Value == "248153007" ? "M" : "UN"); // Male or Unknown
                        }
                    }
                }
            }
            catch (Exception) { }
            // Besides the missing case, this also replaces any code outside M, F and UN, such as
            // an untranslated OTH.
            if (String.IsNullOrEmpty(root.AdministrativeGenderCode) || !validGenderCodes.Contains(root.AdministrativeGenderCode))
            {
                // for extremely old QRDA files with no gender code
                root.AdministrativeGenderCode = "UN";
            }
            var validRaceCodes = new List<string>
            {
                "1002-5",
                "2028-9",
                "2054-5",
                "2076-8",
                "2106-3"
            };
            try
            {
                // Only the first raceCode is considered. A missing element, a missing code or an
                // unlisted value all end up as 1002-5.
                var raceCodeXml = patientXml.ElementsNS("raceCode").FirstOrDefault();
                root.RaceCode = raceCodeXml.NullableAttributeNS("code").Value;
            }
            catch (Exception) { }
            if (String.IsNullOrEmpty(root.RaceCode) || !validRaceCodes.Contains(root.RaceCode))
            {
                root.RaceCode = "1002-5";
            }

            var validEthnicCodes = new List<string>
            {
                "2135-2",
                "2186-5"
            };
            try
            {
                var ethnicGroupCodeXml = patientXml.ElementNS("ethnicGroupCode");
                root.EthnicGroupCode = ethnicGroupCodeXml.NullableAttributeNS("code").Value;
            }
            catch (Exception) { }
            // The same rule as for race applies: a missing, unreadable or unlisted ethnic group
            // code becomes 2186-5.
            if (String.IsNullOrEmpty(root.EthnicGroupCode) || !validEthnicCodes.Contains(root.EthnicGroupCode))
            {
                root.EthnicGroupCode = "2186-5";
            }
            // The address parts are read with no null checks, so each element is expected to be
            // present.
            root.Address.Street = addrXml.ElementNS("streetAddressLine").Value;
            root.Address.City = addrXml.ElementNS("city").Value;
            root.Address.State = addrXml.ElementNS("state").Value;
            root.Address.PostalCode = addrXml.ElementNS("postalCode").Value;
            root.Address.Country = addrXml.ElementNS("country").Value;
            return root;
        }
    }
}
