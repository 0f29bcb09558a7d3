/*
 * Serializes goods and favorites indexing across processes with MySQL named locks, each held on
 * its own connection until the caller disposes the returned object.
 */
using System.Data.Common;
using MAX.Framework.Commons;
using MAX.Framework.Dtos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MAX.Core.DependencyInjection;
using MAX.Plugins;
using MySql.Data.MySqlClient;

namespace Store.Modules.CloudProduct.Services
{
    public class GoodsIndexLock : ISingletonDependency
    {
        private readonly PluginContext _context;
        public GoodsIndexLock([FromKeyedServices("CloudProduct")] PluginContext context) => _context = context;
        public Task<IAsyncDisposable> AcquireAsync() => AcquireAsync("goods-index:");
        public virtual Task<IAsyncDisposable> AcquireFavoritesAsync() => AcquireAsync("favorites-index:");

        private async Task<IAsyncDisposable> AcquireAsync(string prefix)
        {
            // A named lock belongs to the session. Without pooling, disposing the connection
            // really closes that session and releases the lock.
            var settings = new MySqlConnectionStringBuilder(
                _context.Configuration["CloudProductConnection"],
                false) { Pooling = false };
            var connection = new MySqlConnection(settings.ConnectionString);
            // The name is the prefix plus the first 40 of SHA-256's 64 hex digits, for example 12
            // + 40 = 52 characters for goods-index:. This fits MySQL's 64-character limit and
            // differs per database.
            var name = prefix + Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(settings.Database)))[..40];
            try
            {
                await connection.OpenAsync();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT GET_LOCK(@name, 30)";
                // GET_LOCK waits up to 30 seconds, so the command timeout leaves room for the full
                // wait.
                command.CommandTimeout = 35;
                command.Parameters.AddWithValue("@name", name);
                var result = await command.ExecuteScalarAsync();
                if (result is null or DBNull || Convert.ToInt32(result) != 1)
                    throw new AppException("商品索引正在处理，请稍后重试", ResultCode.BusinessError);
                return connection;
            }
            catch
            {
                // This also runs for the busy exception above, so a failed attempt never leaves
                // the connection open.
                await connection.DisposeAsync();
                throw;
            }
        }
    }
}
