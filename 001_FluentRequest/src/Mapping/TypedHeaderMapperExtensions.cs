/*
 * Each call wraps the given untyped header mapper in a new typed adapter for request type T.
 */
using System.Runtime.CompilerServices;


namespace FluentRequest.Mapping
{
    internal static class TypedHeaderMapperExtensions
    {
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static IHeaderMapper<T> AsTyped<T>(this IHeaderMapper mapper)
        {
            return new TypedHeaderMapper<T>(mapper);
        }
    }
}
