/*
 * The HTTP verbs a configured request can use; five are defined.
 */
namespace FluentRequest
{
    public enum RequestMethod
    {
        GET,
        POST,
        PUT,
        DELETE,
        HEAD
    }
}
