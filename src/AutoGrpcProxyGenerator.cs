using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace BuildingBlocks.Grpcs.Tools;

// -------------------------------------------------------------------------------------------------
//  AutoGrpcProxyGenerator — source generator that auto-generates gRPC service proxy classes.
// -------------------------------------------------------------------------------------------------

[Generator]
public sealed class AutoGrpcProxyGenerator : IIncrementalGenerator
{
    private const string AutoGrpcProxyAttributeFqn = "BuildingBlocks.Grpcs.Tools.AutoGrpcProxyAttribute";
    private const string AutoGrpcCtorParamProxyAttributeFqn = "BuildingBlocks.Grpcs.Tools.AutoGrpcCtorParamProxyAttribute";
    private const string AutoGrpcImpProxyAttributeFqn = "BuildingBlocks.Grpcs.Tools.AutoGrpcImpProxyAttribute";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var models = context.SyntaxProvider
            .ForAttributeWithMetadataName(AutoGrpcProxyAttributeFqn,
                (node, _) => node is ClassDeclarationSyntax,
                (ctx, ct) => Transform(ctx, ct))
            .Where(model => model is not null);

        context.RegisterSourceOutput(models, Execute);
    }

    private static GenerationModel? Transform(GeneratorAttributeSyntaxContext context, CancellationToken cancellationToken)
    {
        if (context.TargetSymbol is not INamedTypeSymbol symbol)
            return null;

        var attr = context.Attributes[0];
        var location = symbol.Locations.FirstOrDefault() ?? Location.None;
        var enableBasePartial = attr.ConstructorArguments.Length >= 1
            && attr.ConstructorArguments[0].Value is bool b && b;

        // -- Locate the gRPC ServiceBase from the inheritance chain ------------------------------
        var serviceBase = symbol.GetServiceBaseType();
        if (serviceBase is null)
            return CreateDiagnosticModel(symbol, enableBasePartial, Diagnostics.MissingServiceBase, location);

        var methods = serviceBase.GetMembers()
            .OfType<IMethodSymbol>()
            .Where(m => m.IsValidRpcMethod())
            .Select(m =>
            {
                var resp = m.GetResponseType();
                return new MethodModel(
                    m.Name,
                    m.GetRequestType().ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
                    resp.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat),
                    resp.GetDataPropertyType()
                );
            })
            .OrderBy(static m => m.Name, System.StringComparer.Ordinal)
            .ToArray();

        if (methods.Length == 0)
            return CreateDiagnosticModel(symbol, enableBasePartial, Diagnostics.NoRpcMethodsFound, location);

        // -- Read class-level CtorParam and Imp proxy attributes --------------------------------
        var ctorParams = symbol.GetCtorParams(AutoGrpcCtorParamProxyAttributeFqn);
        var impOverrides = symbol.GetImpOverrides(AutoGrpcImpProxyAttributeFqn);

        var baseType = symbol.BaseType ?? serviceBase;
        var classNamespace = symbol.ContainingNamespace.IsGlobalNamespace
            ? ""
            : symbol.ContainingNamespace.ToDisplayString();
        var className = symbol.Name;
        var classModifiers = FormatModifiers(symbol);
        var baseTypeDisplay = baseType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        var baseTypeNamespace = baseType.ContainingNamespace.IsGlobalNamespace
            ? ""
            : baseType.ContainingNamespace.ToDisplayString();
        var baseTypeSimpleName = baseType.Name;
        var baseTypeModifiers = FormatModifiers(baseType);
        var containingTypeName = baseType.ContainingType?.Name;
        var containingTypeModifiers = baseType.ContainingType is { } containingType ? FormatModifiers(containingType) : null;

        return new GenerationModel(
            classNamespace, className, classModifiers,
            baseTypeDisplay, baseTypeNamespace, baseTypeSimpleName, baseTypeModifiers,
            containingTypeName, containingTypeModifiers,
            enableBasePartial,
            new EquatableArray<MethodModel>(methods),
            ctorParams,
            impOverrides
        )
        { Location = location };
    }

    private static GenerationModel CreateDiagnosticModel(
        INamedTypeSymbol symbol,
        bool enableBasePartial,
        DiagnosticDescriptor descriptor,
        Location location)
    {
        return new GenerationModel(
            "", symbol.Name, "public ",
            "", "", "", "",
            null, null,
            enableBasePartial,
            EquatableArray<MethodModel>.Empty,
            EquatableArray<CtorParamModel>.Empty,
            EquatableArray<ImpOverrideModel>.Empty,
            new DiagnosticInfo(descriptor, symbol.Name))
        { Location = location };
    }

    // ---- Modifier helper ---------------------------------------------------------------------

    private static string FormatModifiers(INamedTypeSymbol type)
    {
        var parts = new List<string>();
        switch (type.DeclaredAccessibility)
        {
            case Accessibility.Public: parts.Add("public"); break;
            case Accessibility.Internal: parts.Add("internal"); break;
            case Accessibility.Private: parts.Add("private"); break;
            case Accessibility.Protected: parts.Add("protected"); break;
            case Accessibility.ProtectedOrInternal: parts.Add("protected"); parts.Add("internal"); break;
            case Accessibility.ProtectedAndInternal: parts.Add("private"); parts.Add("protected"); break;
        }

        if (type.IsStatic) parts.Add("static");
        else
        {
            if (type.IsAbstract) parts.Add("abstract");
            if (type.IsSealed) parts.Add("sealed");
        }

        return parts.Count > 0 ? string.Join(" ", parts) + " " : "";
    }

    private static string ParamName(string fieldName) => "p_" + fieldName.TrimStart('_');

    // ---- Code generation ---------------------------------------------------------------------

    private static void Execute(SourceProductionContext context, GenerationModel model)
    {
        if (model.Diagnostic is { } diagnostic)
        {
            context.ReportDiagnostic(Diagnostic.Create(
                diagnostic.Descriptor,
                model.Location,
                diagnostic.Argument));
            return;
        }

        EmitOverrides(context, model);

        if (model.EnableBasePartial)
            EmitBasePartial(context, model);
    }

    // ---- Emitter: PartialGrpcAuto.g.cs ------------------------------------------------------

    private static void EmitOverrides(
        SourceProductionContext context,
        GenerationModel model)
    {
        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated/>");
        sb.AppendLine("#nullable enable");
        sb.AppendLine();

        var hasNamespace = !string.IsNullOrEmpty(model.Namespace);
        var indent = hasNamespace ? "    " : "";
        var bodyIndent = hasNamespace ? "        " : "    ";

        if (hasNamespace) { sb.AppendLine($"namespace {model.Namespace}"); sb.AppendLine("{"); }

        var ctorArgsExtra = model.CtorParams.Count == 0
            ? ""
            : ", " + string.Join(", ", model.CtorParams.Select(p => p.TypeDisplay + " " + ParamName(p.FieldName)));

        sb.AppendLine($"{indent}{model.ClassModifiers}partial class {model.ClassName}(");
        sb.AppendLine($"{indent}    global::Microsoft.Extensions.Logging.ILogger<{model.ClassName}> logger,");
        sb.AppendLine($"{indent}    global::System.IServiceProvider serviceProvider{ctorArgsExtra})");
        sb.AppendLine($"{indent}    : {model.BaseTypeDisplay}(logger, serviceProvider)");
        sb.AppendLine($"{indent}{{");

        // CtorParams stored as protected fields
        foreach (var param in model.CtorParams)
        {
            sb.AppendLine($"{indent}    protected readonly {param.TypeDisplay} {param.FieldName} = {ParamName(param.FieldName)};");
        }

        if (model.CtorParams.Count > 0) sb.AppendLine();

        foreach (var method in model.Methods)
            EmitOverride(sb, method, bodyIndent);

        foreach (var imp in model.ImpOverrides)
        {
            // Resolve the referenced rpc method
            var rpcMethod = model.Methods.FirstOrDefault(m => m.Name == imp.RpcMethod);
            if (rpcMethod is null)
            {
                context.ReportDiagnostic(Diagnostic.Create(Diagnostics.UnknownRpcInImpProxy, model.Location, imp.RpcMethod));
                continue;
            }

            EmitImpOverride(sb, rpcMethod, imp.Template, model.EnableBasePartial, bodyIndent);
        }

        sb.AppendLine($"{indent}}}");
        if (hasNamespace) sb.AppendLine("}");

        context.AddSource(HintName(model.Namespace, model.ClassName, "PartialGrpcAuto"),
            SourceText.From(sb.ToString(), Encoding.UTF8));
    }

    private static void EmitOverride(StringBuilder sb, MethodModel method, string indent)
    {
        var internalName = "Internal" + method.Name + "Async";

        sb.AppendLine($"{indent}public override async global::System.Threading.Tasks.Task<{method.ResponseType}> {method.Name}(");
        sb.AppendLine($"{indent}    {method.RequestType} request,");
        sb.AppendLine($"{indent}    global::Grpc.Core.ServerCallContext context)");
        sb.AppendLine($"{indent}{{");
        sb.AppendLine($"{indent}    var res = new {method.ResponseType}();");
        sb.AppendLine($"{indent}    try");
        sb.AppendLine($"{indent}    {{");
        sb.AppendLine($"{indent}        res.Status = 200;");
        sb.AppendLine($"{indent}        res.Title = \"Success\";");

        if (string.IsNullOrEmpty(method.ResponseDataPropType))
        {
            sb.AppendLine($"{indent}        await {internalName}(request, context);");
        }
        else
        {
            sb.AppendLine($"{indent}        res.Data = await {internalName}(request, context);");
        }

        sb.AppendLine($"{indent}    }}");

        // CustomException branch
        sb.AppendLine($"{indent}    catch (global::BuildingBlocks.Exceptions.CustomException ex)");
        sb.AppendLine($"{indent}    {{");
        sb.AppendLine($"{indent}        res.Status = (int)ex.StatusCode;");
        sb.AppendLine($"{indent}        var details = global::BuildingBlocks.Exceptions.Extensions.GetExceptionDetails(ex);");
        sb.AppendLine($"{indent}        res.Title = details.Title;");
        sb.AppendLine($"{indent}        _logger.LogWarning(ex, \"{{StatusCode}} {{Errors}}\", ex.StatusCode, ex.Errors);");
        EmitDetailsBlock(sb, indent, "        ");
        sb.AppendLine($"{indent}    }}");

        // RpcException re-throw
        sb.AppendLine($"{indent}    catch (global::Grpc.Core.RpcException) {{ throw; }}");
        sb.AppendLine($"{indent}    catch (global::System.OperationCanceledException) {{ throw; }}");

        // Unhandled exception
        sb.AppendLine($"{indent}    catch (global::System.Exception ex)");
        sb.AppendLine($"{indent}    {{");
        sb.AppendLine($"{indent}        var details = global::BuildingBlocks.Exceptions.Extensions.GetExceptionDetails(ex);");
        sb.AppendLine($"{indent}        if (details is null)");
        sb.AppendLine($"{indent}        {{");
        sb.AppendLine($"{indent}            res.Status = 500;");
        sb.AppendLine($"{indent}            res.Title = \"Oops! something has been occurred. Try again later.\";");
        sb.AppendLine($"{indent}            res.Errors.Add(\"ServerError\", res.Title);");
        sb.AppendLine($"{indent}            res.Errors.Add(\"ServerExceptionError\", ex.Message);");
        sb.AppendLine($"{indent}            _logger.LogError(ex, \"Unhandled Exception\");");
        sb.AppendLine($"{indent}        }}");
        sb.AppendLine($"{indent}        else");
        sb.AppendLine($"{indent}        {{");
        sb.AppendLine($"{indent}            res.Status = details.StatusCode;");
        sb.AppendLine($"{indent}            res.Title = details.Title;");
        EmitDetailsBlock(sb, indent, "            ");
        sb.AppendLine($"{indent}            _logger.LogWarning(ex, \"{{StatusCode}} {{Title}}\", details.StatusCode, details.Title);");
        sb.AppendLine($"{indent}        }}");
        sb.AppendLine($"{indent}    }}");

        sb.AppendLine($"{indent}    return res;");
        sb.AppendLine($"{indent}}}");
        sb.AppendLine();
    }

    private static void EmitImpOverride(
        StringBuilder sb,
        MethodModel method,
        string template,
        bool isOverride,
        string indent)
    {
        var internalName = "Internal" + method.Name + "Async";
        var resType = string.IsNullOrEmpty(method.ResponseDataPropType)
            ? "global::System.Threading.Tasks.Task"
            : "global::System.Threading.Tasks.Task<" + method.ResponseDataPropType + ">";

        // Replace RPC name token so user can write {RPC} instead of the full method name
        var body = template
            .Replace("{{RPC}}", method.Name)
            .Replace("{{req}}", "request")
            .Replace("{{ct}}", "context.CancellationToken")
            .Replace("{{TRes}}", method.ResponseDataPropType)
            .Replace("{RPC}", method.Name)
            .Replace("{req}", "request")
            .Replace("{ct}", "context.CancellationToken")
            .Trim();

        sb.AppendLine($"{indent}protected {(isOverride ? "override" : "virtual")} async {resType} {internalName}(");
        sb.AppendLine($"{indent}    {method.RequestType} request,");
        sb.AppendLine($"{indent}    global::Grpc.Core.ServerCallContext context)");
        sb.AppendLine($"{indent}{{");
        foreach (var line in body.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            sb.AppendLine($"{indent}    {line.Trim()}");

        sb.AppendLine($"{indent}}}");
        sb.AppendLine();
    }

    private static void EmitDetailsBlock(StringBuilder sb, string indent, string padding)
    {
        sb.AppendLine($"{indent}{padding}if (details.Errors is not null)");
        sb.AppendLine($"{indent}{padding}{{");
        sb.AppendLine($"{indent}{padding}    var errorStr = global::Newtonsoft.Json.JsonConvert.SerializeObject(details.Errors);");
        sb.AppendLine($"{indent}{padding}    global::Newtonsoft.Json.JsonConvert.DeserializeObject<global::System.Collections.Generic.Dictionary<string, string[]>>(errorStr ?? \"{{}}\")?.ToList().ForEach(f =>");
        sb.AppendLine($"{indent}{padding}    {{");
        sb.AppendLine($"{indent}{padding}        res.Errors.Add(f.Key, string.Join(\", \", f.Value));");
        sb.AppendLine($"{indent}{padding}    }});");
        sb.AppendLine($"{indent}{padding}}}");
    }

    // ---- Emitter: PartialBaseGrpc.g.cs (optional) ---------------------------------------

    private static void EmitBasePartial(
        SourceProductionContext context,
        GenerationModel model)
    {
        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated/>");
        sb.AppendLine("#nullable enable");
        sb.AppendLine();

        var hasNs = !string.IsNullOrEmpty(model.BaseTypeNamespace);
        var hasContainer = model.ContainingTypeName is not null;
        var outerIndent = "";

        if (hasNs)
        {
            sb.AppendLine($"namespace {model.BaseTypeNamespace}");
            sb.AppendLine("{");
            outerIndent = "    ";
        }

        if (hasContainer)
        {
            sb.AppendLine($"{outerIndent}{model.ContainingTypeModifiers}partial class {model.ContainingTypeName}");
            sb.AppendLine($"{outerIndent}{{");
            outerIndent += "    ";
        }

        sb.AppendLine($"{outerIndent}{model.BaseTypeModifiers}partial class {model.BaseTypeSimpleName}(");
        sb.AppendLine($"{outerIndent}    global::Microsoft.Extensions.Logging.ILogger<{model.BaseTypeSimpleName}> logger,");
        sb.AppendLine($"{outerIndent}    global::System.IServiceProvider serviceProvider)");
        sb.AppendLine($"{outerIndent}    : global::BuildingBlocks.GrpcServer.AbstractCustomGrpcServer(logger, serviceProvider)");
        sb.AppendLine($"{outerIndent}{{");

        foreach (var method in model.Methods)
        {
            var resType = string.IsNullOrEmpty(method.ResponseDataPropType)
                ? "global::System.Threading.Tasks.Task"
                : "global::System.Threading.Tasks.Task<" + method.ResponseDataPropType + ">";

            sb.AppendLine($"{outerIndent}    protected abstract {resType} Internal{method.Name}Async(");
            sb.AppendLine($"{outerIndent}        {method.RequestType} request,");
            sb.AppendLine($"{outerIndent}        global::Grpc.Core.ServerCallContext context);");
            sb.AppendLine();
        }

        sb.AppendLine($"{outerIndent}}}");

        if (hasContainer)
        {
            outerIndent = outerIndent.Substring(0, outerIndent.Length - 4);
            sb.AppendLine($"{outerIndent}}}");
        }

        if (hasNs) sb.AppendLine("}");

        var hint = (string.IsNullOrEmpty(model.BaseTypeNamespace)
            ? (hasContainer ? model.ContainingTypeName + "." + model.BaseTypeSimpleName : model.BaseTypeSimpleName)
            : model.BaseTypeNamespace + "." + (hasContainer ? model.ContainingTypeName + "." : "") + model.BaseTypeSimpleName)
            + ".PartialBaseGrpc.g.cs";

        context.AddSource(hint, SourceText.From(sb.ToString(), Encoding.UTF8));
    }

    private static string HintName(string ns, string className, string suffix)
        => string.IsNullOrEmpty(ns)
            ? className + "." + suffix + ".g.cs"
            : ns + "." + className + "." + suffix + ".g.cs";
}
