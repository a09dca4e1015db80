/*
 * Declares code-set lookups by one code or by many codes, each taking any number of code-system
 * strings.
 */
using Cqm.Models.Vsac;

namespace Cqm.Services;

public interface ICodeSetService
{
    CodeRootRef? GetCodeSetByCode(string code, params string[] codeSystems);
    IEnumerable<CodeRootRef?> GetCodeSetByCode(IEnumerable<string> codes, params string[] codeSystems);
}
