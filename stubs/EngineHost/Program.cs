// Stand-in for the backend service that loads engine modules: it hosts the real
// InstrumentEngineModule, writes each event the module publishes to standard output as
// "<TypeName> <json>", and hands each command read from standard input as
// "<CommandInterfaceName> <json>" to the handler that the module registered for it.
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NanoDropQC.Backend.Engines.InstrumentEngine;
using NanoDropQC.Common.Contracts.InstrumentEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.MessagingExtensions.NetMQ;
using Pegasus.Common.MessagingInterfaces;
using Unity;

IUnityContainer container = new UnityContainer();
container.RegisterInstance<IPublishEndpoint>(new ConsolePublishEndpoint());
var module = new InstrumentEngineModule(container);
module.Initialize();
await module.ServiceStarted();

var commandTypes = new[] { typeof(PcServiceHeartbeat), typeof(InstrumentConfigCommand), typeof(WorkflowRequestCommand) };
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        var parts = line.Split(' ', 2);
        var commandType = commandTypes.Single(type => type.GetInterfaces().Any(face => face.Name == parts[0]));
        var handleType = typeof(IHandle<>).MakeGenericType(commandType.GetInterface(parts[0]));
        var registration = container.Registrations.First(entry => handleType.IsAssignableFrom(entry.MappedToType));
        var command = JsonSerializer.Deserialize(parts.Length > 1 ? parts[1] : "", commandType, MessengerNetMQ.JsonOptions);
        await (Task)handleType.GetMethod("Handle").Invoke(container.Resolve(registration.RegisteredType, registration.Name), new[] { command });
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"Cannot take '{line}': {(e.InnerException ?? e).Message}");
    }
}

module.ServiceStopped();

public class ConsolePublishEndpoint : IPublishEndpoint
{
    /// <summary>
    /// This stub ignores the cancellation token and only writes the event to standard output. No
    /// message bus receives it, though IPublishEndpoint is described as publishing to one.
    /// </summary>
    public Task Publish<T>(T message, CancellationToken cancellationToken = default) where T : class
    {
        Console.WriteLine($"{typeof(T).Name} {JsonSerializer.Serialize(message, MessengerNetMQ.JsonOptions)}");
        return Task.CompletedTask;
    }
}

public class PcServiceHeartbeat : IPcServiceHeartbeat
{
    public Guid CorrelationId { get; set; }
}

public class InstrumentConfigCommand : IInstrumentConfigCommand
{
    public InstrumentConfigAction Action { get; set; }
    public Guid CorrelationId { get; set; }
    public InstrumentSettings Settings { get; set; }
}

public class WorkflowRequestCommand : IWorkflowRequestCommand
{
    public WorkflowRequestTO WorkflowRequest { get; set; }
}
