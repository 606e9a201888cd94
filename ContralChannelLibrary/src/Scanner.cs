using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace ContralChannelLibrary
{
    /// <summary>
    /// Bluetooth discovery for Manager. Scan reports its result as SCAN/COMPLETED through the context, then ends the scan with SCAN/COMPLETED null.
    /// </summary>
    internal class Scanner
    {
        /// <summary>
        /// The RFCOMM service of the phone's control channel (lynx).
        /// </summary>
        public static readonly Guid RalteroControlServiceUuid = new Guid("9edf5b65-6054-4427-9135-e624389a32c4");

        private readonly IContext mContext;

        public Scanner(IContext context)
        {
            mContext = context;
        }

        /// <summary>
        /// Discovery runs synchronously inside Scan, under Manager's gate, so there is nothing left to stop.
        /// </summary>
        public void Stop()
        {
        }

        /// <summary>
        /// bRefresh runs a fresh inquiry; otherwise only the paired and remembered devices are listed.
        /// </summary>
        public void Scan(bool bRefresh, CancellationToken token)
        {
            BluetoothDeviceInfo[] found = new BluetoothClient().DiscoverDevices(255, true, true, bRefresh);
            if (token.IsCancellationRequested)
            {
                return;
            }
            List<BTDeviceInfo> devices = found.Select(ToInfo).ToList();
            mContext.Notify(EventCode.SCAN, ActionStatus.COMPLETED, devices);
            mContext.Notify(EventCode.SCAN, ActionStatus.COMPLETED, null);
        }

        /// <summary>
        /// The last connected device (DeviceDatabase), while it is still paired.
        /// </summary>
        public BTDeviceInfo GetCanAutoConnectedDevice()
        {
            BluetoothDeviceInfo device = new DeviceDatabase().Read();
            return device != null && device.Authenticated ? ToInfo(device) : null;
        }

        public static BlueTootheDeviceType GetBtDeviceType(ClassOfDevice cod)
        {
            switch (cod.MajorDevice)
            {
                case DeviceClass.Phone:
                    return BlueTootheDeviceType.PHONE;
                case DeviceClass.Computer:
                    return BlueTootheDeviceType.COMPUTER;
                default:
                    return BlueTootheDeviceType.UNDEFINED;
            }
        }

        private static BTDeviceInfo ToInfo(BluetoothDeviceInfo d)
        {
            return new BTDeviceInfo { Name = d.DeviceName, DeviceType = GetBtDeviceType(d.ClassOfDevice), DeviceInfo = d };
        }
    }
}
