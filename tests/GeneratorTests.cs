/*
 * Runs AutoGrpcProxyGenerator in memory over source text and checks the files and diagnostics it
 * produces. Service supplies small message types and a Greeter.GreeterBase shaped like protoc
 * output, and each test appends a GreeterService with different attributes. Run compiles that text
 * and drives the generator once. Generated then pulls one output's text by its hint name.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace BuildingBlocks.Grpcs.Tools.Tests;

/// <summary>Runs the generator as the compiler does, over a small service and its protoc-like base.</summary>
public class GeneratorTests
{
    /// <summary>
    /// The base has one RPC of each relevant shape: SayHello and Ping are unary, Stream is
    /// server-streaming, and Upload is client-streaming. HelloReply has a Data property, while
    /// PingReply has none.
    /// </summary>
    private const string Service = """
        using System.Threading.Tasks;
        using Grpc.Core;
        using BuildingBlocks.Grpcs.Tools;

        namespace Demo;

        public class HelloRequest { public string Name { get; set; } = ""; }
        public class HelloData { public string Message { get; set; } = ""; }
        public class HelloReply { public HelloData Data { get; set; } = new(); }
        public class PingRequest { }
        public class PingReply { }

        public static partial class Greeter
        {
            public abstract partial class GreeterBase
            {
                public virtual Task<HelloReply> SayHello(HelloRequest request, ServerCallContext context) => null!;
                public virtual Task<PingReply> Ping(PingRequest request, ServerCallContext context) => null!;
                public virtual Task Stream(HelloRequest request, IServerStreamWriter<HelloReply> writer, ServerCallContext context) => null!;
                public virtual Task<HelloReply> Upload(IAsyncStreamReader<HelloRequest> stream, ServerCallContext context) => null!;
            }
        }

        """;

    /// <summary>
    /// Hint names are the namespace-qualified type plus a suffix; the base's name keeps its
    /// containing class Greeter.
    /// </summary>
    private const string OverridesFile = "Demo.GreeterService.PartialGrpcAuto.g.cs";
    private const string BaseFile = "Demo.Greeter.GreeterBase.PartialBaseGrpc.g.cs";

    private static GeneratorDriverRunResult Run(string source)
    {
        // The runtime gives its trusted platform assemblies as one path-separated string, and each
        // path becomes a metadata reference.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create("Input", [CSharpSyntaxTree.ParseText(source)], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        return CSharpGeneratorDriver.Create(new AutoGrpcProxyGenerator()).RunGenerators(compilation).GetRunResult();
    }

    /// <summary>
    /// Single also asserts that exactly one generator ran and that exactly one output has the hint
    /// name.
    /// </summary>
    private static string Generated(GeneratorDriverRunResult result, string hintName)
        => result.Results.Single().GeneratedSources.Single(s => s.HintName == hintName).SourceText.ToString();

    [Fact]
    public void Overrides_EveryUnaryRpcWithThePrimaryConstructor()
    {
        var result = Run(Service + "[AutoGrpcProxy] public partial class GreeterService : Greeter.GreeterBase { }");

        Assert.Empty(result.Diagnostics);
        // Without the base flag, only the overrides file is generated.
        Assert.Equal([OverridesFile], result.GeneratedTrees.Select(t => Path.GetFileName(t.FilePath)));
        var code = Generated(result, OverridesFile);
        // The partial gets a primary constructor taking a typed logger and a service provider,
        // both passed to the base.
        Assert.Contains("public partial class GreeterService(", code);
        Assert.Contains("global::Microsoft.Extensions.Logging.ILogger<GreeterService> logger,", code);
        Assert.Contains("global::System.IServiceProvider serviceProvider)", code);
        Assert.Contains(": global::Demo.Greeter.GreeterBase(logger, serviceProvider)", code);
        Assert.Contains("Task<global::Demo.HelloReply> SayHello(", code);
        // SayHello stores the handler's result in res.Data. PingReply has no Data, so Ping's
        // handler returns a plain Task and is awaited as a bare statement.
        Assert.Contains("res.Data = await InternalSayHelloAsync(request, context);", code);
        Assert.Contains("Task<global::Demo.PingReply> Ping(", code);
        Assert.Contains("        await InternalPingAsync(request, context);", code);
        // Streaming RPCs get no override.
        Assert.DoesNotContain("Stream(", code);
        Assert.DoesNotContain("Upload(", code);
    }

    [Fact]
    public void BasePartial_DeclaresAbstractInternalMethodsInsideTheContainingClass()
    {
        var result = Run(Service + "[AutoGrpcProxy(true)] public partial class GreeterService : Greeter.GreeterBase { }");

        var code = Generated(result, BaseFile);
        // The base partial is written inside static partial Greeter, because a nested type's
        // partial must repeat its containing declaration. It chains to AbstractCustomGrpcServer.
        Assert.Contains("""
                public static partial class Greeter
                {
                    public abstract partial class GreeterBase(
                        global::Microsoft.Extensions.Logging.ILogger<GreeterBase> logger,
                        global::System.IServiceProvider serviceProvider)
                        : global::BuildingBlocks.GrpcServer.AbstractCustomGrpcServer(logger, serviceProvider)
            """, code);
        // Each handler returns the type of its reply's Data property, here HelloData; where the
        // reply has none it returns a plain Task.
        Assert.Contains("protected abstract global::System.Threading.Tasks.Task<global::Demo.HelloData> InternalSayHelloAsync(", code);
        Assert.Contains("protected abstract global::System.Threading.Tasks.Task InternalPingAsync(", code);
        Assert.DoesNotContain("Upload", code);
    }

    [Fact]
    public void CtorParamProxy_AddsTheParameterAndItsProtectedField()
    {
        var result = Run(Service + """
            [AutoGrpcProxy]
            [AutoGrpcCtorParamProxy(typeof(System.TimeProvider), "_clock")]
            public partial class GreeterService : Greeter.GreeterBase { }
            """);

        var code = Generated(result, OverridesFile);
        // The parameter name is p prefixed to the field name, so _clock becomes p_clock, and it
        // comes after serviceProvider.
        Assert.Contains("global::System.IServiceProvider serviceProvider, global::System.TimeProvider p_clock)", code);
        Assert.Contains("protected readonly global::System.TimeProvider _clock = p_clock;", code);
    }

    [Theory]
    [InlineData("true", "override")]
    [InlineData("false", "virtual")]
    public void ImpProxy_WritesTheTemplateAndReportsAnUnknownRpc(string basePartial, string modifier)
    {
        // In this raw string, {{{basePartial}}} is interpolated, while {ct}, {RPC}, {{TRes}} and
        // {{req}} stay literal as template tokens. The \n is a newline inside the attribute value.
        var result = Run(Service + $$$"""
            [AutoGrpcProxy({{{basePartial}}})]
            [AutoGrpcImpProxy("Missing", "return;")]
            [AutoGrpcImpProxy("SayHello", "await Task.Delay(1, {ct});\n  return new {{TRes}} { Message = \"{RPC}\" + {{req}}.Name };")]
            public partial class GreeterService : Greeter.GreeterBase { }
            """);

        // The unknown RPC Missing is reported as GRPC005, and the valid SayHello template is still
        // written.
        var diagnostic = Assert.Single(result.Diagnostics);
        Assert.Equal("GRPC005", diagnostic.Id);
        Assert.Contains("'Missing'", diagnostic.GetMessage());
        var code = Generated(result, OverridesFile);
        Assert.Contains("SayHello(", code);
        // The tokens become the context's cancellation token, the data type, the RPC's name and
        // the request parameter. With the base partial the handler overrides an abstract
        // declaration; without it the handler is virtual.
        Assert.Contains($$"""
                    protected {{modifier}} async global::System.Threading.Tasks.Task<global::Demo.HelloData> InternalSayHelloAsync(
                        global::Demo.HelloRequest request,
                        global::Grpc.Core.ServerCallContext context)
                    {
                        await Task.Delay(1, context.CancellationToken);
                        return new global::Demo.HelloData { Message = "SayHello" + request.Name };
                    }
            """, code);
        // The base file exists only when the flag is true.
        Assert.Equal(basePartial == "true", result.GeneratedTrees.Any(t => t.FilePath.EndsWith(BaseFile)));
    }

    [Theory]
    [InlineData("public partial class GreeterService { }", "GRPC001")]
    [InlineData("public partial class GreeterService : EmptyBase { } public abstract class EmptyBase { }", "GRPC002")]
    public void InvalidTarget_ReportsItsDiagnosticAndGeneratesNothing(string declaration, string id)
    {
        // A class with no base reports GRPC001, and one whose base has no RPC methods reports
        // GRPC002; neither produces any file, even with the base flag set.
        var result = Run(Service + "[AutoGrpcProxy(true)] " + declaration);

        var diagnostic = Assert.Single(result.Diagnostics);
        Assert.Equal(id, diagnostic.Id);
        Assert.Contains("'GreeterService'", diagnostic.GetMessage());
        Assert.Empty(result.GeneratedTrees);
    }
}
