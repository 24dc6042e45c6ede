namespace BuildingBlocks.Grpcs.Tools;

/// <summary>
/// Writes <c>Internal{rpcMethod}Async</c> from <c>template</c>, its tokens replaced.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class AutoGrpcImpProxyAttribute : Attribute
{
    public AutoGrpcImpProxyAttribute(string rpcMethod, string template) { }
}
