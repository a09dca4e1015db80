/*
 * Named order dialog whose Index simply mirrors its long Id; Name starts empty.
 */
using Extractor.Core.Services;

namespace Extractor.Core.Models;

public class OrderDialog
{
    public OrderDialog()
    {
        Name = string.Empty;
    }

    public long Index => Id;
    public long Id { get; set; }
    public string Name { get; set; }
}
