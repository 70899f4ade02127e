/*
 * Defines forwarding requests, alongside a settable current id for correlation.
 */
using System;

namespace NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ
{
    public interface ITransfer
    {
        Guid CurrentId { get; set; }

        void Forward<T>(T request) where T : class;
    }
}
