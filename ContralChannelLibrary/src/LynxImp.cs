/*
 * Declares LynxImp, a class with no state beyond an empty constructor.
 */
using com.galvorio.lynx.connection;
using com.galvorio.lynx.security;

namespace ContralChannelLibrary
{
    class LynxImp
    {
        public LynxImp()
        {
        }
    }
}
