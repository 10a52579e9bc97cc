/*
 * Fluent rule set for request type T, covering endpoint, method, body mapper, constant or
 * property-bound query parameters, and constant or mapped headers.
 */
using System;
using System.Linq.Expressions;
using FluentRequest.Mapping;
using FluentRequest.Parameters.Query;

namespace FluentRequest.Rules
{
    public interface IRequestRuleBuilder<T>
    {
        IRequestRuleBuilder<T> HasEndpoint(string endPoint);
        IRequestRuleBuilder<T> HasMethod(RequestMethod method);

        IRequestRuleBuilder<T> HasBodyBuiltBy(IBodyMapper<T> mapper);

        IRequestRuleBuilder<T> HasConstantParameter(string name, string value);
        /// <summary>
        /// Takes an expression tree rather than a delegate, so the accessor can be inspected; it
        /// returns a query parameter builder, not this builder, so per-parameter settings chain
        /// after it.
        /// </summary>
        IQueryParameterBuilder<T, TProperty> HasParameter<TProperty>(Expression<Func<T, TProperty>> propertyAccessor);
        
        IRequestRuleBuilder<T> HasConstantHeader(string name, string value);
        IRequestRuleBuilder<T> HasHeadersBuiltBy(IHeaderMapper<T> mapper);
        IRequestRuleBuilder<T> HasHeadersBuiltBy(IHeaderMapper mapper);
    }
}
