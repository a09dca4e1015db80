/*
 * Asks MediatR to load one item of type T by id, with an optional tenant id.
 */
using MediatR;

namespace Cqm.Shared.Models
{
    public class LoadRequest<T> : IRequest<T>
    {
        public LoadRequest(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Tid { get; set; }
    }
}
