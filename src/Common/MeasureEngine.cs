/*
 * Exchange between the PC service and the engine. A service heartbeat is answered by an ack that
 * carries the same correlation id and tells whether the instrument is connected. The engine also
 * announces connection changes and whether the LC is at its home page.
 */
using System;

namespace Pegasus.Common.Contracts.MeasureEngine
{
    public interface IPcServiceHeartbeat
    {
        Guid CorrelationId { get; }
    }

    public interface IPcServiceHeartbeatAck
    {
        Guid CorrelationId { get; }
        bool IsInstrumentConnected { get; }
    }

    public class PcServiceHeartbeatAck : IPcServiceHeartbeatAck
    {
        public Guid CorrelationId { get; set; }
        public bool IsInstrumentConnected { get; set; }
    }

    public interface ILCStateChangedEvent
    {
        Guid CorrelationId { get; }
        bool IsAtHomePage { get; }
    }

    public class LCStateChangedEvent : ILCStateChangedEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsAtHomePage { get; set; }
    }

    public interface IInstrumentConnectionStateChanged
    {
        Guid CorrelationId { get; }
        bool IsConnected { get; }
    }

    public class InstrumentConnectionStateChanged : IInstrumentConnectionStateChanged
    {
        public Guid CorrelationId { get; set; }
        public bool IsConnected { get; set; }
    }
}
