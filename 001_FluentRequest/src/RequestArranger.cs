using System.Runtime.CompilerServices;
using FluentRequest.Rules;
using FluentRequest.Internal;

namespace FluentRequest
{
    /// <summary>
    /// Base for per-application arrangers: a subclass registers its rules in Configure, and Arrange
    /// then turns a typed request into content using the rule registered for that type.
    /// </summary>
    public abstract class RequestArranger
    {
        private readonly RequestRuleBook ruleBook;
        private bool configured;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureConfigured()
        {
            // Configure runs at most once per instance; later calls reuse the filled rule book.
            if (configured)
            {
                return;
            }

            Configure(ruleBook);
            configured = true;
        }
        
        protected abstract void Configure(IRequestRuleBook storage);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IRequestContent Arrange<T>(T request)
        {
            // Rules are registered lazily on first Arrange rather than in the constructor, so
            // Configure never runs on a partly constructed subclass.
            EnsureConfigured();
            return ruleBook.GetRule<T>().Build(request);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected RequestArranger()
        {
            Accessors.InitializationHelper.Initialize();
            ruleBook = new RequestRuleBook();
        }
    }
}
