/*
 * Internal contracts for building requests in steps: a factory makes a per-property mapper that
 * yields one named query parameter, a query mapper gathers the list for an object, a content
 * builder yields the full request, and a stringifier turns any value into text.
 */
using System.Collections.Generic;
using FluentRequest.Parameters.Query;

namespace FluentRequest.Accessors {
    internal interface IGenericStringifier {
        string Stringify<T>(T value);
    }

    internal interface IQueryMapper<in T> {
        IReadOnlyList<QueryParameter> CreateQuery(T obj);
    }

    internal interface IRequestContentBuilder<in T> {
        IRequestContent Build(T obj);
    }

    internal interface IQueryParameterMapper<in T> {
        string Name { get; }
        QueryParameter CreateParameter(T obj);
    }

    internal interface IQueryParameterMapperFactory<in T> {
        IQueryParameterMapper<T> CreateMapper();
    }
}
