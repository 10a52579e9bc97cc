/*
 * Supplies one fixed header, checked once in the constructor, that is returned for every request
 * whatever its endpoint, method, query or body.
 */
using System;
using System.Collections.Generic;
using FluentRequest.Mapping;
using FluentRequest.Parameters;
using FluentRequest.Parameters.Body;
using FluentRequest.Parameters.Header;
using FluentRequest.Parameters.Query;

namespace FluentRequest
{
    internal sealed class DefaultHeaderMapper : IHeaderMapper
    {
        private readonly string _headerName;
        private readonly string _headerValue;

        public DefaultHeaderMapper(string headerName, string headerValue)
        {
            // Null, empty and whitespace-only names are rejected. The value check below is looser,
            // so a value made of a single space is accepted.
            if (string.IsNullOrWhiteSpace(headerName))
                throw new ArgumentException($"{nameof(headerName)} cannot be empty or contain whitespaces only", nameof(headerName));
            
            if (string.IsNullOrEmpty(headerValue))
                throw new ArgumentException($"{nameof(headerValue)} cannot be null or empty", nameof(headerValue));

            _headerName = headerName;
            _headerValue = headerValue;
        }
    
        public IReadOnlyList<HeaderParameter> CreateHeaders(
            string endpoint,
            RequestMethod requestMethod,
            IReadOnlyList<QueryParameter> queryParameters,
            BodyParameter bodyParameter)
        {
            // A new one-element array is built on each call, so callers never share the returned
            // list.
            return new[] { new HeaderParameter(_headerName, _headerValue) };
        }
    }
}
