/*
 * Declares a lookup that maps a code string to a value-set name.
 */
namespace Cqm.Services;

public interface IValueSetService
{
    string GetValueSetName(string code);
}
