/*
 * Holds the immutable name, value and kind shared by the query, body and header parameters.
 * Editors hide it from listings, and because its constructor is internal, only types in its own
 * assembly can derive from it.
 */
using FluentRequest.Internal;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FluentRequest.Parameters
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public abstract class RequestParameter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal RequestParameter(string name, string value, RequestParameterType type)
        {
            Accessors.InitializationHelper.Initialize();
            // Only the name is checked: a null, empty or whitespace name throws, while the value
            // may be null or empty.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(StringTable.Get(172), StringTable.Get(208));
            }

            this.name = name;
            this.value = value;
            this.type = type;
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.name;
            }
        }

        public string Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.value;
            }
        }

        public RequestParameterType Type
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.type;
            }
        }

        private readonly string name;

        private readonly string value;

        /// <summary>
        /// Each subclass's constructor fixes this kind, for example Query for QueryParameter.
        /// </summary>
        private readonly RequestParameterType type;
    }
}
