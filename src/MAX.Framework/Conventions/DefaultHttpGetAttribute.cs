/*
 * A class-level convention that gives each action selector with no declared HTTP verb a GET
 * restriction. It adds the action constraint and the matching endpoint metadata together so the
 * two agree. Selectors that already declare a verb through either mechanism are skipped.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Routing;

namespace MAX.Framework.Conventions;

/// <summary>
/// 将没有指定 HTTP 动词的 API action 默认设置为 GET。
///
/// 如果业务接口确实需要写操作，请显式使用 [HttpPost]、[HttpPut]、[HttpPatch] 或 [HttpDelete]。
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class DefaultHttpGetAttribute : Attribute, IControllerModelConvention
{
    public void Apply(ControllerModel controller)
    {
        foreach (var action in controller.Actions)
        {
            foreach (var selector in action.Selectors)
            {
                // Either kind of existing verb declaration counts, so an explicit [HttpPost] or
                // similar is not overridden.
                if (selector.ActionConstraints.OfType<HttpMethodActionConstraint>().Any())
                    continue;

                if (selector.EndpointMetadata.OfType<IHttpMethodMetadata>().Any())
                    continue;

                selector.ActionConstraints.Add(new HttpMethodActionConstraint([HttpMethods.Get]));
                selector.EndpointMetadata.Add(new HttpMethodMetadata([HttpMethods.Get]));
            }
        }
    }
}
