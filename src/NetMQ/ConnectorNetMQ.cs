/*
 * Tracks the link to the instrument through heartbeats exchanged over the shared
 * TetheredMessenger. The constructor subscribes to incoming HeartbeatTO messages. SetUp starts a
 * timer that publishes this computer's heartbeat every 3 s and checks whether the instrument's
 * last heartbeat is older than 10 s. Incoming heartbeats and the timer share
 * _currentConnectionState and _heartBeatTimeUpdated, and ConnectionStateChanged is raised only
 * when that state flips. Heartbeats also report whether the instrument's LC is at its home page,
 * which is passed on through LCStateChanged.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.MessagingExtensions.NetMQ;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;

namespace NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ
{
    public class ConnectorNetMQ : NetworkObservation, IConnector
    {
        public event EventHandler<StateChangedEventArgs> ConnectionStateChanged;
        public event EventHandler<StateChangedEventArgs> LCStateChanged;

        private ILogger _logger;
        /// <summary>
        /// Starts true, so an instrument that is already at its home page at the first heartbeat
        /// raises no LCStateChanged event.
        /// </summary>
        private bool _isLCAtHomePage = true;
        private readonly IPublishEndpoint _publisher;
        private readonly TetheredMessenger _tetheredMessenger;
        private Timer _heartBeatTimer;
        private DateTime _heartBeatTimeUpdated;
        private const int HeartBeatTimeoutSeconds = 10;
        private const int HeartBeatInterval = 3000;
        private bool _currentConnectionState;

        public ConnectorNetMQ(IPublishEndpoint publisher)
        {
            _publisher = publisher;
            _tetheredMessenger = TetheredMessenger.Singleton;
            _tetheredMessenger.Subscribe(new SimpleListener<HeartbeatTO>().Bind(handle: HandleHeartbeatTO));
            _logger = CommonLogger.GetCurrent<ConnectorNetMQ>();
        }

        protected override void OnTetheredNetworkInterfaceLost()
        {
            _logger.LogWarning("The tethered network interface is lost. Try to close the current tethered messenger.");
        }

        protected override void OnTetheredNetworkInterfaceFound()
        {
            _logger.LogInformation("Find tethered network interface. Try to restart running the tethered messenger.");
        }

        private void HandleHeartbeatTO(HeartbeatTO heartbeatTO)
        {
            // Only heartbeats whose source equals the same literal used as the default instrument
            // endpoint update the connection; heartbeats from any other source are ignored.
            if (heartbeatTO.SourceEndpoint == "169.254.153.1")
            {
                _heartBeatTimeUpdated = DateTime.Now;
                if (!_currentConnectionState)
                {
                    _currentConnectionState = true;
                    ConnectionStateChanged?.Invoke(this, new StateChangedEventArgs(_currentConnectionState));
                    _logger.LogInformation("The NetMQ connection between computer and instrument is established.");
                }

                // Leaving the home page raises an event on every such heartbeat, while returning
                // to it raises one only when the stored state was away.
                if (!heartbeatTO.IsLCAtHomePage)
                {
                    _isLCAtHomePage = heartbeatTO.IsLCAtHomePage;
                    LCStateChanged?.Invoke(this, new StateChangedEventArgs(true, false));
                }
                else if (!_isLCAtHomePage)
                {
                    _isLCAtHomePage = heartbeatTO.IsLCAtHomePage;
                    LCStateChanged?.Invoke(this, new StateChangedEventArgs(true, true));
                }
            }
        }

        public void SetUp()
        {
            _heartBeatTimeUpdated = DateTime.Now;
            // A due time of 0 runs the first check and heartbeat at once; because
            // _heartBeatTimeUpdated was just set, that first tick cannot report a lost connection.
            _heartBeatTimer = new Timer(OnHeartBeatElapsed, null, 0, HeartBeatInterval);
        }

        private void OnHeartBeatElapsed(object state)
        {
            // Example: with the last heartbeat at t=0 s, the ticks at 3, 6 and 9 s pass. The tick
            // at 12 s finds 0+10 < 12 and reports the link as lost.
            if (_heartBeatTimeUpdated.AddSeconds(HeartBeatTimeoutSeconds) < DateTime.Now)
            {
                if (_currentConnectionState)
                {
                    _currentConnectionState = false;
                    ConnectionStateChanged?.Invoke(this, new StateChangedEventArgs(_currentConnectionState));
                }
            }

            _tetheredMessenger.Publish(new HeartbeatTO()
            {
                SourceEndpoint = "169.254.153.2", IsPegasusUiRunning = IsNanoDropOneUiRunning()
            });
        }

        private static bool IsNanoDropOneUiRunning()
        {
            // Each returned Process is disposed at once; only the number found is used.
            var processes = System.Diagnostics.Process.GetProcessesByName("NanoDropOne");
            foreach (var process in processes)
            {
                process.Dispose();
            }

            return processes.Length != 0;
        }
    }
}
