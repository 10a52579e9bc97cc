/*
 * Converts a value of T to text, as given to SerializedUsing.
 */
namespace FluentRequest.Mapping
{
    public interface IValueStringifier<in T>
    {
        string Stringify(T value);
    }
}
