/*
 * Marks a request with no filters that is answered by a QueryResult of T.
 */
using MediatR;

namespace Cqm.Shared.Models
{
    public class Query<T> : IRequest<QueryResult<T>>
    {
    }
}
