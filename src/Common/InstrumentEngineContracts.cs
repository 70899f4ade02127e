/*
 * Messages passed between the backend and the instrument engine. Two command interfaces bring
 * configuration and workflow requests in. Each event interface pairs a correlation id with a
 * transfer object from the instrument and has a settable class, so the event can be built and
 * serialized. The config action enum and the settings mirror InstrumentRequestTO's action and
 * fields, and the tests expect each config command to become such a request.
 */
using System;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace NanoDropQC.Common.Contracts.InstrumentEngine
{
    /// <summary>
    /// The tests expect each action to reach the instrument as the RequestType of the same name.
    /// </summary>
    public enum InstrumentConfigAction
    {
        StartVerificationMode,
        EndVerificationMode,
        VerificationSettings
    }

    /// <summary>
    /// A command whose Settings is null is expected to reach the instrument with every flag false
    /// and every number zero.
    /// </summary>
    public class InstrumentSettings
    {
        public bool ChangeActive { get; set; }
        public bool CuvetteActive { get; set; }
        public bool HeaterOn { get; set; }
        public double HeaterTargetTemp { get; set; }
        public int StirrerSpeed { get; set; }
    }

    public interface IInstrumentConfigCommand
    {
        InstrumentConfigAction Action { get; }
        Guid CorrelationId { get; }
        InstrumentSettings Settings { get; }
    }

    /// <summary>
    /// The tests expect an IsRequestFromPc entry of "true" to be added to InputArgs before the
    /// request reaches the instrument; a null dictionary becomes one that holds only that entry.
    /// </summary>
    public interface IWorkflowRequestCommand
    {
        WorkflowRequestTO WorkflowRequest { get; }
    }

    public enum InstrumentArmStatus
    {
        Up,
        Down
    }

    public interface IInstrumentArmStatusChangedEvent
    {
        InstrumentArmStatus InstrumentArmStatus { get; }
        Guid CorrelationId { get; }
    }

    public class InstrumentArmStatusChangedEvent : IInstrumentArmStatusChangedEvent
    {
        public InstrumentArmStatus InstrumentArmStatus { get; set; }
        public Guid CorrelationId { get; set; }
    }

    public interface IInstrumentConfigEvent
    {
        InstrumentConfigTO Config { get; }
        Guid CorrelationId { get; }
    }

    public class InstrumentConfigEvent : IInstrumentConfigEvent
    {
        public InstrumentConfigTO Config { get; set; }
        public Guid CorrelationId { get; set; }
    }

    /// <summary>
    /// The tests expect progress and measurements to be acked to the instrument with their Id,
    /// while user interactions are only published.
    /// </summary>
    public interface IWorkflowProgressEvent
    {
        Guid CorrelationId { get; }
        WorkflowProgressTO WorkflowProgress { get; }
    }

    public class WorkflowProgressEvent : IWorkflowProgressEvent
    {
        public Guid CorrelationId { get; set; }
        public WorkflowProgressTO WorkflowProgress { get; set; }
    }

    public interface IMeasurementEvent
    {
        Guid CorrelationId { get; }
        MeasurementTO Measurement { get; }
    }

    public class MeasurementEvent : IMeasurementEvent
    {
        public Guid CorrelationId { get; set; }
        public MeasurementTO Measurement { get; set; }
    }

    public interface IWorkflowUserInteractionEvent
    {
        Guid CorrelationId { get; }
        WorkflowUserInteractionTO WorkflowUserInteraction { get; }
    }

    public class WorkflowUserInteractionEvent : IWorkflowUserInteractionEvent
    {
        public Guid CorrelationId { get; set; }
        public WorkflowUserInteractionTO WorkflowUserInteraction { get; set; }
    }
}
