/*
 * Common shape of a dated clinical event: identifier, start, optional end, file number.
 */
using System;

namespace Extractor.Core.Domain
{
    public interface IHealthEvent
    {
        string Id { get; }
        DateTime Low { get; }
        DateTime? High { get; }
        string FileNumber { get; }
    }
}
