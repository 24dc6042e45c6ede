namespace BuildingBlocks.Exceptions;

public static class Extensions
{
    /// <summary>The exception's status code, its message as title, and its errors.</summary>
    public static ExceptionDetails GetExceptionDetails(this CustomException exception)
        => new((int)exception.StatusCode, exception.Message, exception.Errors);

    /// <summary>
    /// The details of a CustomException, or of the CustomException it wraps; null for any other
    /// exception.
    /// </summary>
    public static ExceptionDetails? GetExceptionDetails(this Exception exception)
        => (exception as CustomException ?? exception.InnerException as CustomException)?.GetExceptionDetails();
}
