/*
 * Turns request configuration into query-string parameters through pairs of builders and mappers.
 * A builder collects settings and checks each one as it arrives. Its CreateMapper call fixes those
 * settings into a mapper, and the mapper's CreateParameter then runs once per request object and
 * yields a QueryParameter or null. The constant pair emits one fixed name and value for every
 * request. The property pair reads a value through a compiled expression, formats it, and can skip
 * default values.
 */
using FluentRequest.Internal;
using FluentRequest.Mapping;
using FluentRequest.Parameters.Query;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace FluentRequest.Internal
{
    /// <summary>
    /// Holds one prebuilt parameter, so every CreateParameter call returns the same QueryParameter
    /// instance whatever request is passed in.
    /// </summary>
    internal sealed class ConstantQueryParameterRule<TRequest> : Accessors.IQueryParameterMapper<TRequest>
    {
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.name;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public QueryParameter CreateParameter(TRequest request)
        {
            return this.parameter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConstantQueryParameterRule(string name, string value)
        {
            Accessors.InitializationHelper.Initialize();
            this.name = name;
            // Built once here rather than per call; the base constructor would reject a whitespace
            // name, though the builder has already checked it.
            this.parameter = new QueryParameter(name, value);
        }

        private readonly string name;

        private readonly QueryParameter parameter;
    }

    internal sealed class ConstantQueryParameterRuleBuilder<TRequest> : Accessors.IQueryParameterMapperFactory<TRequest>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Accessors.IQueryParameterMapper<TRequest> CreateMapper()
        {
            // Each call yields a new rule, but every rule from one builder carries the same name
            // and value.
            return new ConstantQueryParameterRule<TRequest>(this.name, this.value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConstantQueryParameterRuleBuilder(string name, string value)
        {
            Accessors.InitializationHelper.Initialize();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(StringTable.Get(172), StringTable.Get(208));
            }

            // Unlike the name, the value is only checked for null or empty, so a value of " "
            // passes and is sent as given.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(StringTable.Get(172), StringTable.Get(220));
            }

            this.name = name;
            this.value = value;
        }

        private readonly string name;

        private readonly string value;
    }
}

namespace FluentRequest.Parameters.Query
{
    /// <summary>
    /// Fixes the parameter kind to Query; name checking comes from the base constructor.
    /// </summary>
    public sealed class QueryParameter : RequestParameter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public QueryParameter(string name, string value) : base(name, value, RequestParameterType.Query)
        {
            Accessors.InitializationHelper.Initialize();
        }
    }
}

namespace FluentRequest.Internal
{
    internal sealed class PropertyQueryParameterRule<TRequest, TValue> : Accessors.IQueryParameterMapper<TRequest>
    {
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.name;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public QueryParameter CreateParameter(TRequest request)
        {
            // Reads the member through the delegate compiled by the builder, once for each
            // request.
            TValue value = this.valueAccessor(request);
            // With skipDefaults on, a value equal to default(TValue) gives no parameter: for an
            // int member 0 returns null, while 5 returns a parameter whose value is serializer(5);
            // reference and nullable types are skipped when null.
            if (!this.skipDefaults || !EqualityComparer<TValue>.Default.Equals(value, default(TValue)))
            {
                return new QueryParameter(this.Name, this.serializer(value));
            }

            // Null here means this request gets no parameter for the rule, rather than one with an
            // empty value.
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PropertyQueryParameterRule(string name, Func<TValue, string> serializer, Func<TRequest, TValue> valueAccessor, bool skipDefaults)
        {
            Accessors.InitializationHelper.Initialize();
            this.name = name;
            this.serializer = serializer;
            this.valueAccessor = valueAccessor;
            this.skipDefaults = skipDefaults;
        }

        private readonly Func<TValue, string> serializer;

        private readonly Func<TRequest, TValue> valueAccessor;

        private readonly bool skipDefaults;

        private readonly string name;
    }

    internal sealed class PropertyQueryParameterBuilder<TRequest, TValue> : IQueryParameterBuilder<TRequest, TValue>, Accessors.IQueryParameterMapperFactory<TRequest>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PropertyQueryParameterBuilder(Accessors.IGenericStringifier formatter, Expression<Func<TRequest, TValue>> valueExpression)
        {
            Accessors.InitializationHelper.Initialize();
            // Defaults are skipped unless IncludeDefaults is called.
            this.skipDefaults = true;
            this.valueExpression = valueExpression;
            this.formatter = formatter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IQueryParameterBuilder<TRequest, TValue> WithName(string name)
        {
            // Checked at once, so a bad name fails while configuring rather than when the mapper
            // is built; a later call overwrites an earlier one.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(StringTable.Get(172), StringTable.Get(208));
            }

            this.name = name;
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IQueryParameterBuilder<TRequest, TValue> SerializedUsing(Func<TValue, string> serializer)
        {
            this.serializer = serializer ?? throw new ArgumentNullException(StringTable.Get(234));
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IQueryParameterBuilder<TRequest, TValue> SerializedUsing(IValueStringifier<TValue> stringifier)
        {
            if (stringifier == null)
            {
                throw new ArgumentNullException(StringTable.Get(234));
            }

            this.serializer = stringifier.Stringify;
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IQueryParameterBuilder<TRequest, TValue> SerializedUsing<T>() where T : IValueStringifier<TValue>, new()
        {
            // Creates a new stringifier instance on each call, and its Stringify method becomes
            // the serializer.
            return this.SerializedUsing(new T());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IQueryParameterBuilder<TRequest, TValue> IncludeDefaults()
        {
            this.skipDefaults = false;
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Accessors.IQueryParameterMapper<TRequest> CreateMapper()
        {
            // An explicit name wins; otherwise the member name from the expression is used, so r
            // => r.PageSize gives "PageSize".
            string name = this.name ?? this.GetMemberName();
            // Without a custom serializer, the shared formatter's generic Stringify for TValue
            // formats the value.
            Func<TValue, string> serializer = this.serializer ?? this.formatter.Stringify<TValue>;
            // The expression is compiled on every CreateMapper call, so the builder should be built
            // only once.
            return new PropertyQueryParameterRule<TRequest, TValue>(name, serializer, this.valueExpression.Compile(), this.skipDefaults);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetMemberName()
        {
            // Accepts a plain member access or one wrapped in a unary node, such as the conversion
            // in r => (object)r.Id; for r => r.A.B the outermost member gives "B".
            MemberExpression memberExpression = this.valueExpression.Body as MemberExpression ?? ((this.valueExpression.Body as UnaryExpression)?.Operand as MemberExpression);
            if (memberExpression == null)
            {
                // Any other body, such as r => r.Count + 1 or a method call, has no member name,
                // so CreateMapper fails here unless WithName was called.
                throw new InvalidOperationException(StringTable.Get(260));
            }

            return memberExpression.Member.Name;
        }

        private readonly Accessors.IGenericStringifier formatter;

        private readonly Expression<Func<TRequest, TValue>> valueExpression;

        private string name;

        private Func<TValue, string> serializer;

        private bool skipDefaults;
    }
}
