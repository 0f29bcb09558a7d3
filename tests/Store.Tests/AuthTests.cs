/*
 * Integration tests of token sign-in, run against the shared host through its HTTP helpers,
 * checking the code, msg and data fields of each JSON reply. Most tests sign in a user made by
 * StoreHost.CreateUser. Token state is read and changed straight in the norlelor.user_tokens table
 * with StoreHost.Scalar and StoreHost.Exec, which lets tests force renewal, expiry and revocation.
 * Tests that need another environment or other settings start their own StoreHost and dispose it
 * with await using.
 */
namespace Store.Tests;

[Collection("host")]
public class AuthTests(SharedHost host)
{
    /// <summary>
    /// The assertions below read the outcome from this field of the reply body, so 200 and 401 are
    /// checked there and not as HTTP status codes.
    /// </summary>
    private static int Code(System.Text.Json.JsonElement reply) => reply.GetProperty("code").GetInt32();

    [Fact]
    public async Task Login_then_Me_shows_the_user()
    {
        var name = StoreHost.CreateUser();
        var token = await host.Login(name);
        var me = await host.Get("/api/Auth/Me", token);
        Assert.Equal(name, me.GetProperty("data").GetProperty("user").GetString());
        // The display name is expected to be the nickname prefix followed by the user name, which
        // is the form CreateUser gives.
        Assert.Equal("昵称" + name, me.GetProperty("data").GetProperty("name").GetString());
        // The user is new, so the single login must have stored exactly one token row.
        Assert.Equal(1L, StoreHost.Scalar("SELECT COUNT(*) FROM norlelor.user_tokens WHERE UserName = @p0", name));
    }

    [Fact]
    public async Task Login_refuses_empty_fields_and_wrong_password()
    {
        var name = StoreHost.CreateUser();
        // An empty password is checked by its message only. A wrong password and an unknown user
        // both give 401, so the reply does not tell the two cases apart.
        var empty = await host.Post("/api/Auth/Login", new { userName = name, password = "" });
        Assert.Equal("用户名或密码不能为空", empty.GetProperty("msg").GetString());
        var wrong = await host.Post("/api/Auth/Login", new { userName = name, password = "wrong" });
        Assert.Equal(401, Code(wrong));
        var unknown = await host.Post("/api/Auth/Login", new { userName = "nobody-" + name, password = "secret" });
        Assert.Equal(401, Code(unknown));
    }

    [Fact]
    public async Task OnlineUsers_lists_the_session()
    {
        var name = StoreHost.CreateUser();
        var token = await host.Login(name, deviceId: "pc");
        var online = await host.Get("/api/Auth/OnlineUsers", token);
        var data = online.GetProperty("data");
        var users = data.GetProperty("users").EnumerateArray().ToList();
        // The count field must equal the length of the users array.
        Assert.Equal(users.Count, data.GetProperty("count").GetInt32());
        Assert.Contains(users, u => u.GetProperty("userName").GetString() == name);
    }

    [Fact]
    public async Task Logout_stops_the_token()
    {
        var token = await host.Login(StoreHost.CreateUser());
        // Logout takes no body, only the token.
        Assert.Equal(200, Code(await host.Post("/api/Auth/Logout", null, token)));
        Assert.Equal(401, Code(await host.Get("/api/Auth/Me", token)));
    }

    [Fact]
    public async Task Same_device_replaces_its_token_and_device_limit_revokes_the_oldest()
    {
        var name = StoreHost.CreateUser();
        var first = await host.Login(name, deviceId: "phone");
        var second = await host.Login(name, deviceId: "phone");
        // A second login from the same device id makes the first token fail with 401 while the new
        // one works.
        Assert.Equal(401, Code(await host.Get("/api/Auth/Me", first)));
        Assert.Equal(200, Code(await host.Get("/api/Auth/Me", second)));

        // MaxDevicesPerUser is 3: a fourth device revokes the oldest live token.
        var tablet = await host.Login(name, deviceId: "tablet");
        // Trace: after this login the live tokens are second (phone), tablet and pc, which is
        // three. The tv login makes a fourth, so second, the oldest, is the one revoked.
        var pc = await host.Login(name, deviceId: "pc");
        var tv = await host.Login(name, deviceId: "tv");
        Assert.Equal(401, Code(await host.Get("/api/Auth/Me", second)));
        foreach (var live in new[] { tablet, pc, tv })
            Assert.Equal(200, Code(await host.Get("/api/Auth/Me", live)));
    }

    [Fact]
    public async Task Development_token_works_only_in_Development()
    {
        // The shared host accepts this fixed token as the user "dev". A host started as Production
        // must reject it with 401.
        var me = await host.Get("/api/Auth/Me", "dev-local-token");
        Assert.Equal("dev", me.GetProperty("data").GetProperty("user").GetString());
        await using var production = new StoreHost("Production");
        Assert.Equal(401, Code(await production.Get("/api/Auth/Me", "dev-local-token")));
    }

    [Fact]
    public async Task Token_rules_renewal_idle_and_absolute_expiry_revocation()
    {
        // With the cache set to 0 seconds, every request reads the token row again, so the direct
        // SQL edits below take effect on the next request.
        await using var uncached = new StoreHost("Development", ("TokenAuth:CacheSeconds", "0"));
        var name = StoreHost.CreateUser();
        var token = await uncached.Login(name);
        const string row = "WHERE UserName = @p0";

        // Renewal: used again after RenewIntervalMinutes slides the idle expiry to IdleDays ahead.
        StoreHost.Exec($"UPDATE norlelor.user_tokens SET LastUsedAt = UTC_TIMESTAMP() - INTERVAL 1 HOUR, ExpiresAt = UTC_TIMESTAMP() + INTERVAL 1 HOUR {row}", name);
        Assert.Equal(200, Code(await uncached.Get("/api/Auth/Me", token)));
        var expires = (DateTime)StoreHost.Scalar($"SELECT ExpiresAt FROM norlelor.user_tokens {row}", name)!;
        // ExpiresAt is written from UTC_TIMESTAMP, so it is compared with DateTime.UtcNow.
        // DateTime comparison ignores Kind.
        Assert.True(expires > DateTime.UtcNow.AddDays(6));

        // Idle expiry.
        StoreHost.Exec($"UPDATE norlelor.user_tokens SET ExpiresAt = UTC_TIMESTAMP() - INTERVAL 1 MINUTE {row}", name);
        Assert.Equal(401, Code(await uncached.Get("/api/Auth/Me", token)));

        // Absolute expiry, even with a live idle expiry.
        StoreHost.Exec($"UPDATE norlelor.user_tokens SET ExpiresAt = UTC_TIMESTAMP() + INTERVAL 1 DAY, CreatedAt = UTC_TIMESTAMP() - INTERVAL 31 DAY {row}", name);
        Assert.Equal(401, Code(await uncached.Get("/api/Auth/Me", token)));

        // Revocation.
        StoreHost.Exec($"UPDATE norlelor.user_tokens SET CreatedAt = UTC_TIMESTAMP(), Revoked = 1 {row}", name);
        Assert.Equal(401, Code(await uncached.Get("/api/Auth/Me", token)));
        StoreHost.Exec($"UPDATE norlelor.user_tokens SET Revoked = 0 {row}", name);
        Assert.Equal(200, Code(await uncached.Get("/api/Auth/Me", token)));
    }

    [Fact]
    public async Task Validated_token_is_cached_until_revoked_through_the_service()
    {
        // This uses the shared host, whose token cache is on, unlike the uncached host above.
        var name = StoreHost.CreateUser();
        var token = await host.Login(name);
        Assert.Equal(200, Code(await host.Get("/api/Auth/Me", token)));
        StoreHost.Exec("UPDATE norlelor.user_tokens SET Revoked = 1 WHERE UserName = @p0", name);
        // The row was revoked directly in the database, yet the token still works, because the
        // validation is served from the cache.
        Assert.Equal(200, Code(await host.Get("/api/Auth/Me", token)));
        // The flag is cleared again, so the 401 below can only come from Logout revoking the token
        // through the service, which also drops the cached entry.
        StoreHost.Exec("UPDATE norlelor.user_tokens SET Revoked = 0 WHERE UserName = @p0", name);
        await host.Post("/api/Auth/Logout", null, token);
        Assert.Equal(401, Code(await host.Get("/api/Auth/Me", token)));
    }
}
