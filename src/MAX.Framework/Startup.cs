using MAX.Core.DependencyInjection;
using MAX.Core.Interfaces;

namespace MAX.Framework
{
    public class Startup : IStartup
    {
        public int Priority => 5000;

        public void Initialize()
        {
        }

        public void Register(IServiceRegistrar registrar)
        {
        }

        public void Start(IServiceProvider serviceProvider)
        {
        }
    }
}
