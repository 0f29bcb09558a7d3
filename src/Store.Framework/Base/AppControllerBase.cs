using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Store.Framework.Base;

/// <summary>
/// 基类控制器
/// </summary>
[ApiController]
public class AppControllerBase : ControllerBase
{

}
