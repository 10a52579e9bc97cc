/*
 * Registry of request rules: Apply adds a configuration, RequestType links types.
 */
namespace FluentRequest.Rules
{
    public interface IRequestRuleBook
    {
        IRequestRuleBook Apply<T>(IRequestConfiguration<T> config);
        IRequestTypeConfigurator RequestType<T>();
    }
}
