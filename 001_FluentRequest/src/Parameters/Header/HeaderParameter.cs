/*
 * Wraps a name and value as a request parameter of the Header kind; the shared base constructor
 * checks the name.
 */
using FluentRequest.Internal;
using System.Runtime.CompilerServices;

namespace FluentRequest.Parameters.Header
{
    public sealed class HeaderParameter : RequestParameter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HeaderParameter(string name, string value) : base(name, value, RequestParameterType.Header)
        {
            Accessors.InitializationHelper.Initialize();
        }
    }
}
