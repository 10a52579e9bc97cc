/*
 * Read-only view of a built request: its method, endpoint, query and header lists, a single body,
 * and one list with every parameter.
 */
using System.Collections.Generic;
using FluentRequest.Parameters;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters.Query;

namespace FluentRequest
{
    public interface IRequestContent
    {
        RequestMethod Method { get; }

        string EndPoint { get; }

        IReadOnlyList<QueryParameter> Query { get; }
        IReadOnlyList<HeaderParameter> Headers { get; }
        BodyParameter Body { get; }
        IReadOnlyList<RequestParameter> AllParameters { get; }
    }
}
