/*
 * Adapts an untyped header mapper to the generic interface for one request type: each call
 * forwards the url, method, query parameters and body to the wrapped mapper and drops the typed
 * request object.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace FluentRequest.Mapping
{
    using Parameters.Body;
    using Parameters.Header;
    using Parameters.Query;

    internal sealed class TypedHeaderMapper<T> : IHeaderMapper<T>
    {
        /// <summary>
        /// Set once in the constructor and used by every call.
        /// </summary>
        private readonly IHeaderMapper innerMapper;


        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public TypedHeaderMapper(IHeaderMapper mapper)
        {
            innerMapper = mapper;
        }


        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public IReadOnlyList<HeaderParameter> CreateHeaders(T request, string url, RequestMethod method, IReadOnlyList<QueryParameter> queryParameters, BodyParameter body)
        {
            return innerMapper.CreateHeaders(url, method, queryParameters, body);
        }
    }
}
