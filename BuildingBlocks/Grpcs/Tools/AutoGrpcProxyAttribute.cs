namespace BuildingBlocks.Grpcs.Tools;

/// <summary>
/// Marks a partial gRPC service class for <c>AutoGrpcProxyGenerator</c>. With
/// <c>enableBasePartial</c> true, the service base gets a partial too.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AutoGrpcProxyAttribute : Attribute
{
    public AutoGrpcProxyAttribute(bool enableBasePartial = false) { }
}
