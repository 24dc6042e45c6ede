/*
 * Reads Roslyn symbols to gather the facts a gRPC-related code generator needs. Attribute lookups
 * match attribute classes by their display name. Method checks accept only two-parameter methods
 * whose last parameter is Grpc.Core.ServerCallContext, and unwrap Task or ValueTask return types.
 * Repeated attributes are turned into EquatableArray models of constructor parameters and method
 * override templates.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace BuildingBlocks.Grpcs.Tools;

internal static class SymbolExtensions
{
    public static bool HasAttribute(this INamedTypeSymbol symbol, string fullyQualifiedName)
    {
        // The comparison is an exact string match against ToDisplayString, so a generic attribute
        // only matches if its type arguments are part of the given name.
        return symbol.GetAttributes().Any(a => a.AttributeClass?.ToDisplayString() == fullyQualifiedName);
    }

    public static AttributeData? GetAttribute(this INamedTypeSymbol symbol, string fullyQualifiedName)
    {
        return symbol.GetAttributes().FirstOrDefault(a => a.AttributeClass?.ToDisplayString() == fullyQualifiedName);
    }

    public static INamedTypeSymbol? GetServiceBaseType(this INamedTypeSymbol symbol)
    {
        // The walk starts at the direct base, so the symbol itself is never returned, and it stops
        // at the nearest ancestor whose name ends in "Base" (case-sensitive). If no ancestor
        // matches, including when the only base is object, the result is null.
        var baseType = symbol.BaseType;
        while (baseType != null)
        {
            if (baseType.Name.EndsWith("Base", StringComparison.Ordinal))
            {
                return baseType;
            }
            baseType = baseType.BaseType;
        }

        return null;
    }

    public static bool IsValidRpcMethod(this IMethodSymbol? method)
    {
        if (method == null)
        {
            return false;
        }

        // IsOverride also holds for sealed overrides, so those still pass this check.
        if (method.DeclaredAccessibility != Accessibility.Public || (!method.IsVirtual && !method.IsOverride))
        {
            return false;
        }

        if (method.Parameters.Length != 2)
        {
            return false;
        }

        var p1 = method.Parameters[0];
        // Name holds no arity, so this rejects any IAsyncStreamReader<T> from Grpc.Core as the
        // first parameter.
        if (p1.Type is INamedTypeSymbol { Name: "IAsyncStreamReader" } p1Symbol && p1Symbol.ContainingNamespace?.ToDisplayString() == "Grpc.Core")
        {
            return false;
        }

        var p2 = method.Parameters[1];
        // FullyQualifiedFormat adds the "global::" prefix, which is why the expected string
        // includes it.
        return p2.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) == "global::Grpc.Core.ServerCallContext";
    }

    public static ITypeSymbol GetRequestType(this IMethodSymbol method)
    {
        // Callers are expected to have passed IsValidRpcMethod first, since a method with no
        // parameters would throw here.
        return method.Parameters[0].Type;
    }

    public static ITypeSymbol GetResponseType(this IMethodSymbol method)
    {
        // For example, Task<Reply> yields Reply. A non-generic Task, or any other return type, is
        // returned unchanged.
        if (method.ReturnType is INamedTypeSymbol { IsGenericType: true, TypeArguments.Length: 1 } asyncRetSym && asyncRetSym.ContainingNamespace?.ToDisplayString() == "System.Threading.Tasks")
        {
            if (asyncRetSym.Name == "Task" || asyncRetSym.Name == "ValueTask")
            {
                return asyncRetSym.TypeArguments[0];
            }
        }
        
        return method.ReturnType;
    }

    public static string? GetDataPropertyType(this ITypeSymbol type)
    {
        if (type is not INamedTypeSymbol namedType)
        {
            return null;
        }

        // Only a public Data property with a public setter counts. The result is null when no such
        // property exists or when the type is not a named type, such as an array.
        return namedType.GetMembers()
            .OfType<IPropertySymbol>()
            .FirstOrDefault(p => p.Name == "Data" && p.DeclaredAccessibility == Accessibility.Public && p.SetMethod?.DeclaredAccessibility == Accessibility.Public)?
            .Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
    }

    public static EquatableArray<CtorParamModel> GetCtorParams(this INamedTypeSymbol symbol, string fullyQualifiedAttributeName)
    {
        var attrs = symbol.GetAttributes()
            .Where(a => a.AttributeClass?.ToDisplayString() == fullyQualifiedAttributeName)
            .ToArray();

        if (attrs.Length == 0)
        {
            return EquatableArray<CtorParamModel>.Empty;
        }

        var ctorParams = new CtorParamModel[attrs.Length];
        // One model per attribute, kept in the order the attributes were applied. The first
        // constructor argument is read as a type and the second as a name.
        for (var i = 0; i < attrs.Length; i++)
        {
            var args = attrs[i].ConstructorArguments;
            var typeSymbol = (ITypeSymbol)args[0].Value!;
            string type = typeSymbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            string name = (string)args[1].Value!;
            ctorParams[i] = new CtorParamModel(type, name);
        }
        
        return new EquatableArray<CtorParamModel>(ctorParams);
    }

    public static EquatableArray<ImpOverrideModel> GetImpOverrides(this INamedTypeSymbol symbol, string fullyQualifiedAttributeName)
    {
        var attrs = symbol.GetAttributes()
            .Where(a => a.AttributeClass?.ToDisplayString() == fullyQualifiedAttributeName)
            .ToArray();

        if (attrs.Length == 0)
        {
            return EquatableArray<ImpOverrideModel>.Empty;
        }

        var impOverrides = new ImpOverrideModel[attrs.Length];
        for (var i = 0; i < attrs.Length; i++)
        {
            var args = attrs[i].ConstructorArguments;
            // The first argument is taken as the RPC method name and the second as the template
            // text, one model per attribute in order.
            string rpcMethod = (string)args[0].Value!;
            string template = (string)args[1].Value!;
            impOverrides[i] = new ImpOverrideModel(rpcMethod, template);
        }

        return new EquatableArray<ImpOverrideModel>(impOverrides);
    }
}
