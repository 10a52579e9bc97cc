/*
 * HasSameRuleAs names TTarget as the type whose rules are shared, then returns the book.
 */
namespace FluentRequest.Rules
{
    public interface IRequestTypeConfigurator
    {
        IRequestRuleBook HasSameRuleAs<TTarget>();
    }
}
