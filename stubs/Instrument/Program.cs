// Stand-in for the instrument on the tethered link: it binds the instrument endpoint on this
// machine, connects to the engine, prints each message the engine sends as "<TypeName> <json>"
// and sends each transfer object typed on standard input as "<TypeName> <json>".
using System;
using System.Text.Json;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.MessagingExtensions.NetMQ;

void Print<T>(T message) => Console.WriteLine($"{typeof(T).Name} {JsonSerializer.Serialize(message, MessengerNetMQ.JsonOptions)}");

var messenger = new MessengerNetMQ();
messenger.Bind(Environment.GetEnvironmentVariable("INSTRUMENT_ENDPOINT") ?? "tcp://127.0.0.1:2020");
messenger.Connect("tcp://127.0.0.1:32020");
messenger.Subscribe(new SimpleListener<HeartbeatTO>().Bind(handle: Print));
messenger.Subscribe(new SimpleListener<InstrumentRequestTO>().Bind(handle: Print));
messenger.Subscribe(new SimpleListener<WorkflowRequestTO>().Bind(handle: Print));
messenger.Subscribe(new SimpleListener<WorkflowAck>().Bind(handle: Print));
messenger.RunAsync();

string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        var parts = line.Split(' ', 2);
        var type = typeof(HeartbeatTO).Assembly.GetType($"{typeof(HeartbeatTO).Namespace}.{parts[0]}", true);
        messenger.Publish(JsonSerializer.Deserialize(parts.Length > 1 ? parts[1] : "", type, MessengerNetMQ.JsonOptions));
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"Cannot send '{line}': {e.Message}");
    }
}

messenger.Close();
