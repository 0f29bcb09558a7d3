/*
 * Same as the GET default, but with POST: for each action selector of the annotated controller
 * that declares no verb, either as an action constraint or as endpoint metadata, it adds a POST
 * constraint and POST endpoint metadata.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Routing;

namespace MAX.Framework.Conventions;

/// <summary>
/// 将没有指定 HTTP 动词的 API action 默认设置为 POST。
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class DefaultHttpPostAttribute : Attribute, IControllerModelConvention
{
    public void Apply(ControllerModel controller)
    {
        foreach (var action in controller.Actions)
        {
            foreach (var selector in action.Selectors)
            {
                if (selector.ActionConstraints.OfType<HttpMethodActionConstraint>().Any())
                    continue;

                if (selector.EndpointMetadata.OfType<IHttpMethodMetadata>().Any())
                    continue;

                // The constraint and the metadata are added as a pair so the action constraint and
                // the endpoint metadata report the same verb.
                selector.ActionConstraints.Add(new HttpMethodActionConstraint([HttpMethods.Post]));
                selector.EndpointMetadata.Add(new HttpMethodMetadata([HttpMethods.Post]));
            }
        }
    }
}
