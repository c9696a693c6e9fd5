// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): an exception that carries the
// HTTP status code the request should end with.
namespace Cloud.Dralenex.Shared.Web.Exceptions;

public class HttpException(int statusCode, string message) : Exception(message) {
    public int StatusCode { get; } = statusCode;
}
