/*
 * Exercises framework pieces directly or through the shared host: the mediator pipeline with its
 * validation and transaction behaviors, the command-line process helper, request validation and
 * property setting, typed claim reading, the media-type middleware, and the order in which startup
 * calls module and startup extension points. AddAccountCommand and its handler drive the pipeline
 * test, and each Send runs in a fresh service scope and hands back the exception instead of
 * throwing it. RecordingPoint subclasses write into one static queue, which the ordering test
 * clears and then compares. Database effects are checked through StoreHost.Scalar against the rows
 * the handler inserts.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security.Claims;
using MAX.Core.DependencyInjection;
using MAX.Core.Interfaces;
using MAX.Core.Mediation;
using MAX.Framework.Commons;
using MAX.Framework.Helpers;
using MAX.Framework.Interfaces;
using MAX.Framework.Mediation;
using MAX.Framework.Security;
using MAX.Framework.Validation;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Store.Tests;

/// <summary>
/// The two attributes put validation and transaction handling around this command's handler; the
/// test expects a refused name to write nothing and a failing handler to leave no row.
/// </summary>
[MediatRBehavior(typeof(ValidationBehavior<,>))]
[MediatRBehavior(typeof(TransactionBehavior<,>))]
public sealed class AddAccountCommand : IRequest<int>, IValidatableRequest
{
    public string UserName { get; init; } = "";
    /// <summary>
    /// Throws only after the insert has run, so an empty table afterwards shows the write was
    /// undone.
    /// </summary>
    public bool FailAfterWrite { get; init; }
    /// <summary>
    /// Makes the handler send a second command from inside its own handling.
    /// </summary>
    public bool Nested { get; init; }
    public void Validate()
    {
        // Whitespace-only names count as empty, so " " is refused with code 1001.
        if (string.IsNullOrWhiteSpace(UserName)) throw new AppException("用户名不能为空", 1001);
    }
}

public sealed class AddAccountHandler(UnitOfWorkExecutionContext context, IMediator mediator)
    : IRequestHandler<AddAccountCommand, int>, ITransientDependency
{
    public async Task<int> Handle(AddAccountCommand request, CancellationToken cancellationToken)
    {
        // rows is the affected-row count of this single insert, 1 on success; the test expects it
        // to be undone when the handler or a nested send fails.
        var rows = context.Orm.Insert(new TokenAccount { UserName = request.UserName, NickName = "mediator" }).ExecuteAffrows();
        // The "-inner" suffix keeps the inner name starting with the outer one, so Accounts counts
        // both rows together.
        if (request.Nested) await mediator.Send(new AddAccountCommand { UserName = request.UserName + "-inner" }, cancellationToken);
        if (request.FailAfterWrite) throw new InvalidOperationException("handler failed");
        return rows;
    }
}

/// <summary>Records the calls that AddStore and UseStore make on the extension points.</summary>
public abstract class RecordingPoint : IModule, IStartup
{
    /// <summary>
    /// Static and shared by every instance and every host built in the run, which is why the
    /// ordering test clears it first.
    /// </summary>
    public static readonly ConcurrentQueue<string> Calls = new();
    public abstract int Priority { get; }
    /// <summary>
    /// Prefixes each call with the concrete type name, e.g. "HighPoint.Start", so the queue shows
    /// which subclass was called.
    /// </summary>
    private void Record(string call) => Calls.Enqueue($"{GetType().Name}.{call}");
    public void AddModule(IHostApplicationBuilder host) => Record(nameof(AddModule));
    public void UseModule(IApplicationBuilder app) => Record(nameof(UseModule));
    public void Initialize() => Record(nameof(Initialize));
    public void Register(IServiceRegistrar registrar) => Record(nameof(Register));
    public void Start(IServiceProvider serviceProvider) => Record(nameof(Start));
}

/// <summary>
/// The two subclasses differ only in Priority; the ordering test expects 20 to act before 10 at
/// each stage.
/// </summary>
public sealed class HighPoint : RecordingPoint { public override int Priority => 20; }
public sealed class LowPoint : RecordingPoint { public override int Priority => 10; }

public sealed class Labelled
{
    [Required] public string? Name { get; set; }
    /// <summary>
    /// Hidden has no validation attribute, so only Name is ever reported by the validator.
    /// </summary>
    [Obsolete] public string? Hidden { get; set; }
}

[Collection("host")]
public class FrameworkTests(SharedHost host)
{
    /// <summary>
    /// Counts user rows whose user_name starts with name, so for a nested command the outer and
    /// "-inner" rows both count; 0 means neither survived.
    /// </summary>
    private static long Accounts(string name) => (long)StoreHost.Scalar("SELECT COUNT(*) FROM norlelor.`user` WHERE user_name LIKE @p0", name + "%")!;

    private async Task<Exception?> Send(AddAccountCommand command)
    {
        // A new scope per call gives each command its own scoped services, such as the
        // unit-of-work context.
        using var scope = host.Services.CreateScope();
        // Returns null on success and the caught exception otherwise, so tests can assert on its
        // type and message.
        try { await scope.ServiceProvider.GetRequiredService<IMediator>().Send(command); return null; }
        catch (Exception error) { return error; }
    }

    [Fact]
    public async Task Attributed_command_is_validated_then_handled_in_one_transaction()
    {
        var name = "m" + GoodsData.NewWord();
        Assert.Null(await Send(new AddAccountCommand { UserName = name }));
        Assert.Equal(1, Accounts(name));

        // A blank name is expected to fail validation with AppException before any handler runs.
        Assert.IsType<AppException>(await Send(new AddAccountCommand { UserName = " " }));
        var failed = "m" + GoodsData.NewWord();
        Assert.Equal("handler failed", (await Send(new AddAccountCommand { UserName = failed, FailAfterWrite = true }))!.Message);
        Assert.Equal(0, Accounts(failed));

        var nested = "m" + GoodsData.NewWord();
        // The nested send is refused, and the count of 0 shows the outer insert made before it was
        // rolled back as well.
        Assert.Contains("不支持嵌套事务命令", (await Send(new AddAccountCommand { UserName = nested, Nested = true }))!.Message);
        Assert.Equal(0, Accounts(nested));
    }

    [Fact]
    public void WinCmdHelper_runs_commands_through_cmd_and_ends_processes()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        // Puts the stubs directory, five levels above the test binaries, first on PATH so the
        // helper's commands resolve there before system programs; ':' is the Unix separator.
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        var result = WinCmdHelper.ExcuteDosCommand("echo hello && echo world", Path.GetTempPath(), isWaitForExit: true);
        Assert.True(result.Success);
        // Both echo lines come back joined by Environment.NewLine, with a trailing one as well.
        Assert.Equal($"hello{Environment.NewLine}world{Environment.NewLine}", result.Data);
        // Output on standard error alone is expected to make the result unsuccessful.
        Assert.False(WinCmdHelper.ExcuteDosCommand("echo oops >&2", Path.GetTempPath(), isWaitForExit: true).Success);
        // Without waiting, a command that fails a moment later is not reported as a success.
        Assert.False(WinCmdHelper.ExcuteDosCommand("sleep 0.3; echo late >&2", Path.GetTempPath()).Success);

        // A copy of sleep under a name and path only this test uses, so no other process is ended.
        var name = $"nap{Environment.ProcessId}";
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        System.IO.File.Copy("/bin/sleep", file);
        // Owner read and execute are enough to start the copy.
        System.IO.File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var sleeper = Process.Start(file, "60");
        // The check matches both process name and full path, so the same name with another path is
        // not found.
        Assert.True(WinCmdHelper.CheckProcessExists(name, file));
        Assert.False(WinCmdHelper.CheckProcessExists(name, "/no/such/sleep"));
        Assert.True(WinCmdHelper.KillProcessExists(name, file));
        // Waits up to five seconds for the killed process to exit.
        Assert.True(sleeper.WaitForExit(5000));
    }

    [Fact]
    public void RequestValidator_and_TrySetProperty_follow_their_rules()
    {
        var model = new Labelled();
        Assert.Throws<ValidationException>(() => RequestValidator.Validate(model));
        Assert.False(RequestValidator.TryValidate(model, out var errors));
        // Only the Required Name is reported.
        Assert.Equal(["Name"], errors.SelectMany(e => e.MemberNames));

        ObjectHelper.TrySetProperty(model, x => x.Name, () => "set");
        // With ObsoleteAttribute passed, the test expects the Obsolete-marked Hidden to be left
        // null while Name above was set.
        ObjectHelper.TrySetProperty(model, x => x.Hidden, () => "set", typeof(ObsoleteAttribute));
        Assert.Equal(("set", (string?)null), (model.Name, model.Hidden));
        Assert.True(RequestValidator.TryValidate(model, out _));
    }

    [Fact]
    public void CurrentUser_reads_typed_claims()
    {
        var id = Guid.NewGuid();
        var identity = new ClaimsIdentity([new Claim("uid", "42"), new Claim("sid", id.ToString())], "test");
        var user = new CurrentUser(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(identity) } });
        // Claim values are strings; GetClaimValue is expected to convert "42" to int and to
        // nullable long, and the sid string to Guid and Guid?.
        Assert.Equal(42, user.GetClaimValue<int>("uid"));
        Assert.Equal(42, user.GetClaimValue<long?>("uid"));
        Assert.Equal(id, user.GetClaimValue<Guid>("sid"));
        Assert.Equal(id, user.GetClaimValue<Guid?>("sid"));
    }

    [Fact]
    public async Task UnsupportedMediaTypeHandlingMiddleware_gives_the_body_back_when_downstream_throws()
    {
        var context = new DefaultHttpContext();
        var body = new MemoryStream();
        context.Response.Body = body;
        var middleware = new UnsupportedMediaTypeHandlingMiddleware(_ => throw new InvalidOperationException("downstream"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => middleware.InvokeAsync(context));
        // The middleware may swap the response body; the original stream must be back even after
        // the downstream exception propagates.
        Assert.Same(body, context.Response.Body);
    }

    [Fact]
    public async Task AddStore_and_UseStore_run_modules_and_startups_in_priority_order()
    {
        // Removes entries left by hosts built earlier in the run.
        RecordingPoint.Calls.Clear();
        await using var fresh = new StoreHost("Development");
        // Reading Services builds and starts the host, which makes the recorded calls.
        _ = fresh.Services;
        // Expected order: AddModule for each module by descending Priority, then Initialize and
        // Register per startup in turn, then Start for each, and UseModule last.
        Assert.Equal([
            "HighPoint.AddModule", "LowPoint.AddModule",
            "HighPoint.Initialize", "HighPoint.Register", "LowPoint.Initialize", "LowPoint.Register",
            "HighPoint.Start", "LowPoint.Start", "HighPoint.UseModule", "LowPoint.UseModule"], RecordingPoint.Calls);
    }
}
