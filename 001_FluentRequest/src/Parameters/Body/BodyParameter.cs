/*
 * Wraps a name and value as a request parameter of the Body kind; the shared base constructor
 * checks the name.
 */
using FluentRequest.Internal;
using System.Runtime.CompilerServices;

namespace FluentRequest.Parameters.Body
{
    public sealed class BodyParameter : RequestParameter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BodyParameter(string name, string value) : base(name, value, RequestParameterType.Body)
        {
            Accessors.InitializationHelper.Initialize();
        }
    }
}
