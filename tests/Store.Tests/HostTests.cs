/*
 * Checks the shared host's routing and reply shapes: plug-in routes are served, unknown paths,
 * malformed or wrongly typed bodies and validation problems all come back wrapped in the unified
 * reply, and the OpenAPI document marks which operations are secured. ProbeController gives the
 * tests a route whose action returns a validation problem.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Store.Framework.Base;

namespace Store.Tests;

/// <summary>A controller that answers a 400 validation problem, as an action may.</summary>
[Route("api/Probe/[action]")]
public sealed class ProbeController : AppControllerBase
{
    [HttpGet]
    public IActionResult Invalid()
    {
        ModelState.AddModelError("name", "名称不能为空");
        // The test expects this 400 problem to be rewritten to code 1001 with the errors placed
        // under data.errors.
        return ValidationProblem(ModelState);
    }
}

[Collection("host")]
public class HostTests(SharedHost host)
{
    [Fact]
    public async Task Start_serves_host_and_plugin_routes()
    {
        var time = await host.Get("/api/CloudGoods/Time");
        Assert.Equal(200, time.GetProperty("code").GetInt32());
        // The Time reply is expected to contain the current year.
        Assert.Contains(DateTime.Now.ToString("yyyy"), time.GetProperty("data").ToString());

        var exists = await host.Get("/api/CloudGoods/IndexExists");
        Assert.Equal(200, exists.GetProperty("code").GetInt32());
        // Only the type of the answer is checked, since other tests create and delete the index.
        Assert.True(exists.GetProperty("data").ValueKind is JsonValueKind.True or JsonValueKind.False);
    }

    [Fact]
    public async Task Unified_replies_wrap_unknown_paths_and_bad_bodies()
    {
        var missing = await host.Get("/api/NoSuchController/NoSuchAction");
        // The 404 arrives in the reply's code field.
        Assert.Equal(404, missing.GetProperty("code").GetInt32());

        var malformed = await host.Send(HttpMethod.Post, "/api/Auth/Login",
            new StringContent("{\"userName\":", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(1001, malformed.GetProperty("code").GetInt32());

        var wrongType = await host.Send(HttpMethod.Post, "/api/Auth/Login",
            new StringContent("userName=a", System.Text.Encoding.UTF8, "text/plain"));
        // The 415 wrapper serializes with default options, so its names stay PascalCase.
        Assert.Equal(1001, wrongType.GetProperty("Code").GetInt32());

        var problem = await host.Get("/api/Probe/Invalid");
        Assert.Equal(1001, problem.GetProperty("code").GetInt32());
        Assert.Equal("名称不能为空", problem.GetProperty("data").GetProperty("errors").GetProperty("name")[0].GetString());
    }

    [Fact]
    public async Task OpenApi_document_shows_bearer_scheme_and_locks()
    {
        var document = await host.CreateClient().GetStringAsync("/openapi/v1.json");
        var root = JsonDocument.Parse(document).RootElement;
        var scheme = root.GetProperty("components").GetProperty("securitySchemes").GetProperty("Bearer");
        Assert.Equal("bearer", scheme.GetProperty("scheme").GetString());
        var paths = root.GetProperty("paths");
        // Me requires the bearer token while Login carries no security requirement.
        Assert.True(paths.GetProperty("/api/Auth/Me").GetProperty("get").TryGetProperty("security", out _));
        Assert.False(paths.GetProperty("/api/Auth/Login").GetProperty("post").TryGetProperty("security", out _));
    }
}
