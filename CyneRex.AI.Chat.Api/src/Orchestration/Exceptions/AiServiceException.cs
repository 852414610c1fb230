/*
 * Exception that pairs its message with an HTTP status code, exposed read-only after construction.
 */
using System;
using System.Net;

namespace CyneRex.AI.Chat.Api.Orchestration.Exceptions;

public sealed class AiServiceException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public AiServiceException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }
}
