using System.Threading;
using System.Threading.Tasks;

namespace Pegasus.Common.MessagingInterfaces
{
    /// <summary>
    /// Handles one kind of message delivered by the message bus.
    /// </summary>
    public interface IHandle<T>
    {
        Task Handle(T message);
    }

    /// <summary>
    /// Publishes events to the message bus.
    /// </summary>
    public interface IPublishEndpoint
    {
        Task Publish<T>(T message, CancellationToken cancellationToken = default) where T : class;
    }
}
