namespace BuildingBlocks.Exceptions;

/// <summary>What a reply carries for an exception: its status code, title and errors.</summary>
public sealed record ExceptionDetails(int StatusCode, string Title, IDictionary<string, string[]>? Errors);
