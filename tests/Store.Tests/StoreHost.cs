/*
 * Starts the app's own Program under WebApplicationFactory with a chosen environment and extra
 * settings, and gives tests helpers for calling its HTTP API and the MariaDB test database. Send
 * builds each request with a JSON or raw body and an optional bearer token, and parses the reply
 * as JSON. Get and Post wrap Send. Exec and Scalar open a fresh connection per call and bind
 * positional @p parameters. CreateUser writes rows straight into the database, and Login then gets
 * a token through the API. The assembly attribute turns off parallel test runs, so tests take
 * turns on the one database.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MySql.Data.MySqlClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Store.Tests;

/// <summary>
/// The real host (its own Program, the plug-in loaded from Plugins/) on the test server, with
/// MariaDB and the stand-ins of stubs/ started by start.sh.
/// </summary>
public class StoreHost(string environment = "Development", params (string Key, string Value)[] settings)
    : WebApplicationFactory<Program>
{
    /// <summary>
    /// Used by Exec and Scalar. The utf8mb4 charset keeps multi-byte text, such as the nick names
    /// written by CreateUser, intact.
    /// </summary>
    public const string Database = "Server=127.0.0.1;Port=3306;Database=store;Uid=store;Pwd=store;SslMode=Disabled;CharSet=utf8mb4";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(environment);
        // Applied after the environment is set. A key given twice keeps its last value.
        foreach (var (key, value) in settings) builder.UseSetting(key, value);
    }

    public async Task<JsonElement> Send(HttpMethod method, string path, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // HttpContent is sent as it is, so tests can post non-JSON bodies. Any other non-null
        // object is serialized as JSON, and null sends no body.
        if (body is HttpContent content) request.Content = content;
        else if (body is not null) request.Content = JsonContent.Create(body);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await CreateClient().SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // The body is parsed whatever the HTTP status, so callers check the reply's own code
        // field. A body that is not JSON, including an empty one, throws here. Clone lets the
        // element stay valid once the JsonDocument is gone.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    public Task<JsonElement> Get(string path, string? token = null) => Send(HttpMethod.Get, path, null, token);
    public Task<JsonElement> Post(string path, object? body, string? token = null) => Send(HttpMethod.Post, path, body, token);

    /// <summary>Runs SQL on the test database with @p0, @p1... parameters.</summary>
    public static int Exec(string sql, params object?[] values)
    {
        using var connection = new MySqlConnection(Database);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        // Values bind by position: Exec("... @p0, @p1", a, b) binds a to @p0 and b to @p1.
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        return command.ExecuteNonQuery();
    }

    public static object? Scalar(string sql, params object?[] values)
    {
        using var connection = new MySqlConnection(Database);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        // Returns the first column of the first row.
        return command.ExecuteScalar();
    }

    /// <summary>A new user in wxxd.User and norlelor.user; returns its name.</summary>
    public static string CreateUser(string password = "secret")
    {
        // "u" plus 12 hex characters of a new Guid gives a 13-character name, so repeated calls do
        // not collide in the shared database.
        var name = "u" + Guid.NewGuid().ToString("N")[..12];
        // Lower-case hex MD5 of the UTF-8 password, 32 characters. Only the wxxd row stores it;
        // the norlelor row has no password column set.
        var hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();
        Exec("INSERT INTO wxxd.`User` (user_name, nick_name, password) VALUES (@p0, @p1, @p2)", name, "昵称" + name, hash);
        Exec("INSERT INTO norlelor.`user` (user_name, nick_name) VALUES (@p0, @p1)", name, "昵称" + name);
        return name;
    }

    public async Task<string> Login(string userName, string password = "secret", string? deviceId = null)
    {
        var reply = await Post("/api/Auth/Login", new { userName, password, deviceId });
        // Fails the test unless the login reply's code is 200, then takes the token from
        // data.token.
        Assert.Equal(200, reply.GetProperty("code").GetInt32());
        return reply.GetProperty("data").GetProperty("token").GetString()!;
    }
}

/// <summary>The host that the tests of the "host" collection share.</summary>
public sealed class SharedHost() : StoreHost("Development");

/// <summary>
/// xUnit builds one SharedHost for every class in the "host" collection and disposes it after the
/// last of them.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<SharedHost>;
