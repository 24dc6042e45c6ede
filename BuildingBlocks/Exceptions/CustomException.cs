using System.Net;

namespace BuildingBlocks.Exceptions;

/// <summary>
/// Thrown by a service to answer with <see cref="StatusCode"/> and <see cref="Errors"/> instead of a
/// server error; the generated overrides put both into the reply.
/// </summary>
public class CustomException(HttpStatusCode statusCode, string message, IDictionary<string, string[]>? errors = null)
    : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public IDictionary<string, string[]>? Errors { get; } = errors;
}
