/*
 * Maps a measurement type code to its unit using an XML file embedded in the assembly, parsed once
 * in the constructor.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Extractor.Core.Services;

namespace Extractor.Infrastructure.Services
{
    public class MeasurementTypeService : IMeasurementTypeService
    {
        private readonly XElement root;

        public MeasurementTypeService()
        {
            Assembly assembly = typeof(MeasurementTypeService).GetTypeInfo().Assembly;
            string[] resNames = assembly.GetManifestResourceNames();
            Stream stream = assembly.GetManifestResourceStream("Extractor.Core.Config.MeasurementTypes.xml");
            root = XElement.Load(stream);
        }

        public string GetMeasurementTypeUnit( string typeId )
        {
            // Type comparison ignores case; the first MeasurementUnit in document order wins, and
            // an unknown type gives null.
            var targets = this.root.Descendants( "MeasurementUnit" )
                .Where( x => x.Element( "Type" ).Value.Equals( typeId, System.StringComparison.InvariantCultureIgnoreCase ) )
                .Select( x => x.Element( "Unit" ).Value )
                .ToList();

            if ( !targets.Any() )
                return null;

            return targets[0];
        }
    }
}
