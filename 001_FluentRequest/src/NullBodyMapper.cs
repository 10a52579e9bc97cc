/*
 * Body mapper for requests without a body: it returns null for any request.
 */
using FluentRequest.Mapping;
using FluentRequest.Parameters.Body;

namespace FluentRequest
{
    internal sealed class NullBodyMapper<TRequest> : IBodyMapper<TRequest>
    {
        public BodyParameter CreateBodyFor(TRequest request)
        {
            return null;
        }
    }
}
