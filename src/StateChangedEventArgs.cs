/*
 * Immutable event arguments that carry a connection flag and whether the LC is at its home page.
 */
using System;

namespace NanoDropQC.Backend.Engines.InstrumentEngine
{
    public class StateChangedEventArgs: EventArgs
    {
        /// <summary>
        /// Used for connection events, and IsLCAtHomePage defaults to true.
        /// </summary>
        public StateChangedEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
            IsLCAtHomePage = true;
        }

        public StateChangedEventArgs(bool isConnected, bool isLCAtHomePage)
        {
            IsConnected = isConnected;
            IsLCAtHomePage = isLCAtHomePage;
        }

        public bool IsConnected { get; }
        public bool IsLCAtHomePage { get; }
    }
}
