/*
 * Example service: its handler returns only the greeting data, and the generated partial wraps
 * that data, or a thrown CustomException, into the reply. The attributes add an IConfiguration
 * field named _configuration and a templated Ping handler.
 */
using System.Net;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Grpcs.Tools;
using Grpc.Core;

namespace Example.Services;

[AutoGrpcProxy(true)]
[AutoGrpcCtorParamProxy(typeof(IConfiguration), "_configuration")]
[AutoGrpcImpProxy("Ping", "await Task.Delay(1, {ct});")]
public partial class GreeterService : Greeter.GreeterBase
{
    protected override Task<HelloData> InternalSayHelloAsync(HelloRequest request, ServerCallContext context)
    {
        // A blank name answers status 400 with an error under Name, rather than a server error.
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new CustomException(HttpStatusCode.BadRequest, "Invalid request",
                new Dictionary<string, string[]> { ["Name"] = ["The name is required."] });

        return Task.FromResult(new HelloData { Message = $"{_configuration["Greeting"]} {request.Name}" });
    }
}
