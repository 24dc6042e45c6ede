/*
 * Checks the replies that the generated SayHello and Ping overrides build around the handlers.
 * Success gives status 200, the title Success and the handler's data. A CustomException, or one
 * wrapped as the inner exception, gives its own status, title and errors. Any other exception
 * gives 500, and an RpcException is rethrown. Service lets a test make the SayHello handler throw,
 * and Context is a bare call context.
 */
using System.Net;
using BuildingBlocks.Exceptions;
using Example;
using Example.Services;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BuildingBlocks.Grpcs.Tools.Tests;

/// <summary>Calls the overrides that the generator wrote into the example's GreeterService.</summary>
public class GeneratedServiceTests
{
    /// <summary>The example's service, whose SayHello handler throws <paramref name="error"/> when given.</summary>
    private sealed class Service(Exception? error = null) : GreeterService(
        NullLogger<GreeterService>.Instance,
        new ServiceCollection().BuildServiceProvider(),
        new ConfigurationBuilder().AddInMemoryCollection([new("Greeting", "Hello")]).Build())
    {
        /// <summary>
        /// With no error the example handler runs, so the configured Greeting of Hello turns Ann
        /// into Hello Ann.
        /// </summary>
        protected override Task<HelloData> InternalSayHelloAsync(HelloRequest request, ServerCallContext context)
            => error is null ? base.InternalSayHelloAsync(request, context) : throw error;
    }

    /// <summary>
    /// The deadline never expires and the token never cancels, so templated handlers such as Ping's
    /// Task.Delay run to completion; creating a propagation token throws.
    /// </summary>
    private sealed class Context : ServerCallContext
    {
        protected override string MethodCore => "";
        protected override string HostCore => "";
        protected override string PeerCore => "";
        protected override DateTime DeadlineCore => DateTime.MaxValue;
        protected override Metadata RequestHeadersCore => new();
        protected override CancellationToken CancellationTokenCore => CancellationToken.None;
        protected override Metadata ResponseTrailersCore => new();
        protected override Status StatusCore { get; set; }
        protected override WriteOptions? WriteOptionsCore { get; set; }
        protected override AuthContext AuthContextCore => null!;
        protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options)
            => throw new NotSupportedException();
        protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
    }

    /// <summary>
    /// Each call gets a fresh service and context, so no state carries over between tests.
    /// </summary>
    private static Task<HelloReply> SayHello(string name, Exception? error = null)
        => new Service(error).SayHello(new HelloRequest { Name = name }, new Context());

    [Fact]
    public async Task Success_AnswersDataFromTheHandler()
    {
        var reply = await SayHello("Ann");

        Assert.Equal((200, "Success", "Hello Ann"), (reply.Status, reply.Title, reply.Data.Message));
        // On success Errors is an empty map, not null.
        Assert.Empty(reply.Errors);
    }

    [Fact]
    public async Task Success_WithoutData()
    {
        // Ping's body comes from the template attribute on GreeterService; its reply has no data,
        // only a status and a title.
        var reply = await new Service().Ping(new PingRequest(), new Context());

        Assert.Equal((200, "Success"), (reply.Status, reply.Title));
        Assert.Empty(reply.Errors);
    }

    [Fact]
    public async Task CustomException_AnswersItsStatusTitleAndErrors()
    {
        var reply = await SayHello("");

        Assert.Equal((400, "Invalid request"), (reply.Status, reply.Title));
        Assert.Equal("The name is required.", Assert.Single(reply.Errors, e => e.Key == "Name").Value);
        // On failure the reply carries no data.
        Assert.Null(reply.Data);
    }

    [Fact]
    public async Task OtherException_Answers500()
    {
        var reply = await SayHello("Ann", new InvalidOperationException("boom"));

        Assert.Equal(500, reply.Status);
        // For an unknown failure the title is also stored under ServerError, and the exception's
        // message under ServerExceptionError.
        Assert.Equal(reply.Title, reply.Errors["ServerError"]);
        Assert.Equal("boom", reply.Errors["ServerExceptionError"]);
    }

    [Fact]
    public async Task ExceptionWrappingCustomException_AnswersTheWrappedOne()
    {
        var inner = new CustomException(HttpStatusCode.Conflict, "Taken",
            new Dictionary<string, string[]> { ["Name"] = ["first", "second"] });

        var reply = await SayHello("Ann", new Exception("outer", inner));

        Assert.Equal((409, "Taken"), (reply.Status, reply.Title));
        // The two messages under one key come back as one string, joined with a comma and a space.
        Assert.Equal("first, second", Assert.Single(reply.Errors).Value);
    }

    [Fact]
    public async Task RpcException_PassesThrough()
    {
        var error = new RpcException(new Status(StatusCode.NotFound, "gone"));

        // Assert.Same shows that the override lets the very same RpcException escape instead of
        // turning it into a reply.
        Assert.Same(error, await Assert.ThrowsAsync<RpcException>(() => SayHello("Ann", error)));
    }
}
