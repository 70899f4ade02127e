/*
 * Drives the engine end to end through the shared EngineFixture. Commands go straight to handlers
 * resolved from the fixture's container, and instrument traffic is published on the fixture's
 * messenger. Each check waits, bounded, for what the engine publishes to the host or sends to the
 * instrument. The engine's connection and home-page state carry over from test to test, so tests
 * that need a live link first send an instrument heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ;
using NanoDropQC.Common.Contracts.InstrumentEngine;
using Pegasus.Common.Contracts.BaseDefinitions;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.MessagingExtensions.NetMQ;
using Unity;
using Xunit;

namespace NanoDropQC.Backend.Engines.InstrumentEngine.Tests
{
    /// <summary>
    /// xUnit builds one EngineFixture for the whole class and a new instance of this class for each
    /// test, running the tests one at a time. The counts taken in the constructor therefore mark
    /// where each test's messages begin.
    /// </summary>
    public class InstrumentEngineTests : IClassFixture<EngineFixture>
    {
        /// <summary>
        /// The tests treat this source endpoint as the instrument's. Heartbeats from it connect,
        /// while the heartbeats from another endpoint in the disconnect test are expected to let
        /// the link time out.
        /// </summary>
        private static readonly HeartbeatTO InstrumentHeartbeat = new HeartbeatTO { SourceEndpoint = "169.254.153.1", IsLCAtHomePage = true };
        private readonly EngineFixture _engine;
        private readonly int _publishedBefore;
        private readonly int _receivedBefore;

        public InstrumentEngineTests(EngineFixture engine)
        {
            _engine = engine;
            // These reads are locked because the poller thread and the engine add to the lists
            // while the tests read them.
            lock (engine.Published) _publishedBefore = engine.Published.Count;
            lock (engine.FromEngine) _receivedBefore = engine.FromEngine.Count;
        }

        private List<T> Published<T>(Func<List<T>, bool> done) => _engine.Wait(_engine.Published, _publishedBefore, done);

        private List<T> Received<T>(Func<List<T>, bool> done) => _engine.Wait(_engine.FromEngine, _receivedBefore, done);

        private void WaitConnected()
        {
            _engine.Instrument.Publish(InstrumentHeartbeat);
            // No entries are skipped here, so a connection from an earlier test that still stands
            // counts. After the disconnect test, however, the last event is false and a fresh
            // connect is needed.
            _engine.Wait<IInstrumentConnectionStateChanged>(_engine.Published, 0, events => events.LastOrDefault()?.IsConnected == true);
        }

        [Fact]
        public void ComputerHeartbeatTellsWhetherTheUiRuns()
        {
            // This is the first engine heartbeat of the test, sent before the process below
            // starts. It must carry the engine's fixed source endpoint and report the UI as not
            // running.
            var heartbeat = Received<HeartbeatTO>(heartbeats => heartbeats.Count > 0)[0];
            Assert.Equal("169.254.153.2", heartbeat.SourceEndpoint);
            Assert.False(heartbeat.IsPegasusUiRunning);

            // Copies the sleep binary under the name NanoDropOne and runs it for 30 seconds, so a
            // process with that name exists. This needs /bin/sleep to be present.
            var ui = Path.Combine(Directory.CreateTempSubdirectory().FullName, "NanoDropOne");
            File.Copy("/bin/sleep", ui, true);
            using (var process = Process.Start(ui, "30"))
            {
                Received<HeartbeatTO>(heartbeats => heartbeats.Any(h => h.IsPegasusUiRunning));
                process.Kill();
            }
        }

        [Fact]
        public void InstrumentHeartbeatsConnectOnceAndTheirAbsenceDisconnects()
        {
            WaitConnected();
            var connector = _engine.Container.Resolve<IConnector>();
            // Connection changes are recorded into Published, so the bounded wait below sees them
            // alongside the engine's events.
            EventHandler<StateChangedEventArgs> record = (sender, e) => _engine.Publish(e);
            connector.ConnectionStateChanged += record;
            // The link is already up, so this heartbeat must raise no change; the assertion below
            // accepts only the later disconnect.
            _engine.Instrument.Publish(InstrumentHeartbeat);
            // Heartbeats from another source must not keep the connection alive.
            using (new Timer(_ => _engine.Instrument.Publish(new HeartbeatTO { SourceEndpoint = "169.254.153.9" }), null, 0, 500))
            {
                // Waits up to the fixture's 20 seconds for the link to drop while only foreign
                // heartbeats arrive, the first at once and then one every 500 ms.
                var changes = Published<StateChangedEventArgs>(all => all.Any(e => !e.IsConnected));
                connector.ConnectionStateChanged -= record;
                Assert.Equal(new[] { false }, changes.Select(e => e.IsConnected));
                Assert.False(Published<IInstrumentConnectionStateChanged>(events => true).Last().IsConnected);
            }
        }

        [Fact]
        public async Task ServiceHeartbeatIsAnsweredWithTheConnectionState()
        {
            WaitConnected();
            var id = Guid.NewGuid();
            await _engine.Container.Resolve<ServiceConnectionHandler>().Handle(new PcServiceHeartbeat { CorrelationId = id });
            // Exactly one ack is expected, echoing the correlation id and the connection that
            // WaitConnected established.
            var ack = Assert.Single(Published<IPcServiceHeartbeatAck>(acks => acks.Count > 0));
            Assert.Equal(id, ack.CorrelationId);
            Assert.True(ack.IsInstrumentConnected);
        }

        [Fact]
        public void HomePageStateIsPublishedOnEachHeartbeatAwayAndOnceOnReturn()
        {
            // Expected trace: each away heartbeat publishes false, the first at-home heartbeat
            // after being away publishes true, and a repeated at-home heartbeat publishes nothing.
            // That gives false, false, true, false, true.
            foreach (var atHome in new[] { false, false, true, true, false, true })
            {
                _engine.Instrument.Publish(new HeartbeatTO { SourceEndpoint = "169.254.153.1", IsLCAtHomePage = atHome });
            }

            var states = Published<ILCStateChangedEvent>(events => events.Count >= 5 && events.Last().IsAtHomePage);
            Assert.Equal(new[] { false, false, true, false, true }, states.Select(e => e.IsAtHomePage));
        }

        [Fact]
        public async Task ConfigurationCommandsReachTheInstrumentAndItsConfigComesBack()
        {
            var id = Guid.NewGuid();
            var settings = new InstrumentSettings { ChangeActive = true, CuvetteActive = true, HeaterOn = true, HeaterTargetTemp = 37.5, StirrerSpeed = 3 };
            var handler = _engine.Container.Resolve<InstrumentConfigHandler>();
            await handler.Handle(new InstrumentConfigCommand { Action = InstrumentConfigAction.StartVerificationMode });
            await handler.Handle(new InstrumentConfigCommand { Action = InstrumentConfigAction.EndVerificationMode });
            await handler.Handle(new InstrumentConfigCommand { Action = InstrumentConfigAction.VerificationSettings });
            await handler.Handle(new InstrumentConfigCommand { Action = InstrumentConfigAction.VerificationSettings, CorrelationId = id, Settings = settings });

            var requests = Received<InstrumentRequestTO>(sent => sent.Count == 4);
            Assert.Equal(new[] { InstrumentRequestTO.RequestType.StartVerificationMode, InstrumentRequestTO.RequestType.EndVerificationMode, InstrumentRequestTO.RequestType.VerificationSettings, InstrumentRequestTO.RequestType.VerificationSettings }, requests.Select(r => r.Action));
            // Assert.Equivalent checks only the expected object's members, so Action is ignored
            // here. The request from the command without Settings must therefore have every
            // setting false or zero.
            Assert.Equivalent(new InstrumentSettings(), requests[2]);
            Assert.Equivalent(settings, requests[3]);

            _engine.Instrument.Publish(new InstrumentConfigTO());
            // The config the instrument sends next is expected back under the correlation id of
            // the command handled last.
            Published<IInstrumentConfigEvent>(events => events.Any(e => e.CorrelationId == id));
        }

        [Fact]
        public void ArmIsUpOnArmAndDownOnMeasuringOnly()
        {
            // Only 0 and 1 have names in InstrumentState. The string enum converter writes 2 as a
            // number, and that value must raise no arm event.
            foreach (var state in new[] { InstrumentState.Measuring, (InstrumentState)2, InstrumentState.Arm })
            {
                _engine.Instrument.Publish(new InstrumentStateTO { InstrumentState = state });
            }

            var arm = Published<IInstrumentArmStatusChangedEvent>(events => events.Count == 2);
            Assert.Equal(new[] { InstrumentArmStatus.Down, InstrumentArmStatus.Up }, arm.Select(e => e.InstrumentArmStatus));
        }

        [Fact]
        public async Task WorkflowRequestReachesTheInstrumentMarkedAsFromPc()
        {
            var handler = _engine.Container.Resolve<WorkflowRequestHandler>();
            await handler.Handle(new WorkflowRequestCommand { WorkflowRequest = new WorkflowRequestTO { InputArgs = new Dictionary<string, string> { ["Sample"] = "A1" } } });
            await handler.Handle(new WorkflowRequestCommand { WorkflowRequest = new WorkflowRequestTO() });

            var requests = Received<WorkflowRequestTO>(sent => sent.Count == 2);
            Assert.Equal(new Dictionary<string, string> { ["Sample"] = "A1", ["IsRequestFromPc"] = "true" }, requests[0].InputArgs);
            Assert.Equal(new Dictionary<string, string> { ["IsRequestFromPc"] = "true" }, requests[1].InputArgs);
        }

        [Fact]
        public void ProgressAndMeasurementArePublishedAndAckedAndPromptsOnlyPublished()
        {
            // Progress and measurement must be acked to the instrument in order with their own
            // ids, while the user interaction is only published.
            _engine.Instrument.Publish(new WorkflowUserInteractionTO());
            _engine.Instrument.Publish(new WorkflowProgressTO { Id = 1 });
            _engine.Instrument.Publish(new MeasurementTO { Id = 2 });

            Assert.Equal(new[] { 1, 2 }, Received<WorkflowAck>(acks => acks.Count >= 2).Select(a => a.Id));
            // These checks don't wait, so they rely on each event having been published by the
            // time both acks came back.
            Assert.Single(Published<IWorkflowUserInteractionEvent>(events => true));
            Assert.Equal(1, Assert.Single(Published<IWorkflowProgressEvent>(events => true)).WorkflowProgress.Id);
            Assert.Equal(2, Assert.Single(Published<IMeasurementEvent>(events => true)).Measurement.Id);
        }

        [Fact]
        public void MessengerHandsMessagesToTheirTypesListenersUntilUnsubscribed()
        {
            var acks = new List<WorkflowAck>();
            // A second WorkflowAck listener alongside the fixture's, since Dispatch hands each
            // message to every listener of its type.
            var listener = new SimpleListener<WorkflowAck>().Bind(handle: acks.Add);
            _engine.Instrument.Subscribe(listener);
            _engine.Instrument.Publish(new WorkflowProgressTO { Id = 5 });
            // Waits on the fixture's listener. The local listener is called in the same dispatch,
            // after it, because listeners run in subscription order.
            Received<WorkflowAck>(sent => sent.Any(a => a.Id == 5));
            _engine.Instrument.Unsubscribe(listener);
            _engine.Instrument.Publish(new WorkflowProgressTO { Id = 6 });
            // Once Unsubscribe returns, later dispatches take a snapshot of listeners without the
            // local one, so ack 6 reaches only the fixture.
            Received<WorkflowAck>(sent => sent.Any(a => a.Id == 6));

            Assert.Equal(5, Assert.Single(acks).Id);
        }
    }
}
