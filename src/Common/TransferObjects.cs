/*
 * Bodies that travel over MessengerNetMQ between engine and instrument. Each one is sent as its
 * simple type name plus JSON, with enums written as names, and listeners are matched by that
 * simple name alone.
 */
using System.Collections.Generic;
using Pegasus.Common.Contracts.BaseDefinitions;

namespace Pegasus.Common.Contracts.Instrument.TransferObjects
{
    /// <summary>
    /// Sent in both directions. The engine's heartbeat reports whether the UI runs, and the
    /// instrument's reports its home-page state. The tests expect only heartbeats from the
    /// instrument's own source endpoint to keep the link up.
    /// </summary>
    public class HeartbeatTO
    {
        public string SourceEndpoint { get; set; }
        public bool IsLCAtHomePage { get; set; }
        public bool IsPegasusUiRunning { get; set; }
    }

    public class InstrumentStateTO
    {
        public InstrumentState InstrumentState { get; set; }
    }

    public class InstrumentConfigTO
    {
    }

    public class InstrumentRequestTO
    {
        public enum RequestType
        {
            StartVerificationMode,
            EndVerificationMode,
            VerificationSettings
        }

        public RequestType Action { get; set; }
        public bool ChangeActive { get; set; }
        public bool CuvetteActive { get; set; }
        public bool HeaterOn { get; set; }
        public double HeaterTargetTemp { get; set; }
        public int StirrerSpeed { get; set; }
    }

    public class WorkflowRequestTO
    {
        public Dictionary<string, string> InputArgs { get; set; }
    }

    public class WorkflowProgressTO
    {
        public int Id { get; set; }
    }

    public class MeasurementTO
    {
        public int Id { get; set; }
    }

    public class WorkflowUserInteractionTO
    {
    }

    /// <summary>
    /// The tests expect its Id to repeat the Id of the progress or measurement being acknowledged.
    /// </summary>
    public class WorkflowAck
    {
        public int Id { get; set; }
    }
}
