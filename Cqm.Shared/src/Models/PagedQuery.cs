/*
 * Provides the base paged request; Skip assumes page numbers start at one, so page 3 with a page
 * size of 20 skips 40.
 */
using MediatR;

namespace Cqm.Shared.Models
{
    public class PagedQuery<T> : IRequest<QueryResult<T>>
    {
        public int Take => PageSize;
        public int Skip => (PageNumber - 1) * Take;

        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
}
