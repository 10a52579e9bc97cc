/*
 * Fluent settings for one query parameter bound to a property; each method returns the builder so
 * calls chain, setting its name, how its value becomes text, and whether default values are
 * included.
 */
using System;
using FluentRequest.Mapping;

namespace FluentRequest.Parameters.Query
{
    public interface IQueryParameterBuilder<out TEntity, out TProperty>
    {
        IQueryParameterBuilder<TEntity, TProperty> WithName(string name);
        IQueryParameterBuilder<TEntity, TProperty> SerializedUsing(Func<TProperty, string> stringifier);
        IQueryParameterBuilder<TEntity, TProperty> SerializedUsing(IValueStringifier<TProperty> stringifier);
        /// <summary>
        /// The new() constraint allows the stringifier to be created without arguments.
        /// </summary>
        IQueryParameterBuilder<TEntity, TProperty> SerializedUsing<T>() where T : IValueStringifier<TProperty>, new();
        IQueryParameterBuilder<TEntity, TProperty> IncludeDefaults();
    }
}
