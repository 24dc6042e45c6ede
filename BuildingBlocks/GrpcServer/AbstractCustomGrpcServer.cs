using Microsoft.Extensions.Logging;

namespace BuildingBlocks.GrpcServer;

/// <summary>
/// Base of the gRPC service bases that the generator extends: holds the logger that the generated
/// overrides log through, and the service provider for the services that derive from it.
/// </summary>
public abstract class AbstractCustomGrpcServer(ILogger logger, IServiceProvider serviceProvider)
{
    protected readonly ILogger _logger = logger;
    protected readonly IServiceProvider _serviceProvider = serviceProvider;
}
