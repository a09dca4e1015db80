/*
 * Reads the performers listed under the documentationOf/serviceEvent header and turns each into a
 * ProviderRef with name, taxonomy code and NPI, CCN and TIN identifiers, appending them to
 * doc.Providers. Each identifier comes from the assignedEntity id whose root equals one of the
 * root constants, and the taxonomy code comes from a code element matched by codeSystem. A
 * performer is kept only when at least one of the three identifiers ends up non-empty, so a
 * performer with a name but no identifier is dropped.
 */
using Cqm.Models.Qrda;
using Cqm.Services;
using System.Linq;
using System.Xml.Linq;

namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4Provider : Cat1R4ParserBase
    {
        public Cat1R4Provider(ICodeSetService codeSetService) : base(codeSetService) 
            {}
        const string EDocumentationOf = "documentationOf";
        const string EServiceEvent = "serviceEvent";
        const string EPerformer = "performer";
        const string EAssignedEntity = "assignedEntity";
        const string EAssignedPerson = "assignedPerson";
        const string NpiRootId = "2.16.840.1.113883.4.6";
        const string CCNRootId = "2.16.840.1.113883.4.336";
        const string TINRootId = "2.16.840.1.113883.4.2";
        const string TaxonomyRootId = "2.16.840.1.113883.6.101";

        /// <summary>
        /// xml is the document's root element, and doc.Providers must already exist because results
        /// are appended to it. Nothing is added when documentationOf is absent.
        /// </summary>
        public void LoadProviders(Cat1RootRef doc, XElement xml)
        {
            var performers = xml.ElementNS(EDocumentationOf)?.ElementNS(EServiceEvent).DescendantsNS(EPerformer);
            if (performers == null) return;
            foreach (var performer in performers)
            {
                var provider = new ProviderRef();
                // Only the first assignedPerson is read; without one, FirstName and LastName stay
                // unset but the provider can still be kept on its identifiers.
                var assignedPerson = performer.ElementNS(EAssignedEntity).ElementsNS(EAssignedPerson).FirstOrDefault();
                if (assignedPerson != null)
                {
                    provider.FirstName = assignedPerson.ElementNS("name").ElementNS("given").Value;
                    provider.LastName = assignedPerson.ElementNS("name").ElementNS("family").Value;                    
                }

                // Only the first code whose codeSystem equals TaxonomyRootId is used; any other
                // codes on the entity are ignored.
                var taxonomy = performer.ElementNS(EAssignedEntity).ElementsNS("code").Where(x => x.AttributeNS("codeSystem").Value == TaxonomyRootId).FirstOrDefault();
                if (taxonomy != null)
                {
                    provider.TaxonomyCode = taxonomy.AttributeNS("code").Value;
                }

                // Each identifier takes the extension of the first id with the matching root; an
                // id with that root but no extension attribute leaves the field unset.
                var npi = performer.ElementNS(EAssignedEntity).ElementsNS("id").Where(x => x.AttributeNS("root").Value == NpiRootId).FirstOrDefault();
                if (npi != null && npi.AttributeNS("extension") != null)
                {
                    provider.NPI = npi.AttributeNS("extension").Value;
                }

                var ccn = performer.ElementNS(EAssignedEntity).ElementsNS("id").Where(x => x.AttributeNS("root").Value == CCNRootId).FirstOrDefault();
                if (ccn != null && ccn.AttributeNS("extension") != null)
                {
                    provider.CCN = ccn.AttributeNS("extension").Value;
                }

                var tin = performer.ElementNS(EAssignedEntity).ElementsNS("id").Where(x => x.AttributeNS("root").Value == TINRootId).FirstOrDefault();
                if (tin != null && tin.AttributeNS("extension") != null)
                {
                    provider.TIN = tin.AttributeNS("extension").Value;
                }

                // Example: a performer with only an NPI extension is added; one with just a name
                // and a taxonomy code is not.
                if (!string.IsNullOrEmpty(provider.NPI) || !string.IsNullOrEmpty(provider.CCN) || !string.IsNullOrEmpty(provider.TIN))
                {
                    doc.Providers.Add(provider);
                }
            }
        }
    }
}
