/*
 * Holds a current state object and offers scan, connect, disconnect and transition operations;
 * Scan returns a new empty list and the others have empty bodies.
 */
using System.Collections.Generic;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace ContralChannelLibrary
{
    class Fsm
    {
        private IState _state;

        public List<string> Scan()
        {
            var dev = new List<string>();
            return dev;
        }

        public void Connect(int idx)
        {

        }

        public void Disconnect()
        {

        }

        public void Transition()
        {

        }
    }
}
