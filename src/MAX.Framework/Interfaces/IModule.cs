/*
 * Module contract extending IPriority: one hook receives the host builder, the other the
 * application builder.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using MAX.Core.Interfaces;

namespace MAX.Framework.Interfaces
{
    public interface IModule : IPriority
    {
        void AddModule(IHostApplicationBuilder host);
        void UseModule(IApplicationBuilder app);
    }
}
