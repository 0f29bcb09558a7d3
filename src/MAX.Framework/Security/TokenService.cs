/*
 * Issues random bearer tokens, stores only their SHA-256 hash, and turns a presented token back
 * into claims. CreateToken revokes the same device's live tokens and the oldest others beyond the
 * per-user limit, all inside one transaction. ValidateTokenAsync reads through the memory cache
 * and slides the idle expiry at most once per renewal interval. That expiry is capped at an
 * absolute lifetime counted from creation. Every method takes the Gate lock, and revoking code
 * removes the matching cache entries.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using FreeSql;
using FreeSql.DataAnnotations;
using MAX.Framework.Security;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace MAX.Framework.Security;

public sealed class TokenService(IFreeSql db, IOptions<TokenAuthOptions> options,
    IMemoryCache cache, TimeProvider clock) : ITokenService
{
    private readonly TokenAuthOptions settings = options.Value;
    /// <summary>
    /// This one lock serializes issuing, validating, cleanup and revocation within this instance,
    /// so they cannot interleave on the same token.
    /// </summary>
    internal object Gate { get; } = new();
    private static string Key(string hash) => $"token-auth:{hash}";
    /// <summary>
    /// Produces 64 uppercase hex characters, which matches the TokenHash column length.
    /// </summary>
    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// Drops sub-second parts and marks the kind Unspecified, so 12:00:00.750 UTC becomes 12:00:00.
    /// Values written and later compared then carry no fractions.
    /// </summary>
    private DateTime Now
    {
        get
        {
            var now = clock.GetUtcNow();
            now = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds());

            return DateTime.SpecifyKind(now.UtcDateTime, DateTimeKind.Unspecified);
        }
    }
    internal DateTime CurrentTime => Now;
    internal DateTime AbsoluteCutoff => Now.AddDays(-settings.AbsoluteMaxDays);
    public TokenResult CreateToken(IEnumerable<Claim> claims,
        string? loginIp = null, string? deviceId = null, string? deviceName = null)
    {
        ArgumentNullException.ThrowIfNull(claims);
        var name = claims.FirstOrDefault(c => c.Type == JwtClaimTypes.UserName)?.Value;
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // These limits match the column lengths of DeviceId, DeviceName and Ip.
        if (deviceId?.Length > 100 || deviceName?.Length > 100 || loginIp?.Length > 64)
        {
            throw new ArgumentException("设备信息或 IP 超出允许长度");
        }
        // A blank device id becomes null. Null never matches in the device comparison below, so
        // such a login replaces no earlier token by device.
        deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        lock (Gate)
        {
            var now = Now;
            var plain = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // Example: with IdleDays 7 and AbsoluteMaxDays 30, the first expiry is now plus 7
            // days.
            var expires = now.AddDays(Math.Min(settings.IdleDays, settings.AbsoluteMaxDays));
            var revokedHashes = new List<string>();
            db.Transaction(() =>
            {
                // The row lock on the account serializes concurrent issuance for the same user
                // until the transaction ends.
                var account = db.Select<TokenAccount>().Where(x => x.UserName == name)
                .ForUpdate().First()
                    ?? throw new InvalidOperationException("用户不存在，无法签发令牌");
                var cutoff = now.AddDays(-settings.AbsoluteMaxDays);
                // Loads live tokens, oldest first, so the trimming below removes the oldest ones.
                var existing = db.Select<UserToken>()
                    .Where(x => x.UserName == account.UserName && !x.Revoked
                        && x.ExpiresAt > now && x.CreatedAt > cutoff)
                    .OrderBy(x => x.CreatedAt).OrderBy(x => x.Id).ToList();
                var toRevoke = existing.Where(x => deviceId != null && x.DeviceId == deviceId)
                    .ToList();
                var others = existing.Except(toRevoke).ToList();
                // Example: with a limit of 3 and 4 other tokens, 4 − 3 + 1 = 2 of the oldest are
                // revoked, leaving 2 plus the new one. A limit of 0 or less disables trimming.
                if (settings.MaxDevicesPerUser > 0)
                {
                    toRevoke.AddRange(others.Take(Math.Max(0,
                        others.Count - settings.MaxDevicesPerUser + 1)));
                }
                foreach (var old in toRevoke)
                {
                    db.Update<UserToken>().Set(x => x.Revoked, true).Where(x => x.Id == old.Id)
                        .ExecuteAffrows();
                    revokedHashes.Add(old.TokenHash);
                }
                db.Insert(new UserToken
                {
                    TokenHash = Hash(plain),
                    UserName = account.UserName,
                    DeviceId = deviceId,
                    DeviceName = deviceName,
                    Ip = loginIp,
                    CreatedAt = now,
                    LastUsedAt = now,
                    ExpiresAt = expires
                }).ExecuteAffrows();
            });
            // Cache entries are removed only after the transaction has succeeded. If it throws,
            // the exception propagates and the cache is left alone.
            foreach (var oldHash in revokedHashes)
            {
                cache.Remove(Key(oldHash));
            }
            return new TokenResult
            {
                Token = plain,
                ExpiresInMinutes = (uint)(expires - now).TotalMinutes
            };
        }
    }
    public Task<ClaimsPrincipal?> ValidateTokenAsync(string token)
    {
        Span<byte> bytes = stackalloc byte[32];
        // Thirty-two bytes encode to 44 Base64 characters. The round-trip comparison rejects other
        // spellings that decode to the same bytes, and malformed input is turned away before the
        // lock or any database read.
        if (token is null || token.Length != 44 ||
            !Convert.TryFromBase64String(token, bytes, out var count) || count != 32 ||
            Convert.ToBase64String(bytes) != token)
        {
            return Task.FromResult<ClaimsPrincipal?>(null);
        }

        lock (Gate)
        {
            var hash = Hash(token);
            var now = Now;
            // On a miss, the token and account rows are loaded. On a hit, no database read happens
            // unless renewal is due.
            cache.TryGetValue(Key(hash), out CachedToken? cached);
            if (cached is null)
            {
                var t = db.Select<UserToken>().Where(x => x.TokenHash == hash).First();
                if (t == null || t.Revoked || t.ExpiresAt <= now ||
                    t.CreatedAt.AddDays(settings.AbsoluteMaxDays) <= now)
                {
                    return Task.FromResult<ClaimsPrincipal?>(null);
                }
                var account = db.Select<TokenAccount>().Where(x => x.UserName == t.UserName).First();
                if (account == null)
                {
                    return Task.FromResult<ClaimsPrincipal?>(null);
                }
                cached = new CachedToken(t, account);
            }
            var userToken = cached.Token;
            var absoluteExpires = userToken.CreatedAt.AddDays(settings.AbsoluteMaxDays);
            // Applies to both cached and freshly loaded entries. For a cached entry that has
            // expired, it also drops the entry.
            if (userToken.Revoked || userToken.ExpiresAt <= now || absoluteExpires <= now)
            {
                cache.Remove(Key(hash));
                return Task.FromResult<ClaimsPrincipal?>(null);
            }
            // Example: with a 10-minute interval, last use at 12:00 and now 12:09, nothing is
            // written.
            if (now - userToken.LastUsedAt >= TimeSpan.FromMinutes(settings.RenewIntervalMinutes))
            {
                var expires = now.AddDays(settings.IdleDays);
                // Example: created on day 0 with AbsoluteMaxDays 30 and IdleDays 7, a renewal on
                // day 25 gives day 32, which is capped to day 30.
                if (expires > absoluteExpires) expires = absoluteExpires;
                // The update matches only if no other writer has revoked the token or changed
                // LastUsedAt since it was read.
                var changed = db.Update<UserToken>()
                    .Set(x => x.LastUsedAt, now)
                    .Set(x => x.ExpiresAt, expires)
                    .Where(x => x.Id == userToken.Id && !x.Revoked && x.ExpiresAt > now
                        && x.LastUsedAt == userToken.LastUsedAt)
                    .ExecuteAffrows();
                // Another writer got there first, so the row is re-read and checked again. The
                // cached account is kept with the fresh row.
                if (changed == 0)
                {
                    cache.Remove(Key(hash));
                    var fresh = db.Select<UserToken>().Where(x => x.Id == userToken.Id).First();
                    if (fresh == null || fresh.Revoked || fresh.ExpiresAt <= now ||
                        fresh.CreatedAt.AddDays(settings.AbsoluteMaxDays) <= now)
                    {
                        return Task.FromResult<ClaimsPrincipal?>(null);
                    }
                    userToken = fresh;
                    cached = new CachedToken(fresh, cached.Account);
                }
                else
                {
                    // The cached object is updated in place, so an entry already in the cache sees
                    // the new times.
                    userToken.LastUsedAt = now;
                    userToken.ExpiresAt = expires;
                }
            }
            // An entry is stored only when absent, so renewing in place does not extend an
            // existing entry's lifetime. The TTL is the smallest of CacheSeconds, the time to
            // ExpiresAt and the time to the absolute limit; for example, 300 seconds with expiry
            // in 120 gives 120.
            if (settings.CacheSeconds > 0 && !cache.TryGetValue(Key(hash), out _))
            {
                var ttl = TimeSpan.FromSeconds(settings.CacheSeconds);
                if (ttl > userToken.ExpiresAt - now) ttl = userToken.ExpiresAt - now;
                if (ttl > absoluteExpires - now) ttl = absoluteExpires - now;
                cache.Set(Key(hash), cached, ttl);
            }
            // Jti carries the token row's Id, the same value Revoke compares against sessionId.
            var principal = new ClaimsPrincipal(new ClaimsIdentity(
                [
                    new(ClaimTypes.NameIdentifier, userToken.UserName),
                    new(JwtClaimTypes.UserName, cached.Account.UserName),
                    new(JwtClaimTypes.NickName, cached.Account.NickName),
                    new(JwtClaimTypes.Jti, userToken.Id.ToString())
                ], "Bearer"));

            return Task.FromResult<ClaimsPrincipal?>(principal);
        }
    }
    /// <summary>
    /// Deletes revoked, idle-expired and absolute-expired rows, and returns how many were removed.
    /// </summary>
    public int CleanupExpiredTokens()
    {
        lock (Gate)
        {
            var now = Now;
            var cutoff = now.AddDays(-settings.AbsoluteMaxDays);
            return db.Delete<UserToken>()
                .Where(t => t.Revoked || t.ExpiresAt <= now || t.CreatedAt <= cutoff)
                .ExecuteAffrows();
        }
    }

    /// <summary>
    /// Revokes all of a user's live tokens, or only the one whose Id text equals sessionId. An
    /// unknown user or no match changes nothing.
    /// </summary>
    internal void Revoke(string userName, string? sessionId = null)
    {
        lock (Gate)
        {
            var user = db.Select<TokenAccount>().Where(x => x.UserName == userName)
                .First();
            if (user is null)
            {
                return;
            }
            var tokens = db.Select<UserToken>().Where(x => x.UserName == user.UserName
                && x.Revoked == false).ToList();
            if (sessionId is not null)
            {
                tokens = tokens.Where(x => x.Id.ToString() == sessionId).ToList();
            }
            var ids = tokens.Select(x => x.Id).ToArray();
            if (ids.Length == 0)
            {
                return;
            }
            db.Update<UserToken>().Set(x => x.Revoked, true)
                .Where(x => ids.Contains(x.Id)).ExecuteAffrows();
            foreach (var token in tokens)
            {
                cache.Remove(Key(token.TokenHash));
            }
        }
    }
    /// <summary>
    /// Pairs the token row with its account, so a cache hit needs no account query.
    /// </summary>
    private sealed record CachedToken(UserToken Token, TokenAccount Account);
}

/// <summary>
/// One row per issued token. The plain token is never stored, only its hash.
/// </summary>
[Table(Name = "norlelor.user_tokens")]
public sealed class UserToken
{
    [Column(IsPrimary = true, IsIdentity = true)]
    public long Id { get; set; }
    [Column(StringLength = 64)]
    public string TokenHash { get; set; } = "";
    [Column(StringLength = 100)]
    public string? UserName { get; set; }
    [Column(StringLength = 100)]
    public string? DeviceId { get; set; }
    [Column(StringLength = 100)]
    public string? DeviceName { get; set; }
    [Column(StringLength = 64)]
    public string? Ip { get; set; }
    /// <summary>
    /// All three times are whole-second UTC values with Unspecified kind, as produced by Now.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime LastUsedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool Revoked { get; set; }
}

/// <summary>
/// DisableSyncStructure keeps FreeSql from creating or altering this table; only three of its
/// columns are mapped here.
/// </summary>
[Table(Name = "norlelor.user", DisableSyncStructure = true)]
public sealed class TokenAccount
{
    [Column(Name = "id", IsPrimary = true)]
    public int Id { get; set; }
    [Column(Name = "user_name")]
    public string UserName { get; set; } = "";
    [Column(Name = "nick_name")]
    public string NickName { get; set; } = "";
}
