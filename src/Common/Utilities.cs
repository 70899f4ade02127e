using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity;

namespace Pegasus.Common.Utilities
{
    /// <summary>
    /// Hands out console loggers that write to standard error.
    /// </summary>
    public static class CommonLogger
    {
        private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Debug)
            .AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));

        public static ILogger GetCurrent<T>()
        {
            return Factory.CreateLogger<T>();
        }
    }

    /// <summary>
    /// An engine module as the service loads it: the service calls Initialize, ServiceStarted and
    /// ServiceStopped, which run the derived module's parts.
    /// </summary>
    public abstract class BaseEngineModule
    {
        protected BaseEngineModule(IUnityContainer container)
        {
            Container = container;
        }

        protected IUnityContainer Container { get; }

        public abstract string QueueName { get; }

        public void Initialize()
        {
            DerivedInitialize();
        }

        public Task ServiceStarted()
        {
            return DerivedServiceStarted();
        }

        public void ServiceStopped()
        {
            DerivedServiceStopped();
        }

        protected abstract void DerivedInitialize();

        protected abstract Task DerivedServiceStarted();

        protected abstract void DerivedServiceStopped();
    }
}
