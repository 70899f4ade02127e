/*
 * Bridges instrument messages arriving on the tethered messenger to events on the publish
 * endpoint, and sends requests in the other direction. The constructor subscribes two handlers:
 * instrument state messages become arm up or down events, and configuration messages become
 * configuration events. Forward publishes any request onto the tethered messenger. CurrentId is
 * read when a configuration message arrives, so it must be set beforehand for that event to carry
 * the intended correlation id.
 */
using Microsoft.Extensions.Logging;
using NanoDropQC.Common.Contracts.InstrumentEngine;
using Pegasus.Common.Contracts.BaseDefinitions;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Contracts.MeasureEngine;
using Pegasus.Common.MessagingExtensions.NetMQ;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;
using System;

namespace NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ
{
    public class TransferNetMQ : ITransfer
	{
        private readonly IPublishEndpoint _publisher;
        private readonly TetheredMessenger _tetheredMessenger;
        private ILogger _logger;

        public TransferNetMQ(IPublishEndpoint publisher)
        {
            _publisher = publisher;
            _tetheredMessenger = TetheredMessenger.Singleton;
            _logger = CommonLogger.GetCurrent<TransferNetMQ>();

            // Subscribing in the constructor means each instance created adds its own pair of
            // handlers.
            _tetheredMessenger.Subscribe(new SimpleListener<InstrumentStateTO>().Bind(HandleInstrumentStateTO));
            _tetheredMessenger.Subscribe(new SimpleListener<InstrumentConfigTO>().Bind(HandleInstrumentConfigTO));
        }

        public Guid CurrentId { get; set; }

        private void HandleInstrumentStateTO(InstrumentStateTO instrumentStateTO)
        {
            // Only Arm and Measuring publish an event: Arm maps to Up and Measuring maps to Down,
            // while every other state is ignored.
            if (instrumentStateTO.InstrumentState == InstrumentState.Arm)
            {
                _logger.LogInformation("Detect instrument arm status changed, arm is up.");
                // Arm events use an empty correlation id, unlike configuration events, which take
                // CurrentId.
                _publisher.Publish<IInstrumentArmStatusChangedEvent>(new InstrumentArmStatusChangedEvent
                {
                    InstrumentArmStatus = InstrumentArmStatus.Up,
                    CorrelationId = Guid.Empty
                });
            }
            else if (instrumentStateTO.InstrumentState == InstrumentState.Measuring)
            {
                _logger.LogInformation("Detect instrument arm status changed, arm is down.");
                _publisher.Publish<IInstrumentArmStatusChangedEvent>(new InstrumentArmStatusChangedEvent
                {
                    InstrumentArmStatus = InstrumentArmStatus.Down,
                    CorrelationId = Guid.Empty
                });

            }
        }

        private void HandleInstrumentConfigTO(InstrumentConfigTO instrumentConfigTO)
        {
            _logger.LogInformation("Receive instrument configuration TO message from instrument.");
            _publisher.Publish<IInstrumentConfigEvent>(new InstrumentConfigEvent
            {
                Config = instrumentConfigTO,
                CorrelationId = CurrentId
            });
        }

        /// <summary>
        /// The request is passed on unchanged, and its static type T is used as the publish type.
        /// </summary>
        public void Forward<T>(T request) where T : class
        {
            _tetheredMessenger.Publish<T>(request);
        }
    }
}
