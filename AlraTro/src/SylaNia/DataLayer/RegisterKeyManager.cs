/*
 * Exposes a lazily created RegisterKeyManager through Instance, which calls CreateInstance on
 * first read and then returns the stored object. CreateRegKey has an empty body.
 */
using CoffeeShare.Common;
using BelsaNex.Storage;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace SylaNia.DataLayer
{
    public class RegisterKeyManager
    {
        private static RegisterKeyManager instance = null;

        private RegisterKeyManager()
        {

        }
        public RegisterKeyManager Instance
        {
            get
            {
                // The field is static, so every read of Instance after the first returns the same
                // object.
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }
        public void CreateInstance()
        {
            instance = new RegisterKeyManager();
        }

        public void CreateRegKey()
        {
        }

    }
}
