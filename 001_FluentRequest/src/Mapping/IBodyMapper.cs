/*
 * Turns an instance of the request type into its single body parameter.
 */
using FluentRequest.Parameters.Body;

namespace FluentRequest.Mapping
{
    public interface IBodyMapper<in T>
    {
        BodyParameter CreateBodyFor(T obj);
    }
}
