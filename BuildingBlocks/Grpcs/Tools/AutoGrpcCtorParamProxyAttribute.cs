namespace BuildingBlocks.Grpcs.Tools;

/// <summary>
/// Adds a constructor parameter of <c>type</c> to the generated service partial, kept in
/// the protected field <c>fieldName</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class AutoGrpcCtorParamProxyAttribute : Attribute
{
    public AutoGrpcCtorParamProxyAttribute(Type type, string fieldName) { }
}
