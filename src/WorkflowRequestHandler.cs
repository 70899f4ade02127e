/*
 * Relays workflow traffic between the message bus and the instrument over the shared
 * TetheredMessenger. Handle tags each incoming workflow request as coming from the PC and
 * publishes it to the instrument. The constructor subscribes listeners for progress, measurement
 * and user-interaction messages from the instrument. Each of these is republished on the bus under
 * a new correlation id, and progress and measurement messages are also acknowledged back to the
 * instrument by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ;
using NanoDropQC.Common.Contracts.InstrumentEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.MessagingExtensions.NetMQ;
using Pegasus.Common.MessagingInterfaces;

namespace NanoDropQC.Backend.Engines.InstrumentEngine
{
    public class WorkflowRequestHandler : IHandle<IWorkflowRequestCommand>
    {
        private readonly IPublishEndpoint _publisher;

        public WorkflowRequestHandler(IPublishEndpoint publisher)
        {
            _publisher = publisher;
            SubscribeProgressAndMeasurementEvents();
        }

        public Task Handle(IWorkflowRequestCommand message)
        {
            // When InputArgs is null it is replaced by a new dictionary, so the flag can always be
            // added in that case.
            if (message.WorkflowRequest != null)
            {
                if (message.WorkflowRequest.InputArgs == null)
                {
                    message.WorkflowRequest.InputArgs = new Dictionary<string, string>();
                }
                // The value is the string "true", not a boolean, because InputArgs maps strings to
                // strings.
                message.WorkflowRequest.InputArgs.Add("IsRequestFromPc", "true");
            }
            TetheredMessenger.Singleton.Publish(message.WorkflowRequest);

            return Task.CompletedTask;
        }

        protected void SubscribeProgressAndMeasurementEvents()
        {
            TetheredMessenger.Singleton.Subscribe(new SimpleListener<WorkflowProgressTO>().Bind(handle: HandleWorkflowProgressTO));
            TetheredMessenger.Singleton.Subscribe(new SimpleListener<MeasurementTO>().Bind(handle: HandleMeasurementTO));
            TetheredMessenger.Singleton.Subscribe(new SimpleListener<WorkflowUserInteractionTO>().Bind(handle: HandleWorkflowUserInteractionTO));
        }

        protected void UnsubscribeProgressAndMeasurementEvents()
        {
            TetheredMessenger.Singleton.Unsubscribe(new SimpleListener<WorkflowProgressTO>().Bind(handle: HandleWorkflowProgressTO));
            TetheredMessenger.Singleton.Unsubscribe(new SimpleListener<MeasurementTO>().Bind(handle: HandleMeasurementTO));
            TetheredMessenger.Singleton.Unsubscribe(new SimpleListener<WorkflowUserInteractionTO>().Bind(handle: HandleWorkflowUserInteractionTO));
        }

        public void HandleWorkflowProgressTO(WorkflowProgressTO progressTO)
        {
            _publisher.Publish<IWorkflowProgressEvent>(new WorkflowProgressEvent()
            {
                CorrelationId = Guid.NewGuid(),
                WorkflowProgress = progressTO
            });
            
            // The ack carries the progress message's Id and is sent after the bus event has been
            // handed to the publisher.
            TetheredMessenger.Singleton.Publish(new WorkflowAck(){Id = progressTO.Id});
        }

        public void HandleMeasurementTO(MeasurementTO measurementTo)
        {
            _publisher.Publish<IMeasurementEvent>(new MeasurementEvent(){CorrelationId = Guid.NewGuid(), Measurement = measurementTo});

            TetheredMessenger.Singleton.Publish(new WorkflowAck(){Id = measurementTo.Id});
        }

        /// <summary>
        /// Unlike progress and measurement messages, user-interaction messages get no WorkflowAck
        /// back to the instrument.
        /// </summary>
        private void HandleWorkflowUserInteractionTO(WorkflowUserInteractionTO interactionTO)
        {
            _publisher.Publish<IWorkflowUserInteractionEvent>(new WorkflowUserInteractionEvent()
            {
                CorrelationId = Guid.NewGuid(),
                WorkflowUserInteraction = interactionTO
            });
        }
    }
}
