/*
 * Registers the engine's NetMQ connector, its transfer and three message handlers in the Unity
 * container, and closes the shared tethered messenger when the service stops.
 */
using System.Threading.Tasks;
using NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;
using Unity;

namespace NanoDropQC.Backend.Engines.InstrumentEngine
{
    public class InstrumentEngineModule : BaseEngineModule
    {
        public InstrumentEngineModule(IUnityContainer container) : base(container)
        {
        }

        protected override void DerivedServiceStopped()
        {
            TetheredMessenger.Singleton.Close();
        }

        protected override void DerivedInitialize()
        {
            // Each type is resolved once and registered as an instance, so later resolves share
            // it. IConnector and ITransfer are registered first because ServiceConnectionHandler
            // and InstrumentConfigHandler take them as constructor arguments.
            Container.RegisterInstance<IConnector>(Container.Resolve<ConnectorNetMQ>());
            Container.RegisterInstance<ITransfer>(Container.Resolve<TransferNetMQ>());
            Container.RegisterInstance(Container.Resolve<ServiceConnectionHandler>());
            Container.RegisterInstance(Container.Resolve<InstrumentConfigHandler>());
            Container.RegisterInstance(Container.Resolve<WorkflowRequestHandler>());
        }

        protected override Task DerivedServiceStarted()
        {
            return Task.CompletedTask;
        }

        public override string QueueName => "instrument-engine";
    }
}
