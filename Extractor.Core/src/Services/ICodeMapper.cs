/*
 * Translates codes one at a time or as a sequence, with a separate mapping for discharge codes.
 */
using System.Collections.Generic;


namespace Extractor.Core.Services
{
    public interface ICodeMapper
    {
        #region Public members

        IEnumerable<string> Map(IEnumerable<string> codes);
        string Map(string code);
        string DischargeCodeMap(string code);

        #endregion
    }
}
