/*
 * Runs the example web app in memory through WebApplicationFactory, with the Messaging connection
 * string pointed at a unique temporary SQLite file, so hosts never share data. Tests get
 * HttpClients that sign in by header, can replace services through the optional callback, and
 * reach the database context through Db. The Api extensions unwrap responses: Data checks the
 * status code and returns the body's data property. Dispose first stops the host, then clears the
 * SQLite pools and deletes the file.
 */
using System.Text.Json;
using Dravidor.Messaging.Example;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Dravidor.Messaging.Tests;

/// <summary>Örnek host, kendi SQLite dosyasıyla, testin içinde çalışır.</summary>
public sealed class MessagingHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new GUID per host gives each test class instance its own database file.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"dravidor-messaging-{Guid.NewGuid():N}.db");
    private readonly Action<IServiceCollection>? _services;

    public MessagingHost(Action<IServiceCollection>? services = null) => _services = services;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Messaging", $"Data Source={_dbPath}");
        // ConfigureTestServices runs after the app's own registrations, so a service added here
        // takes the place of the app's.
        if (_services != null) builder.ConfigureTestServices(_services);
    }

    /// <summary>Sign-in başlıklarıyla bir kullanıcı olarak istemci (seed: 1 Ayşe, 2 Mehmet, 3 Zeynep, 4 Can dış).</summary>
    public HttpClient As(int userId, string? role = null)
    {
        var client = CreateClient();
        // The header is a default on the client, so every request it sends is made as this user.
        client.DefaultRequestHeaders.Add("X-User-Id", userId.ToString());
        if (role != null) client.DefaultRequestHeaders.Add("X-User-Role", role);
        return client;
    }

    public void Db(Action<ExampleDbContext> action)
    {
        // The context is resolved in a new scope, which is disposed as soon as the action returns.
        using var scope = Services.CreateScope();
        action(scope.ServiceProvider.GetRequiredService<ExampleDbContext>());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled SQLite connections can keep the file open; clearing them before File.Delete lets
        // the file be removed.
        SqliteConnection.ClearAllPools();
        File.Delete(_dbPath);
    }
}

public static class Api
{
    public static async Task<JsonElement> Data(this Task<HttpResponseMessage> call, int status = 200)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        // On a mismatch the assert message shows the actual status and the response body.
        Assert.True((int)response.StatusCode == status, $"{(int)response.StatusCode}: {body}");
        // An empty body, or one without a data property, gives default(JsonElement), whose
        // ValueKind is Undefined.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.TryGetProperty("data", out var d) ? d : default;
    }

    public static Task<HttpResponseMessage> Post(this HttpClient c, string url, object body) => c.PostAsJsonAsync(url, body);

    /// <summary>
    /// Creates a group channel as the client's user, with the given user ids as members, and
    /// returns the new channel's id.
    /// </summary>
    public static async Task<int> CreateChannel(this HttpClient c, string name, params int[] members) =>
        (await c.Post("/api/chat/channels", new { name, type = "group", memberIds = members }).Data()).GetProperty("id").GetInt32();

    public static async Task<int> Send(this HttpClient c, int channelId, string content) =>
        (await c.Post($"/api/chat/channels/{channelId}/messages", new { content }).Data()).GetProperty("id").GetInt32();

    public static Task<JsonElement> Messages(this HttpClient c, int channelId) => c.GetAsync($"/api/chat/channels/{channelId}/messages").Data();

    /// <summary>
    /// Single throws if the id is missing or appears more than once.
    /// </summary>
    public static JsonElement Find(this JsonElement list, int id) => list.EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id);

    /// <summary>
    /// name lets callers collect other int fields, such as userId or messageId.
    /// </summary>
    public static List<int> Ids(this JsonElement list, string name = "id") => list.EnumerateArray().Select(x => x.GetProperty(name).GetInt32()).ToList();
}
