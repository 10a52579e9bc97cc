/*
 * Implemented to declare the rules for one request type through a builder.
 */
using FluentRequest.Rules;

namespace FluentRequest
{
    public interface IRequestConfiguration<T>
    {
        void Configure(IRequestRuleBuilder<T> builder);
    }
}
