/*
 * Looks up lab unit mappings in an XML file embedded in the assembly, parsed once in the
 * constructor and then queried on each call. Each LabUnit element pairs an input value with an
 * output value.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Collections.Generic;
using Extractor.Core.Services;

namespace Extractor.Infrastructure.Services
{
    public class LabUnitService : ILabUnitService
    {
        private readonly XElement root;

        public LabUnitService()
        {
            Assembly assembly = typeof(LabUnitService).GetTypeInfo().Assembly;
            string[] resNames = assembly.GetManifestResourceNames();
            // The name must match the embedded file's full manifest resource name; a missing
            // resource gives a null stream and Load throws.
            Stream stream = assembly.GetManifestResourceStream("Extractor.Core.Config.LabUnits.xml");
            root = XElement.Load(stream);
        }

        public string GetLabUnit( string input )
        {
            // Matching ignores case; if several entries share an input, the first in document
            // order wins, and no match gives null.
            var targets = this.root.Descendants( "LabUnit" )
                .Where( x => x.Element( "input" ).Value.Equals( input, System.StringComparison.InvariantCultureIgnoreCase ) )
                .Select( x => x.Element( "output" ).Value )
                .ToList();

            if ( !targets.Any() )
                return null;

            return targets.First();
        }

        public List<(string UnitDecimal, string UnitString)> GetAllLabUnits()
        {
            // The tuple names input and output are not kept; values map by position to UnitDecimal
            // and UnitString. A file with no LabUnit elements yields null, not an empty list.
            var targets = this.root.Descendants( "LabUnit" )
                .Select( x => ( input: x.Element( "input" ).Value, output: x.Element( "output" ).Value ) )
                .ToList();

            if ( !targets.Any() )
                return null;

            return targets;
        }
    }
}
