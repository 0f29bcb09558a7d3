/*
 * Serves login, logout, current-user and online-user endpoints on top of an injected
 * authentication service, token service, current-user accessor and online session store. Login
 * checks the credentials and then hands a single user-name claim, the caller's IP and the device
 * details to the token service, whose token is returned. Logout ends the one session named by the
 * token's Jti claim in the online store, and OnlineUsers reads from that same store.
 */
using MAX.Framework.Dtos;
using MAX.Framework.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Store.Users.Contracts;

namespace Store.Api.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class AuthController : ControllerBase
{
    private readonly IUserAuthenticationService _users;
    private readonly ITokenService _tokenService;
    private readonly ICurrentUser _currentUser;
    private readonly IOnlineUserStore _onlineUserStore;
    private readonly ILogger<AuthController> _logger;
    public AuthController(ITokenService tokenService, ICurrentUser currentUser,
        IOnlineUserStore onlineUserStore,ILogger<AuthController> logger, IUserAuthenticationService users)
    {
        _users = users;
        _tokenService = tokenService;
        _currentUser = currentUser;
        _onlineUserStore = onlineUserStore;
        _logger = logger;
    }
    [HttpPost]
    [EndpointSummary("用户登录")]
    [AllowAnonymous]
    public async Task<ApiResultBase> Login([FromBody] LoginRequest request)
    {
        _logger.LogInformation("login");
        // A null body, or a user name or password that is empty or only whitespace, fails before
        // the authentication service is called.
        if (request == null || string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
            return ApiResult.Fail("用户名或密码不能为空");
        var user = await _users.Authenticate(request.UserName, request.Password, HttpContext.RequestAborted);
        if (user == null)
            return ApiResult.Fail("用户名或密码错误",ResultCode.Unauthorized);
        var claims = new List<System.Security.Claims.Claim>
        {
            new(JwtClaimTypes.UserName, user.UserName),
        };
        // Device limits are checked only after authentication succeeds, so valid credentials with
        // a 101-character DeviceId still get no token. Null device fields pass, because a null
        // length never compares greater than 100.
        if (request.DeviceId?.Length > 100 || request.DeviceName?.Length > 100)
            return ApiResult.Fail("设备信息最多 100 字符");
        // When the remote address is unknown, null is passed as the IP.
        var token = _tokenService.CreateToken(claims, HttpContext.Connection.RemoteIpAddress?.ToString(),
            request.DeviceId, request.DeviceName);
        return ApiResult.Ok(token,"");
    }

    [HttpPost]
    [EndpointSummary("退出登录")]
    [Authorize]
    public ApiResult<object> Logout()
    {
        var userName = _currentUser.UserName;
        // Success is returned even when the user name or Jti is missing and no session is signed
        // out.
        if (userName is not null)
        {
            var sid = _currentUser.GetClaimValue(JwtClaimTypes.Jti);
            if (sid is not null) _onlineUserStore.SignOutSession(userName, sid);
        }
        return ApiResult<object>.Ok(null, "操作成功");
    }

    [HttpGet]
    [EndpointSummary("获取当前登录用户信息")]
    [Authorize]
    public ApiResult<object> Me() => ApiResult<object>.Ok(new
    {
        user = _currentUser.UserName,
        name = _currentUser.NickName
    }, "操作成功");

    [HttpGet]
    [EndpointSummary("获取在线人员列表")]
    [Authorize]
    public ApiResult<object> OnlineUsers()
    {
        var users = _onlineUserStore.GetOnlineUsers();
        // The count is taken from the same collection that is returned, so the two always agree.
        return ApiResult<object>.Ok(new { count = users.Count, users }, "操作成功");
    }
}

public class LoginRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
}
