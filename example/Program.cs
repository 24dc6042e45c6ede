/*
 * Builds a web host with gRPC and serves GreeterService's RPCs.
 */
using Example.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddGrpc();

var app = builder.Build();
app.MapGrpcService<GreeterService>();
app.Run();
