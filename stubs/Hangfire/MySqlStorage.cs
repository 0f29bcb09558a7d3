// Stand-in for the Hangfire MySQL storage package (no registry here serves it): a JobStorage with
// the constructor the host calls, handing every storage call on to Hangfire.InMemory.
using Hangfire.InMemory;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.MySql;

public class MySqlStorageOptions
{
    public string TablesPrefix { get; set; } = "";
}

public class MySqlStorage(IFreeSql freeSql, MySqlStorageOptions options) : JobStorage
{
    private readonly InMemoryStorage inner = new();
    public IFreeSql FreeSql { get; } = freeSql;
    public MySqlStorageOptions Options { get; } = options;

    public override IMonitoringApi GetMonitoringApi() => inner.GetMonitoringApi();
    public override IStorageConnection GetConnection() => inner.GetConnection();
    public override bool HasFeature(string featureId) => inner.HasFeature(featureId);
#pragma warning disable CS0618
    public override IEnumerable<IServerComponent> GetComponents() => inner.GetComponents();
#pragma warning restore CS0618
    public override IEnumerable<IStateHandler> GetStateHandlers() => inner.GetStateHandlers();
    public override string ToString() => $"MySqlStorage({Options.TablesPrefix}) -> {inner}";
}
