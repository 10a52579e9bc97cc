/*
 * Turns any value into a string through its ToString, giving an empty string when the value or
 * ToString's result is null.
 */
using FluentRequest.Mapping;
using FluentRequest.Parameters;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters.Query;

namespace FluentRequest
{
    /// <inheritdoc />
    internal sealed class MappingAdapter : Accessors.IGenericStringifier
    {
        public string Stringify<TRequest>(TRequest request) => request?.ToString() ?? string.Empty;
    }
}
