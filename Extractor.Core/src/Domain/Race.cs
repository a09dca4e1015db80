/*
 * Simple code-and-name pair for a race value; both start empty, not null.
 */
namespace Extractor.Core.Domain
{
    /// <summary>
    ///     RACE
    /// </summary>
    public class Race
    {
        public Race()
        {
            Code = string.Empty;
            Name = string.Empty;
        }

        public string Code { get; set; }
        public string Name { get; set; }
    }
}
