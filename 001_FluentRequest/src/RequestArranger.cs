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
        private readonly object configureLock = new object();
        private RequestRuleBook ruleBook;
        private bool configured;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureConfigured()
        {
            // Configure completes at most once per instance, one thread at a time; later calls reuse
            // the filled rule book. A Configure that throws leaves an empty book, so the next call
            // runs it again from the start.
            lock (configureLock)
            {
                if (configured)
                {
                    return;
                }

                try
                {
                    Configure(ruleBook);
                }
                catch
                {
                    ruleBook = new RequestRuleBook();
                    throw;
                }

                configured = true;
            }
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
