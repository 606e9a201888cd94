/*
 * Remembers one Bluetooth device in devices.bin under the local application data folder's
 * MateTrans directory and restores it. Store converts a BluetoothDeviceInfo into a DeviceObject
 * with the 64-bit address and name. It then writes one Base64-encoded line of the form
 * address#name. Read decodes the first line, splits it on '#', and parses the address and optional
 * name. ToDevice then rebuilds a BluetoothDeviceInfo, using the stored name only when the live
 * device reports no name of its own. Failures are logged and give null, or no write.
 */
using System;
using System.IO;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using Util.Core;

namespace ContralChannelLibrary
{

    /// <summary>
    /// Pairs a display name and device type with the library's BluetoothDeviceInfo.
    /// </summary>
    public class BTDeviceInfo
    {
        public string Name;
        public BlueTootheDeviceType DeviceType;
        public BluetoothDeviceInfo DeviceInfo;

        /// <summary>
        /// Compares by Bluetooth address only. It returns false if either side or either DeviceInfo
        /// is null, even when both DeviceInfo values are null.
        /// </summary>
        public bool Equals(BTDeviceInfo d)
        {
            if (d == null || DeviceInfo == null || d.DeviceInfo == null)
            {
                return false;
            }
            return d.DeviceInfo.DeviceAddress == DeviceInfo.DeviceAddress;
        }
    }
    /// <summary>
    /// In-memory form of one stored record; the file itself holds the text line built by Store.
    /// </summary>
    [Serializable]
    internal class DeviceObject
    {
        public string DeviceName { get; set; }
        public long DeviceAddress;
    }

    internal class DeviceDatabase //采用单实例比较好, 此类不是线程安全的
    {
        private const string DB_FILE_NAME = "devices.bin";
        /// <summary>
        /// Static, so the first successful constructor fixes the path for every instance. If
        /// GetFolderPath throws, the path stays empty and the next construction tries again.
        /// </summary>
        private static string DB_PATH = "";
        public DeviceDatabase()
        {
            try
            {
                if (string.IsNullOrEmpty(DB_PATH))
                {
                    DB_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create) + "\\MateTrans";
                    DB_PATH += "\\" + DB_FILE_NAME;
                }
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DeviceDatabase:DeviceDatabase", ex);
            }
        }

        /// <summary>
        /// Stores the address as its Int64 value, so ToDevice can rebuild a BluetoothAddress from
        /// it.
        /// </summary>
        private DeviceObject ToObject(BluetoothDeviceInfo device)
        {
            if (device == null)
            {
                return null;
            }
            try
            {
                return new DeviceObject
                {
                    DeviceName = device.DeviceName,
                    DeviceAddress = device.DeviceAddress.ToInt64()
                };
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DeviceDatabase:ToObject", ex.Message);
                return null;
            }
        }

        private BluetoothDeviceInfo ToDevice(DeviceObject o)
        {
            if (o == null)
            {
                return null;
            }
            try
            {
                // The name, with colons removed, is compared to the address text. When they match,
                // the library is showing the address in place of a name, so a non-empty stored
                // name replaces it.
                BluetoothDeviceInfo device = new BluetoothDeviceInfo(new BluetoothAddress(o.DeviceAddress));
                string bluetoothAddress = device.DeviceAddress.ToString();
                string bluetoothDeviceName = device.DeviceName.Replace(":", "");
                Log.Instance().Info("DeviceDatabase.ToDevice", string.Format("DeviceAddress={0}, DeviceName={1}, o.DeviceName={2}", device.DeviceAddress.ToString(), device.DeviceName, o.DeviceName));
                if (bluetoothDeviceName == bluetoothAddress && !string.IsNullOrEmpty(o.DeviceName))
                {
                    device.DeviceName = o.DeviceName;
                }
                return device;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DeviceDatabase:ToDevice", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the file is missing or the first field is not a long. Any exception
        /// while reading or decoding is caught and also gives null.
        /// </summary>
        public BluetoothDeviceInfo Read()
        {
            DeviceObject t = null;
            try
            {
                if (!File.Exists(DB_PATH))
                {
                    return null;
                }
                FileStream stream = new FileStream(DB_PATH, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader sr = new StreamReader(stream);
                try
                {
                    t = new DeviceObject();
                    // Only the first line is read. For example "123#Phone" gives address 123 and
                    // name Phone, while "123#" or "123" leaves the name null.
                    string[] parts = Base64.DecodeBase64(sr.ReadLine()).Split('#');
                    if (!long.TryParse(parts[0], out t.DeviceAddress))
                    {
                        t = null;
                    }
                    else if ((parts.Length > 1) && !string.IsNullOrEmpty(parts[1]))
                    {
                        t.DeviceName = parts[1];
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance().Error("DeviceDatabase:Deserialize", ex);
                    t = null;
                }
                sr.Close();
                stream.Close();
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DeviceDatabase:Read", ex);
            }
            // ToDevice returns null for a null record, so every failure path above ends as null.
            return ToDevice(t);
        }

        /// <summary>
        /// A null device, or one that cannot be converted, writes nothing.
        /// </summary>
        public void Store(BluetoothDeviceInfo d)
        {
            try
            {
                if (d == null)
                {
                    return;
                }
                DeviceObject t = ToObject(d);
                if (t == null)
                {
                    return;
                }
                var stream = new FileStream(DB_PATH, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                StreamWriter sw = new StreamWriter(stream);
                try
                {
                    // When the name equals the decimal address, only "address#" is written, so
                    // Read leaves the name null.
                    if (t.DeviceAddress.ToString() == t.DeviceName)
                    {
                        sw.WriteLine(Base64.EncodeBase64(string.Format("{0}#", t.DeviceAddress)));
                    }
                    else
                    {
                        sw.WriteLine(Base64.EncodeBase64(string.Format("{0}#{1}", t.DeviceAddress, t.DeviceName)));
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance().Error("DeviceDatabase:Serialize", ex);
                }
                sw.Close();
                stream.Close();
            }
            catch (Exception ex)
            {
                Log.Instance().Error("DeviceDatabase:Store(BluetoothDeviceInfo d)", ex);
            }
        }
    }
}
