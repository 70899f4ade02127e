/*
 * Defines a connector that raises connection and LC state-change events once set up.
 */
namespace NanoDropQC.Backend.Engines.InstrumentEngine.NetMQ
{
    public interface IConnector
    {
        event System.EventHandler<StateChangedEventArgs> ConnectionStateChanged;

        event System.EventHandler<StateChangedEventArgs> LCStateChanged;

        void SetUp();
    }
}
