/*
 * Two header-mapper contracts that receive the endpoint, method, query list and body already
 * chosen, so headers can depend on them.
 */
using System.Collections.Generic;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters.Query;

namespace FluentRequest.Mapping
{
    public interface IHeaderMapper
    {
        IReadOnlyList<HeaderParameter> CreateHeaders(string endpoint, RequestMethod method, IReadOnlyList<QueryParameter> queryParameters, BodyParameter body);
    }
    
    /// <summary>
    /// Also gets the source object, so headers can use its values.
    /// </summary>
    public interface IHeaderMapper<in T>
    {
        IReadOnlyList<HeaderParameter> CreateHeaders(T obj, string endpoint, RequestMethod method, IReadOnlyList<QueryParameter> queryParameters, BodyParameter body);
    }
}
