/*
 * Combines several header mappers into one: each call runs every inner mapper on the same request,
 * endpoint, method, query and body, and joins their headers in list order.
 */
using System.Collections.Generic;
using System.Linq;
using FluentRequest.Mapping;
using FluentRequest.Parameters;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters.Query;

namespace FluentRequest
{
    internal sealed class CompoundHeaderMapper<TRequest> : IHeaderMapper<TRequest>
    {
        private readonly IReadOnlyList<IHeaderMapper<TRequest>> _headerMappers;

        public CompoundHeaderMapper(IReadOnlyList<IHeaderMapper<TRequest>> mappers)
        {
            _headerMappers = mappers;
        }
    
        public IReadOnlyList<HeaderParameter> CreateHeaders(
            TRequest request,
            string endpoint,
            RequestMethod requestMethod,
            IReadOnlyList<QueryParameter> queryParameters,
            BodyParameter bodyParameter)
        {
            // Duplicate header names are kept. ToArray runs the inner mappers once, here, instead
            // of on each later enumeration of the result.
            return _headerMappers.SelectMany(headerMapper =>  headerMapper.CreateHeaders(request, endpoint, requestMethod, queryParameters, bodyParameter))
                .ToArray();
        }
    }
}
