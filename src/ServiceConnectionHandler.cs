/*
 * Passes the instrument connector's state events on to the message bus and answers service
 * heartbeats. The constructor attaches to both connector events before calling SetUp, so the first
 * heartbeat timer tick already has handlers. Connection changes are cached in
 * _currentInstrumentConnectionState, which Handle reports back in each heartbeat acknowledgement.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;

namespace NanoDropQC.Backend.Engines.InstrumentEngine
{
    public class ServiceConnectionHandler : IHandle<IPcServiceHeartbeat>
    {
        /// <summary>
        /// Starts false, so a first report of "disconnected" publishes nothing; only a change to
        /// connected does.
        /// </summary>
        private bool _currentInstrumentConnectionState;
        private readonly ILogger _log;
        private readonly IPublishEndpoint _publisher;

        public ServiceConnectionHandler(IPublishEndpoint publisher, IConnector tetheredConnector)
        {
            _publisher = publisher;
            tetheredConnector.ConnectionStateChanged += OnConnectionStateChanged;
            tetheredConnector.LCStateChanged += OnLCStateChanged;
            tetheredConnector.SetUp();
            _log = CommonLogger.GetCurrent<ServiceConnectionHandler>();
        }

        private void OnLCStateChanged(object sender, StateChangedEventArgs e)
        {
            _log.LogDebug($"Receive LCStateChanged event. IsLCAtHomePage: {e.IsLCAtHomePage}.");

            // Each LC event is published with a new correlation id, unlike the heartbeat ack,
            // which reuses the id of the incoming message.
            _publisher.Publish<ILCStateChangedEvent>(new LCStateChangedEvent()
            {
                CorrelationId = Guid.NewGuid(),
                IsAtHomePage = e.IsLCAtHomePage
            });
        }

        private void OnConnectionStateChanged(object sender, StateChangedEventArgs e)
        {
            _log.LogDebug($"Receive ConnectionStateChanged event. IsInstrumentConnected: {e.IsConnected}.");
            
            if (_currentInstrumentConnectionState != e.IsConnected)
            {
                _currentInstrumentConnectionState = e.IsConnected;

                _publisher.Publish<IInstrumentConnectionStateChanged>(new InstrumentConnectionStateChanged()
                {
                    CorrelationId = Guid.NewGuid(),
                    IsConnected = e.IsConnected
                });
            }
        }

        public async Task Handle(IPcServiceHeartbeat message)
        {
            _log.LogDebug($"Receive PcServiceHeartbeat message. Message Id: {message.CorrelationId}.");

            // The ack reuses the incoming correlation id and reports the cached state instead of
            // querying the connector.
            await _publisher.Publish<IPcServiceHeartbeatAck>(new PcServiceHeartbeatAck()
            {
                CorrelationId = message.CorrelationId,
                IsInstrumentConnected = _currentInstrumentConnectionState
            });
        }
    }
}
