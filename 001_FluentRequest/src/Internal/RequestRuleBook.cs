/*
 * Stores one content rule per request type, keyed by Type and held as object. Apply runs a
 * configuration against a new builder that shares one static formatter, then stores the built
 * rule. Calling RequestType and then HasSameRuleAs copies a rule that is already stored to another
 * type. GetRule casts the stored object back to the typed builder interface.
 */
using FluentRequest.Rules;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FluentRequest.Internal
{
    internal sealed class RequestRuleBook : IRequestRuleBook, IRequestTypeConfigurator
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IRequestRuleBook HasSameRuleAs<TRequest>()
        {
            // Needs RequestType to be called first and TRequest to be applied already; if the
            // current type is already present, Dictionary.Add throws ArgumentException.
            this.rules.Add(this.currentRequestType ?? throw new InvalidOperationException(StringTable.Get(118)), this.rules[typeof(TRequest)]);
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Accessors.IRequestContentBuilder<TRequest> GetRule<TRequest>()
        {
            // Read through the contravariant interface, so a type registered through HasSameRuleAs
            // with a base type's rule is arranged with that rule.
            return (Accessors.IRequestContentBuilder<TRequest>)this.rules[typeof(TRequest)] ?? throw new InvalidOperationException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IRequestRuleBook Apply<TRequest>(IRequestConfiguration<TRequest> configuration)
        {
            RequestRuleBuilder<TRequest> builder = new RequestRuleBuilder<TRequest>(RequestRuleBook.sharedFormatter);
            configuration.Configure(builder);
            // Applying the same request type twice throws from Add, so each type is configured
            // once per book.
            this.rules.Add(typeof(TRequest), builder.Build());
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static RequestRuleBook()
        {
            Accessors.InitializationHelper.Initialize();
            // One formatter instance is shared by every book and by every builder they create.
            RequestRuleBook.sharedFormatter = new MappingAdapter();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IRequestTypeConfigurator RequestType<TRequest>()
        {
            this.currentRequestType = typeof(TRequest);
            return this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RequestRuleBook()
        {
            Accessors.InitializationHelper.Initialize();
            this.rules = new Dictionary<Type, object>();
        }

        private static readonly Accessors.IGenericStringifier sharedFormatter;

        private readonly Dictionary<Type, object> rules;

        private Type currentRequestType;
    }
}
