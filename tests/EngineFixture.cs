using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.MessagingExtensions.NetMQ;
using Pegasus.Common.MessagingInterfaces;
using Unity;
using Xunit;

namespace NanoDropQC.Backend.Engines.InstrumentEngine.Tests
{
    /// <summary>
    /// The module joined as a host joins it, recording what it publishes, with a MessengerNetMQ
    /// on this machine as the instrument, recording what the engine sends it.
    /// </summary>
    public class EngineFixture : IPublishEndpoint, IDisposable
    {
        public readonly List<object> Published = new List<object>();
        public readonly List<object> FromEngine = new List<object>();
        public readonly IUnityContainer Container = new UnityContainer();
        public readonly MessengerNetMQ Instrument = new MessengerNetMQ();
        private readonly InstrumentEngineModule _module;

        public EngineFixture()
        {
            Environment.SetEnvironmentVariable("INSTRUMENT_ENDPOINT", "tcp://127.0.0.1:2020");
            Instrument.Bind("tcp://127.0.0.1:2020");
            Instrument.Connect("tcp://127.0.0.1:32020");
            Instrument.Subscribe(new SimpleListener<HeartbeatTO>().Bind(handle: Record));
            Instrument.Subscribe(new SimpleListener<InstrumentRequestTO>().Bind(handle: Record));
            Instrument.Subscribe(new SimpleListener<WorkflowRequestTO>().Bind(handle: Record));
            Instrument.Subscribe(new SimpleListener<WorkflowAck>().Bind(handle: Record));
            Instrument.RunAsync();

            Container.RegisterInstance<IPublishEndpoint>(this);
            _module = new InstrumentEngineModule(Container);
            // The engine's port is taken while the module starts, so the link runs only if the
            // messenger retries the bind.
            var taken = new TcpListener(IPAddress.Any, 32020);
            taken.Start();
            _module.Initialize();
            _module.ServiceStarted().Wait();
            taken.Stop();
            Wait<HeartbeatTO>(FromEngine, 0, heartbeats => heartbeats.Count > 0);
        }

        public Task Publish<T>(T message, CancellationToken cancellationToken = default) where T : class
        {
            Record(Published, message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Waits, bounded, until the messages of type T recorded in list after its first skip
        /// entries are done, and returns them.
        /// </summary>
        public List<T> Wait<T>(List<object> list, int skip, Func<List<T>, bool> done)
        {
            List<T> found = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                lock (list)
                {
                    return done(found = list.Skip(skip).OfType<T>().ToList());
                }
            }, 20000), $"Waited in vain for {typeof(T).Name}.");
            return found;
        }

        public void Dispose()
        {
            _module.ServiceStopped();
            Instrument.Close();
        }

        private void Record(object message)
        {
            Record(FromEngine, message);
        }

        private static void Record(List<object> list, object message)
        {
            lock (list)
            {
                list.Add(message);
            }
        }
    }
}
