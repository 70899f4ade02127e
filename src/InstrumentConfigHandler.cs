/*
 * Turns an instrument configuration command from the message bus into an InstrumentRequestTO and
 * forwards it through the injected ITransfer. Handle first stores the command's correlation id in
 * the transfer's CurrentId. It then maps the command action to the matching request type, copying
 * the verification settings only for the settings action. It forwards the request synchronously
 * and returns a completed task.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ;
using NanoDropQC.Common.Contracts.InstrumentEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;

namespace NanoDropQC.Backend.Engines.InstrumentEngine
{
    public class InstrumentConfigHandler : IHandle<IInstrumentConfigCommand>
    {
        private readonly ITransfer _messageTransfer;
        private readonly ILogger _logger;

        public InstrumentConfigHandler(ITransfer messageTransfer)
        {
            _messageTransfer = messageTransfer;
            _logger = CommonLogger.GetCurrent<InstrumentConfigHandler>();
        }

        public Task Handle(IInstrumentConfigCommand message)
        {
            _logger.LogDebug($"Receive IInstrumentConfigCommand message command. Action: {message.Action}.");
            // Set before Forward is called, so CurrentId already holds this command's correlation
            // id when the request goes out.
            _messageTransfer.CurrentId = message.CorrelationId;

            var instrumentRequestTO = new InstrumentRequestTO();
            // An action that matches no case is not rejected: the request is still forwarded, with
            // Action left at its default value.
            switch (message.Action)
            {
                case InstrumentConfigAction.StartVerificationMode:
                    instrumentRequestTO.Action = InstrumentRequestTO.RequestType.StartVerificationMode;
                    break;
                case InstrumentConfigAction.EndVerificationMode:
                    instrumentRequestTO.Action = InstrumentRequestTO.RequestType.EndVerificationMode;
                    break;
                case InstrumentConfigAction.VerificationSettings:
                    instrumentRequestTO.Action = InstrumentRequestTO.RequestType.VerificationSettings;
                    // A settings action without Settings still forwards a VerificationSettings
                    // request, with all five setting fields left at their defaults.
                    if (message.Settings != null)
                    {
                        instrumentRequestTO.ChangeActive = message.Settings.ChangeActive;
                        instrumentRequestTO.CuvetteActive = message.Settings.CuvetteActive;
                        instrumentRequestTO.HeaterOn = message.Settings.HeaterOn;
                        instrumentRequestTO.HeaterTargetTemp = message.Settings.HeaterTargetTemp;
                        instrumentRequestTO.StirrerSpeed = message.Settings.StirrerSpeed;
                    }
                    break;
            }
            _messageTransfer.Forward(instrumentRequestTO);
            
            return Task.CompletedTask;
        }
    }
}
