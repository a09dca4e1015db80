/*
 * Provides paged result containers and MediatR helpers for query and load requests. QueryResult
 * derives the page number and page count from skip, take and a total count. The extension methods
 * send a request through the mediator and return the first item, the whole list, or a loaded item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediatR;

namespace Cqm.Shared.Models
{
    public class QueryResult<T> : IRequest<T>
    {
        public List<T> Results { get; private set; }
        public int Page { get; private set; }
        public int TotalPages { get; private set; }

        public static QueryResult<T> Empty()
        {
            // Page and TotalPages stay zero for an empty result.
            return new QueryResult<T> { Results = new List<T>() };
        }

        public static QueryResult<T> Single(T result)
        {
            return new QueryResult<T> { Results = new List<T> { result }, Page = 1, TotalPages = 1};
        }

        public static QueryResult<T> Result(ICollection<T> result, long totalResult, int? take = null, int? skip = null)
        {
            // TotalPages rounds up, so 45 total with a take of 20 gives 3; Page is skip/take+1, so
            // a skip of 40 gives page 3. Without take, both are 1.
            return new QueryResult<T>
            {
                Results = new List<T>(result),
                TotalPages = take.HasValue ? (int)Math.Ceiling((double)totalResult / take.Value) : 1, 
                Page = skip.HasValue && take.HasValue ? skip.Value/ take.Value + 1 : 1
            };
        }
    }


    public static class MediatorExtensions
    {
        public static async Task<T> QuerySingleAsync<T>(this IMediator mediator, Query<T> query)
        {
            var result = await mediator.Send(query);

            // Returns default(T) when Results is null or empty.
            return result.Results != null ? result.Results.FirstOrDefault() : default;
        }

        public static async Task<IList<T>> QueryAsync<T>(this IMediator mediator, Query<T> query)
        {
            var result = await mediator.Send(query);

            return result.Results;
        }

        /// <summary>
        /// Throws before sending when id is null; the tenant overload also checks the tenant id.
        /// </summary>
        public static async Task<T> LoadAsync<T>(this IMediator mediator, string id)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            return await mediator.Send(new LoadRequest<T>(id));
        }

        public static async Task<T> LoadAsync<T>(this IMediator mediator, string id, string tenantId)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }
            if (tenantId == null)
            {
                throw new ArgumentNullException(nameof(tenantId));
            }

            return await mediator.Send(new LoadRequest<T>(id) { Tid = tenantId });
        }
    }



    public class LoadResult<T> : IRequest<T>
    {
        public T Result { get; set; }
    }

    public class LoadResults<T> : IRequest<T>
    {
        public List<T> Results { get; set; }

        public static LoadResults<T> Empty()
        {
            return new LoadResults<T> { Results = new List<T>() };
        }

        /// <summary>
        /// Copies the given collection into a new list, so later changes to the input do not appear
        /// in the result.
        /// </summary>
        public static LoadResults<T> Result(ICollection<T> result)
        {
            return new LoadResults<T> { Results = new List<T>(result) };
        }
    }

    public class Load<T> : IRequest<LoadResults<T>>
    {
    }
}
