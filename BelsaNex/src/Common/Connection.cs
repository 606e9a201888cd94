using System;

namespace CoffeeShare.Common
{
    /// <summary>The parts spell Disconnected three ways; all three are the one value.</summary>
    public enum ConnectionState
    {
        Connecting,
        Connected,
        Disconnected,
        DISCONNECTED = Disconnected,
        RDisconnected = Disconnected
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; private set; }
    }
}
