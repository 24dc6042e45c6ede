/*
 * Defines the diagnostics the proxy generator reports, each with one {0} argument that is filled
 * with a class or RPC name. Transform puts MissingServiceBase or NoRpcMethodsFound into a model,
 * and Execute then reports it at the class location instead of emitting any source.
 * UnknownRpcInImpProxy is reported while the overrides are being emitted, and the rest of the
 * class is still generated.
 */
using Microsoft.CodeAnalysis;

namespace BuildingBlocks.Grpcs.Tools;

internal static class Diagnostics
{
    private const string Category = "GrpcAutoInvoke";

    public static readonly DiagnosticDescriptor MissingServiceBase = new(
        id: "GRPC001",
        title: "Invalid gRPC proxy target",
        messageFormat: "Class '{0}' must inherit from a gRPC generated ServiceBase",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Error,
        isEnabledByDefault: true);

    /// <summary>
    /// This is a warning, so a class with no matching RPC methods gets no generated source but the
    /// build still succeeds.
    /// </summary>
    public static readonly DiagnosticDescriptor NoRpcMethodsFound = new(
        id: "GRPC002",
        title: "No RPC methods found",
        messageFormat: "No virtual RPC methods were found in '{0}'",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Warning,
        isEnabledByDefault: true);

    public static readonly DiagnosticDescriptor InvalidRpcSignature = new(
        id: "GRPC003",
        title: "Invalid RPC method signature",
        messageFormat: "Method '{0}' has an unsupported gRPC signature",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Error,
        isEnabledByDefault: true);

    public static readonly DiagnosticDescriptor MissingInternalInvoker = new(
        id: "GRPC004",
        title: "Missing InternalInvokeAsync",
        messageFormat: "Type '{0}' must inherit from a base class exposing InternalInvokeAsync<TResponse,TRequest>",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Error,
        isEnabledByDefault: true);

    /// <summary>
    /// The argument is the name from the attribute, which is compared with RPC names using ordinal,
    /// case-sensitive string equality.
    /// </summary>
    public static readonly DiagnosticDescriptor UnknownRpcInImpProxy = new(
        id: "GRPC005",
        title: "Unknown RPC in AutoGrpcImpProxy",
        messageFormat: "RPC method '{0}' referenced by [AutoGrpcImpProxy] was not found on the service base",
        category: Category,
        defaultSeverity: DiagnosticSeverity.Warning,
        isEnabledByDefault: true);
}
