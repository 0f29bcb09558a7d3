/*
 * Registers opaque bearer-token authentication. It binds and validates the TokenAuth options, adds
 * the token, online-user and current-user services, and registers a Bearer scheme handled by
 * TokenAuthenticationHandler. It also adds the scheme to the versioned OpenAPI document.
 * AddStoreHubJwt only forwards to AddStoreHubTokenAuth.
 */
using MAX.Framework.Security;
using Asp.Versioning.OpenApi;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.OpenApi;
using Microsoft.AspNetCore.OpenApi;

namespace MAX.Framework.DependencyInjection;

public static class TokenAuthServiceCollectionExtensions
{
    /// <summary>
    /// 兼容旧调用名；当前已迁移为不透明访问令牌。
    /// </summary>
    public static IServiceCollection AddStoreHubJwt(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        return services.AddStoreHubTokenAuth(configuration);
    }

    public static IServiceCollection AddStoreHubTokenAuth(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddOptions<TokenAuthOptions>()
            .Bind(configuration.GetSection("TokenAuth"))
            .Validate(o => o.IdleDays is > 0 and <= 36500 &&
                          o.AbsoluteMaxDays is > 0 and <= 36500 &&
                          o.RenewIntervalMinutes > 0 &&
                          o.RenewIntervalMinutes < o.IdleDays * 1440 &&
                          o.CacheSeconds is >= 0 and <= 86400 &&
                          o.MaxDevicesPerUser is not < 0,
                "TokenAuth 配置无效：有效期必须为正，续期间隔必须小于闲置有效期，缓存和设备数不能为负。")
            .ValidateOnStart();
        services.AddMemoryCache();
        services.AddSingleton(TimeProvider.System);
        services.AddHttpContextAccessor();
        services.AddSingleton<TokenService>();
        // ITokenService resolves to the same TokenService singleton, so the concrete type and the
        // interface share one instance.
        services.AddSingleton<ITokenService>(sp => sp.GetRequiredService<TokenService>());
        services.AddSingleton<IOnlineUserStore, OnlineUserStore>();
        services.AddScoped<ICurrentUser, CurrentUser>();

        // Bearer becomes the default authentication scheme, with no extra options set.
        services.AddAuthentication("Bearer")
            .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>("Bearer", _ => { });

        // 为 OpenAPI 文档添加 Bearer 安全方案，并为需要授权的接口标注安全要求。
        services.Configure<VersionedOpenApiOptions>(options =>
        {
            options.Document.AddDocumentTransformer((document, _, _) =>
            {
                document.Components ??= new OpenApiComponents();
                document.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();

                // TryAdd leaves in place any Bearer scheme that the document already defines.
                document.Components.SecuritySchemes.TryAdd("Bearer", new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.Http,
                    Scheme = "bearer",
                    // Opaque 表示 Authorization 头使用不透明令牌。
                    BearerFormat = "Opaque",
                    Description = "登录接口返回的 accessToken，直接粘贴令牌内容即可（无需手动加 Bearer 前缀）。"
                });

                return Task.CompletedTask;
            });

            options.Document.AddOperationTransformer((operation, context, _) =>
            {
                var metadata = context.Description.ActionDescriptor.EndpointMetadata;
                var authorizeData = metadata.OfType<IAuthorizeData>().Any();
                var allowAnonymous = metadata.OfType<IAllowAnonymous>().Any();
                // Only operations that require authorization and do not allow anonymous access get
                // the Bearer requirement; its scope list is empty.
                if (authorizeData && !allowAnonymous)
                {
                    operation.Security =
                    [
                        new OpenApiSecurityRequirement
                        {
                            [new OpenApiSecuritySchemeReference("Bearer", context.Document)] = new List<string>(),
                        },
                    ];
                }

                return Task.CompletedTask;
            });
        });

        return services;
    }
}
