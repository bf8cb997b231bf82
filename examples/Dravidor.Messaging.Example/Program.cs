/*
 * Wires up the example host: header authentication, ExampleDbContext on SQLite (also exposed as
 * IMessagingDbContext), the host implementations of the messaging abstractions, SignalR, and the
 * messaging services, API controllers and hub. The database is seeded once before the request
 * pipeline starts.
 */
using Dravidor.Messaging;
using Dravidor.Messaging.Abstractions;
using Dravidor.Messaging.Example;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

// "Header" becomes the default scheme, so [Authorize] on ChatHub authenticates through
// HeaderSignIn.
builder.Services.AddAuthentication(HeaderSignIn.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, HeaderSignIn>(HeaderSignIn.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddHttpContextAccessor();

builder.Services.AddDbContext<ExampleDbContext>((sp, options) => options.UseSqlite(
    sp.GetRequiredService<IConfiguration>().GetConnectionString("Messaging") ?? "Data Source=messaging.db"));
// The interface resolves to the same scoped ExampleDbContext instance, so both share one change
// tracker within a request.
builder.Services.AddScoped<IMessagingDbContext>(sp => sp.GetRequiredService<ExampleDbContext>());
builder.Services.AddScoped<IMessagingCurrentUser, HttpCurrentUser>();
builder.Services.AddSingleton<IMessagingNotifier, LoggingNotifier>();
builder.Services.AddSingleton<IMessagingRealtimeScope, ChannelGroupScope>();

builder.Services.AddSignalR();
builder.Services.AddDravidorMessaging();
builder.Services.AddControllers().AddDravidorMessagingApi();

var app = builder.Build();

// The context is scoped, so seeding runs inside a scope that is disposed right after it.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ExampleDbContext>().EnsureSeeded();

// Authentication must run before authorization so the principal exists when access is checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapDravidorMessagingHub();

app.Run();
