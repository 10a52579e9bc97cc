/*
 * Query mapper for requests without query parameters: it returns a new empty array on every call.
 */
using System.Collections.Generic;
using FluentRequest.Parameters.Query;

namespace FluentRequest
{
    internal sealed class NullQueryMapper<TRequest> : Accessors.IQueryMapper<TRequest>
    {
        public IReadOnlyList<QueryParameter> CreateQuery(TRequest request)
        {
            return new QueryParameter[0];
        }
    }
}
