using Dravidor.Messaging.Api;
using Dravidor.Messaging.Realtime;
using Dravidor.Messaging.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Dravidor.Messaging;

/// <summary>
/// Services, controllers and the hub are registered separately, so a host needing the HTTP API or
/// the realtime hub must also call the matching method.
/// </summary>
public static class MessagingServiceCollectionExtensions
{
    /// <summary>
    /// ChatService + ChatFeatureService DI kaydı.
    /// </summary>
    public static IServiceCollection AddDravidorMessaging(this IServiceCollection services)
    {
        // Scoped lifetime gives one ChatService per request scope.
        services.AddScoped<ChatService>();
        services.AddScoped<ChatFeatureService>();
        return services;
    }

    /// <summary>
    /// MVC controller parçasının tüketici uygulamaya dahil olduğu noktayı işler —
    /// <c>AddControllers</c> sonrasında çağır. Entegrasyon: <c>builder.Services.AddControllers().AddDravidorMessagingApi();</c>
    /// </summary>
    public static IMvcBuilder AddDravidorMessagingApi(this IMvcBuilder mvc) =>
        mvc.AddApplicationPart(typeof(ChatController).Assembly);

    /// <summary>Dravidor.Messaging SignalR hub'ını belirtilen path'e kaydeder.</summary>
    public static HubEndpointConventionBuilder MapDravidorMessagingHub(
        this IEndpointRouteBuilder endpoints, string pattern = "/hubs/chat") =>
        endpoints.MapHub<ChatHub>(pattern);
}
