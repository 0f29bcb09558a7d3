/*
 * At startup, adds the "api" prefix to attribute routes of API controllers, meaning those with API
 * behavior metadata or whose assembly is marked [ApiController]. Controller route templates always
 * get the prefix. An action template gets it only when the controller has no route of its own or
 * when the action template is absolute, so the prefix is never applied twice to one path. Actions
 * without attribute routes are left alone.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace MAX.Framework.Conventions;

/// <summary>
/// 自动给带 [ApiController] 特性的控制器添加 api 路由前缀。
///
/// 适用场景：
/// 所有 API 控制器统一添加 api 前缀。
/// </summary>
public sealed class ApiRoutePrefixConvention : IApplicationModelConvention
{
    /// <summary>
    /// 应用路由前缀约定。
    /// </summary>
    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers)
        {
            // 只处理 API 控制器，MVC 控制器依然保持原样。
            if (!controller.Attributes.OfType<IApiBehaviorMetadata>().Any() &&
                !controller.ControllerType.Assembly.IsDefined(typeof(ApiControllerAttribute), inherit: true))
            {
                continue;
            }

            // 有控制器自身的路由模板时，action 默认沿用该模板，故不再叠加 api 前缀；
            // 标记为绝对路由（以 "/" 开头）的模板仍按绝对路由统一处理。
            var hasControllerRoute = controller.Selectors.Any(selector => selector.AttributeRouteModel != null);

            // 给控制器自身路由加 api 前缀。
            foreach (var selector in controller.Selectors)
            {
                if (selector.AttributeRouteModel != null)
                {
                    AddPrefix(selector.AttributeRouteModel);
                }
            }

            // 给方法路由加 api 前缀。
            foreach (var action in controller.Actions)
            {
                foreach (var selector in action.Selectors)
                {
                    if (selector.AttributeRouteModel == null)
                        continue;

                    // A relative action template is combined with the controller template that was
                    // already prefixed, so prefixing it as well would produce api twice in the
                    // path.
                    if (hasControllerRoute && !selector.AttributeRouteModel.IsAbsoluteTemplate)
                        continue;

                    AddPrefix(selector.AttributeRouteModel);
                }
            }
        }
    }

    /// <summary>
    /// 为路由模板安全添加 api 前缀，避免重复添加。
    /// </summary>
    private static void AddPrefix(AttributeRouteModel route)
    {
        var template = route.Template ?? "";
        var isAbsoluteTemplate = route.IsAbsoluteTemplate;

        // Both "~/x" and "/x" reduce to "x" for the check; the absolute marker is put back from
        // isAbsoluteTemplate at the end.
        template = template.StartsWith("~/", StringComparison.Ordinal)
            ? template[2..]
            : template.TrimStart('/');

        // Examples: "api/users" and "API" stay as they are, "orders" becomes "api/orders", an
        // empty template becomes "api", and "/orders" or "~/orders" become "~/api/orders".
        if (!template.Equals("api", StringComparison.OrdinalIgnoreCase) &&
            !template.StartsWith("api/", StringComparison.OrdinalIgnoreCase))
        {
            template = string.IsNullOrEmpty(template) ? "api" : $"api/{template}";
        }

        route.Template = isAbsoluteTemplate ? $"~/{template}" : template;
    }
}
