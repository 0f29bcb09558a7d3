/*
 * Builds and runs the Store API host. It registers store services, FreeSql, AddStoreHubTokenAuth,
 * Hangfire, a route prefix convention, and API versioning with one OpenAPI document per version.
 * It then adds authentication, authorization, UseStore, the 415 middleware and Hangfire in that
 * order, and maps controllers.
 */
using Asp.Versioning;
using MAX.Framework.Commons;
using MAX.Framework.Conventions;
using MAX.Framework.DependencyInjection;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);

builder.AddStore();
builder.Services.AddFreeSqlDB();
builder.Services.AddStoreHubTokenAuth(builder.Configuration);
builder.Services.AddStoreHangfire(builder.Configuration);
builder.Services.Configure<MvcOptions>(options => options.Conventions.Add(new ApiRoutePrefixConvention()));
builder.Services.AddApiVersioning(options =>
    {
        options.DefaultApiVersion = new ApiVersion(1, 0);
        // Requests that name no API version are served as version 1.0.
        options.AssumeDefaultVersionWhenUnspecified = true;
    })
    .AddMvc()
    .AddApiExplorer(options => options.GroupNameFormat = "'v'VVV")
    .AddOpenApi();

var app = builder.Build();

// 认证授权之后是统一状态码中间件（UseStore），其后是 415 包装中间件。
app.UseAuthentication();
app.UseAuthorization();
app.UseStore();
app.UseMiddleware<UnsupportedMediaTypeHandlingMiddleware>();
app.UseStoreHangfire();
app.MapControllers();
app.MapOpenApi().WithDocumentPerVersion();

app.Run();

public partial class Program;
