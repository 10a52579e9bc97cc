/*
 * Names the three places a request parameter can go: header, query, body.
 */
namespace FluentRequest.Parameters
{
    public enum RequestParameterType
    {
        Header,
        Query,
        Body
    }
}
