/*
 * Plain string list type that holds code sets such as SNOMED and LOINC values.
 */
using System.Collections.Generic;

namespace Extractor.Core.Domain
{
    public class Codes : List<string>
    {
        public Codes()
        {
        }
    }
}
