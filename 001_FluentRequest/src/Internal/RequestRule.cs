/*
 * Turns a request object of type T into a fixed description of one request. RequestRuleBuilder
 * gathers an endpoint, a method, query parameter factories, a body mapper and header mappers
 * through chained calls, and its Build freezes them into a RequestRule. RequestRule.Build runs the
 * query mapper first, then the body mapper, then the header mappers, which are handed the
 * endpoint, method, query and body already produced. It wraps the results in a RequestContent,
 * whose AllParameters flattens them into one list. The builder's Build throws unless HasEndpoint
 * was called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using FluentRequest;
using FluentRequest.Mapping;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Query;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters;
using FluentRequest.Rules;

namespace FluentRequest.Internal
{
    /// <summary>
    /// Result of mapping one request; every field is readonly and exposed only through getters, so
    /// the content cannot change after construction.
    /// </summary>
    internal sealed class RequestContent : IRequestContent
    {
        private readonly RequestMethod method;
        private readonly string endPoint;
        private readonly IReadOnlyList<QueryParameter> query;
        private readonly IReadOnlyList<HeaderParameter> headers;
        private readonly BodyParameter body;

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public RequestContent(RequestMethod method, string endPoint, IReadOnlyList<QueryParameter> query, IReadOnlyList<HeaderParameter> headers, BodyParameter body)
        {
            Accessors.InitializationHelper.Initialize();
            this.method = method;
            this.endPoint = endPoint;
            this.query = query;
            this.body = body;
            this.headers = headers;
        }

        public RequestMethod Method
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return method;
            }
        }

        public string EndPoint
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return endPoint;
            }
        }

        public IReadOnlyList<QueryParameter> Query
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return query;
            }
        }

        public IReadOnlyList<HeaderParameter> Headers
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return headers;
            }
        }

        public BodyParameter Body
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return body;
            }
        }

        /// <summary>
        /// Returns a new list on each read, so callers may modify it without touching the stored
        /// query or header lists.
        /// </summary>
        public IReadOnlyList<RequestParameter> AllParameters
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Capacity is the exact final size; with 2 query parameters, 1 header and a body
                // that gives 4, filled in the order query, headers, body.
                List<RequestParameter> parameters = new List<RequestParameter>(Query.Count + Headers.Count + (Body == null ? 0 : 1));
                parameters.AddRange(Query);
                parameters.AddRange(Headers);
                // Body may be null when the mapper produced no body; it is then left out rather
                // than added as a null entry.
                if (Body != null)
                {
                    parameters.Add(Body);
                }

                return parameters;
            }
        }
    }

    /// <summary>
    /// Holds the mappers fixed at construction and applies them to one request per Build call; it
    /// keeps no state between calls.
    /// </summary>
    internal sealed class RequestRule<T> : Accessors.IRequestContentBuilder<T>
    {
        private readonly string endPoint;
        private readonly RequestMethod method;
        private readonly Accessors.IQueryMapper<T> queryMapper;
        private readonly IBodyMapper<T> bodyMapper;
        private readonly CompoundHeaderMapper<T> headerMappers;

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public RequestRule(string endPoint, RequestMethod method, Accessors.IQueryMapper<T> queryMapper, IBodyMapper<T> bodyMapper, CompoundHeaderMapper<T> headerMappers)
        {
            Accessors.InitializationHelper.Initialize();
            this.endPoint = endPoint;
            this.method = method;
            this.queryMapper = queryMapper;
            this.bodyMapper = bodyMapper;
            this.headerMappers = headerMappers;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IRequestContent Build(T request)
        {
            // Query and body are computed before the headers because the header mappers take both
            // as inputs, for example to derive headers from the body.
            IReadOnlyList<QueryParameter> query = queryMapper.CreateQuery(request);
            BodyParameter body = bodyMapper.CreateBodyFor(request);
            // The ?? fallback covers both a null header mapper set (no header rule configured) and
            // a null result from it, so Headers is never null in the returned content.
            IReadOnlyList<HeaderParameter> headers = headerMappers?.CreateHeaders(request, endPoint, method, query, body) ?? new HeaderParameter[0];
            return new RequestContent(method, endPoint, query, headers, body);
        }
    }

    /// <summary>
    /// Collects configuration through chained calls that each return this builder; a repeated
    /// HasEndpoint, HasMethod or HasBodyBuiltBy call replaces the earlier value, while parameter
    /// and header rules accumulate in call order.
    /// </summary>
    internal sealed class RequestRuleBuilder<T> : FluentRequest.Rules.IRequestRuleBuilder<T>
    {
        private string endPoint;
        private FluentRequest.RequestMethod? method;
        /// <summary>
        /// Stays null until the first parameter rule is added; Build relies on null to mean "no
        /// query rules" and picks an empty query mapper.
        /// </summary>
        private List<FluentRequest.Accessors.IQueryParameterMapperFactory<T>> parameterRules;
        /// <summary>
        /// Likewise null until the first header rule, which makes Build pass no header mapper set
        /// at all.
        /// </summary>
        private List<FluentRequest.Mapping.IHeaderMapper<T>> headerMappers;
        private FluentRequest.Mapping.IBodyMapper<T> bodyMapper;
        private readonly FluentRequest.Accessors.IGenericStringifier context;

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public RequestRuleBuilder(Accessors.IGenericStringifier context)
        {
            Accessors.InitializationHelper.Initialize();
            this.context = context;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private FluentRequest.Accessors.IGenericStringifier GetContext()
        {
            return context;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private List<FluentRequest.Accessors.IQueryParameterMapperFactory<T>> GetParameterRules()
        {
            // Creates the list on first use and stores it, so later calls add to the same list.
            return parameterRules ?? (parameterRules = new List<FluentRequest.Accessors.IQueryParameterMapperFactory<T>>());
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private List<FluentRequest.Mapping.IHeaderMapper<T>> GetHeaderMappers()
        {
            return headerMappers ?? (headerMappers = new List<FluentRequest.Mapping.IHeaderMapper<T>>());
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Rules.IRequestRuleBuilder<T> HasEndpoint(string endpoint)
        {
            // A null endpoint throws before assignment, leaving any earlier endpoint in place.
            endPoint = endpoint ?? throw new System.ArgumentNullException(StringTable.Get(0));
            return this;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Rules.IRequestRuleBuilder<T> HasMethod(FluentRequest.RequestMethod method)
        {
            // Stored as nullable so Build can tell whether it was set; if it never was, Build
            // falls back to the enum's zero value.
            this.method = method;
            return this;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Rules.IRequestRuleBuilder<T> HasBodyBuiltBy(FluentRequest.Mapping.IBodyMapper<T> mapper)
        {
            bodyMapper = mapper ?? throw new System.ArgumentNullException(StringTable.Get(20));
            return this;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Rules.IRequestRuleBuilder<T> HasConstantParameter(string name, string value)
        {
            // Added directly as a factory; its mapper is created only when Build runs.
            GetParameterRules().Add(new ConstantQueryParameterRuleBuilder<T>(name, value));
            return this;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Parameters.Query.IQueryParameterBuilder<T, TValue> HasParameter<TValue>(System.Linq.Expressions.Expression<System.Func<T, TValue>> selector)
        {
            if (selector == null)
            {
                throw new System.ArgumentNullException(StringTable.Get(36));
            }

            // The builder is registered before it is returned, so the caller configures it further
            // on the returned object while it is already part of the rule list; its mapper is
            // created only at Build.
            var builder = new FluentRequest.Internal.PropertyQueryParameterBuilder<T, TValue>(GetContext(), selector);
            GetParameterRules().Add(builder);
            return builder;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Rules.IRequestRuleBuilder<T> HasConstantHeader(string name, string value)
        {
            // A fixed name and value header is wrapped by AsTyped so it sits in the same typed
            // list as request-dependent header mappers.
            GetHeaderMappers().Add(new FluentRequest.DefaultHeaderMapper(name, value).AsTyped<T>());
            return this;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Rules.IRequestRuleBuilder<T> HasHeadersBuiltBy(FluentRequest.Mapping.IHeaderMapper<T> mapper)
        {
            GetHeaderMappers().Add(mapper ?? throw new System.ArgumentNullException(StringTable.Get(20)));
            return this;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Rules.IRequestRuleBuilder<T> HasHeadersBuiltBy(FluentRequest.Mapping.IHeaderMapper mapper)
        {
            // The overload for a mapper that is not generic over T adapts it with AsTyped after
            // the null check, so both overloads fill the same list.
            GetHeaderMappers().Add((mapper ?? throw new System.ArgumentNullException(StringTable.Get(20))).AsTyped<T>());
            return this;
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Internal.RequestRule<T> Build()
        {
            // The endpoint is the only required setting; every other missing piece gets a default
            // below.
            if (endPoint == null)
            {
                throw new System.InvalidOperationException(StringTable.Get(72));
            }

            // An unset method yields default(RequestMethod), the zero value of the enum.
            RequestMethod methodValue = method.GetValueOrDefault();
            FluentRequest.Accessors.IQueryMapper<T> queryMapper;
            FluentRequest.Mapping.IBodyMapper<T> bodyMapperValue;
            FluentRequest.CompoundHeaderMapper<T> headerMapperSet;
            if (parameterRules != null)
            {
                // ToArray creates every parameter mapper now, in the order the rules were added,
                // so rules added to this builder after Build do not reach the returned rule's
                // query mapper.
                queryMapper = new GenericQueryMapper<T>(parameterRules.Select(BuildParameterMapper).ToArray());
            }
            else
            {
                queryMapper = new NullQueryMapper<T>();
            }

            // Missing body configuration becomes an empty body mapper, so RequestRule.Build can call
            // it unconditionally.
            bodyMapperValue = bodyMapper ?? new NullBodyMapper<T>();
            // Left null when no header rule exists; RequestRule.Build handles that case with an empty
            // header list.
            headerMapperSet = headerMappers == null ? null : new CompoundHeaderMapper<T>(headerMappers);
            // Each Build call returns a new RequestRule, so one builder can produce several rules.
            return new FluentRequest.Internal.RequestRule<T>(endPoint, methodValue, queryMapper, bodyMapperValue, headerMapperSet);
        }

        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public FluentRequest.Accessors.IQueryParameterMapper<T> BuildParameterMapper(FluentRequest.Accessors.IQueryParameterMapperFactory<T> rule)
        {
            // Used as the Select callback in Build; a null factory throws
            // InvalidOperationException instead of producing a null mapper.
            if (rule != null)
            {
                return rule.CreateMapper();
            }

            throw new InvalidOperationException();
        }
    }
}
