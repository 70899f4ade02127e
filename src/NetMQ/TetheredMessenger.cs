/*
 * Holds one process-wide NetMQ messenger that binds a local listening port, connects to the
 * instrument and carries publish and subscribe traffic for the engine. The constructor starts
 * connecting straight away through RunAsync. When that fails, a retry timer keeps calling RunAsync
 * until it succeeds or the retry limit is reached. Close stops retrying and releases the
 * messenger; a later RunAsync then creates a new one because the field is null.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Pegasus.Common.MessagingExtensions.NetMQ;
using Pegasus.Common.Utilities;

namespace NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ
{
    public class TetheredMessenger
    {
        private const string ComputerEndPoint = "tcp://*:32020";
        /// <summary>
        /// When the INSTRUMENT_ENDPOINT environment variable is set, it replaces the default
        /// instrument endpoint; it is read once, when the type is first used.
        /// </summary>
        private static readonly string InstrumentEndPoint = Environment.GetEnvironmentVariable("INSTRUMENT_ENDPOINT") ?? "tcp://169.254.153.1:2020";

        private const int MaxRetries = 1000;
        /// <summary>
        /// Counts retries over the messenger's lifetime; a success does not reset it, so all
        /// failures share the MaxRetries budget.
        /// </summary>
        private int _retries;

        /// <summary>
        /// Created lazily on first access, and its constructor already starts the connection
        /// attempt.
        /// </summary>
        public static TetheredMessenger Singleton => _singleton ?? (_singleton = new TetheredMessenger());

        private MessengerNetMQ _messengerNetMQ;
        private Timer _retryTimer;
        private ILogger _logger;
        private static TetheredMessenger _singleton;

        public TetheredMessenger()
        {
            _messengerNetMQ = new MessengerNetMQ();
            _logger = CommonLogger.GetCurrent<TetheredMessenger>();
            RunAsync();
        }

        public void Subscribe(ISimpleListener simpleListener)
        {
            _messengerNetMQ.Subscribe(simpleListener);
        }

        public void Unsubscribe(ISimpleListener simpleListener)
        {
            _messengerNetMQ.Unsubscribe(simpleListener);
        }

        /// <summary>
        /// Publish failures are logged and swallowed, so callers such as the heartbeat timer and
        /// workflow handlers keep running while the instrument is unreachable.
        /// </summary>
        public void Publish<T>(T message)
        {
            try
            {
                _messengerNetMQ.Publish(message);
                _logger.LogTrace($"Publish message {message} to instrument.");
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to publish {Message} to instrument. ", e.Message);
            }
        }

        public void RunAsync()
        {
            try
            {
                if (_messengerNetMQ == null)
                {
                    _messengerNetMQ = new MessengerNetMQ();
                }

                _logger.LogDebug($"Listen incoming connection on port {ComputerEndPoint}.");
                _messengerNetMQ.Bind(ComputerEndPoint);
                _logger.LogDebug($"Try to establish connection with instrument on remote target port {InstrumentEndPoint}.");
                _messengerNetMQ.Connect(InstrumentEndPoint);
                _messengerNetMQ.RunAsync();
                // Reached only after Bind, Connect and RunAsync all succeed, and it cancels any
                // pending retries.
                StopTimer();
            }
            catch (Exception e)
            {
                _logger.LogError("The NetMQ connection between computer and instrument is NOT established. Error: {Message}", GetExceptionalMessage(e));
                StartToRetry();
            }
        }

        public void Close()
        {
            _logger.LogDebug("Explicitly close tethered messenger and dispose all unmanaged network resources underlying.");
            StopTimer();
            if (_messengerNetMQ != null)
            {
                try
                {
                    _messengerNetMQ.Close();
                    _messengerNetMQ = null;
                }
                catch (Exception e)
                {
                    _logger.LogError("Error occured when closing messenger. Error: {Message}", GetExceptionalMessage(e));
                }
            }
        }

        private string GetExceptionalMessage(Exception e)
        {
            // Example: a message "refused" with no inner exception yields "refused; ".
            return e.Message + "; " + e.InnerException?.Message;
        }

        private void StartToRetry()
        {
            if (_retryTimer == null)
            {
                // The first retry fires after MaxRetries, here 1000 ms, and then every 3000 ms. A
                // timer that already exists is left running, so repeated failures do not stack
                // timers.
                _retryTimer = new Timer(OnRetryToRun, null, MaxRetries, 3000);
            }
        }

        private void StopTimer()
        {
            if (_retryTimer != null)
            {
                _retryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _retryTimer.Dispose();
                _retryTimer = null;
            }
        }

        private void OnRetryToRun(object state)
        {
            if (_retries < MaxRetries)
            {
                _logger.LogDebug("We try to establish NetMQ connection between computer and instrument again.");
                _retries++;
                RunAsync();
            }
            else
            {
                StopTimer();
            }
        }
    }
}
