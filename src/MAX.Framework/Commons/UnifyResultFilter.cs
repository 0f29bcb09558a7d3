/*
 * Wraps action results in an ApiResult envelope after the action runs. ApiResultBase values pass
 * through with status 200. Other object results with a 2xx status or no status are wrapped by
 * ApiResult<object>.Ok. Empty and no-content results become ApiResult.Ok(). Non-2xx object results
 * and all other result types are left untouched.
 */
using MAX.Framework.Dtos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace MAX.Framework.Commons;

public class UnifyResultFilter : IActionFilter
{
    public void OnActionExecuted(ActionExecutedContext context)
    {
        if (context.Result is ObjectResult objectResult)
        {
            if (objectResult.Value is ApiResultBase)
            {
                objectResult.StatusCode = StatusCodes.Status200OK;
                // Setting DeclaredType to the runtime type lets formatters serialize the concrete
                // result's own members, not just the declared base type.
                objectResult.DeclaredType = objectResult.Value.GetType();
                return;
            }

            var statusCode = objectResult.StatusCode ?? StatusCodes.Status200OK;
            if (statusCode >= StatusCodes.Status200OK && statusCode < StatusCodes.Status300MultipleChoices)
            {
                objectResult.Value = ApiResult<object>.Ok(objectResult.Value, "操作成功");
                // DeclaredType is cleared so the wrapper's runtime type is used instead of the
                // action's declared return type.
                objectResult.DeclaredType = null;
                objectResult.StatusCode = StatusCodes.Status200OK;
            }

            return;
        }

        if (context.Result is EmptyResult or NoContentResult)
        {
            context.Result = new ObjectResult(ApiResult.Ok())
            {
                StatusCode = StatusCodes.Status200OK
            };
        }
    }

    public void OnActionExecuting(ActionExecutingContext context)
    {
    }
}
