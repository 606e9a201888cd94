/*
 * Drives Manager through the calls the app makes, each test against a fresh PhoneRig that starts
 * the phone process, points MATETRANS_BT_DEVICES at its lynx endpoint and records every Manager
 * event. Results are read with rig.Wait, which removes the first matching event and returns its
 * parameter, so repeated waits for the same code and status step through successive events. Most
 * tests open the channel with rig.Connect before the step under test. A separate load context
 * reloads the library to check what a Manager finds at the next start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ContralChannelLibrary;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BelsaNex.Storage;
using Xunit;

namespace MateTrans.Tests.ControlChannel
{
    /// <summary>
    /// Manager's jobs, called as the app (ConnectManagers) calls them, against the phone stand-in.
    /// </summary>
    [Collection(PhoneCollection.Name)]
    public class ManagerJobTests
    {
        /// <summary>
        /// The devices page reads the SCAN events as start (ScanSuccess, an empty list), results, then end (null).
        /// </summary>
        [Fact]
        public void ScanFindsThePhone()
        {
            // Disposing the rig closes its Manager, kills the phone process and deletes the Wi-Fi
            // folder.
            using (PhoneRig rig = new PhoneRig())
            {
                rig.Manager.Scan(true);

                rig.Wait(EventCode.SCAN, ActionStatus.ScanSuccess);
                List<BTDeviceInfo> found = (List<BTDeviceInfo>)rig.Wait(EventCode.SCAN, ActionStatus.ScanSuccessWithEnabledData);
                // The phone must appear under the name given to the phone process, typed as a
                // phone, and equal to the rig's device built from the same MAC.
                Assert.Contains(found, d => d.Name == "Mate" && d.DeviceType == BlueTootheDeviceType.PHONE && d.Equals(rig.Device));
                Assert.Null(rig.Wait(EventCode.SCAN, ActionStatus.ScanSuccessWithEnabledData));
                // With start, results and end taken, no SCAN event may remain, so the scan raises
                // exactly these three.
                Assert.DoesNotContain(rig.Events, e => e.Code == EventCode.SCAN);
            }
        }

        /// <summary>
        /// The libraries loaded afresh, as at the next start of the app, with the same data.
        /// </summary>
        private class NextStart : AssemblyLoadContext
        {
            /// <summary>
            /// Resolves each requested assembly from the test output folder into this context, so
            /// the library and its dependencies are fresh copies; returning null for anything not
            /// found there leaves it to the default context.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        [Fact]
        public void PhoneConnectedBeforeIsTheAutoConnectDeviceAtTheNextStart()
        {
            using (PhoneRig rig = new PhoneRig())
            {
                // Connecting first leaves the stored record the reloaded Manager has to find.
                rig.Connect();

                // The Manager type from the new context is not the one compiled into this test, so
                // the instance is used through dynamic.
                dynamic manager = new NextStart().LoadFromAssemblyName(typeof(Manager).Assembly.GetName()).CreateInstance(typeof(Manager).FullName);
                dynamic device = manager.GetCanAutoConnectedDevice();
                // The auto-connect device must carry the MAC of the phone connected through the
                // first Manager.
                Assert.Equal(PhoneRig.Mac, device.DeviceInfo.DeviceAddress.ToString());
            }
        }

        [Fact]
        public async Task OpenReachesThePhoneAndLearnsItsState()
        {
            using (PhoneRig rig = new PhoneRig("--version", "2.3.9"))
            {
                rig.Manager.Open(rig.Device);

                // The open's COMPLETED event carries the lynx success code.
                Assert.Equal(LYNX_RET_CODE.SUCESS_CODE_NUMBER_OK, rig.Wait(EventCode.OPENCONTROLCHANNEL, ActionStatus.COMPLETED));
                Assert.Equal("Mate", rig.Manager.GetConnectedDeviceInfo().Name);
                Assert.Equal(PhoneRig.Mac, rig.Manager.GetRemoteMac());
                Assert.False(rig.Manager.IsRemoteHotspot());
                // With the phone reporting 2.3.9, 2.3.1 is expected to match and 2.4 not.
                Assert.True(rig.Manager.IsVersionMatch(new Version(2, 3, 1)));
                Assert.False(rig.Manager.IsVersionMatch(new Version(2, 4)));
                Assert.True(await rig.Manager.IsSameWlan());
                // After a successful open the phone also becomes the auto-connect device in this
                // process.
                Assert.True(rig.Device.Equals(rig.Manager.GetCanAutoConnectedDevice()));
            }
        }

        /// <summary>
        /// The open pairs the unpaired phone; a pairing asked afterwards for another device in range is not confirmed.
        /// </summary>
        [Fact]
        public void PairingAtOpenConfirmsNoLaterRequest()
        {
            using (PhoneRig rig = new PhoneRig())
            {
                // Removing the pairing first makes the open do the pairing, checked afterwards
                // through Authenticated.
                Manager.RemoveDevice(rig.Device);
                rig.Connect();
                Assert.True(rig.Device.DeviceInfo.Authenticated);
                // A second device joins the simulated range only after the open, and its pair
                // request must then be refused.
                Environment.SetEnvironmentVariable("MATETRANS_BT_DEVICES", Environment.GetEnvironmentVariable("MATETRANS_BT_DEVICES") + ";Other=B1B2C3D4E5F6@127.0.0.1:1");

                Assert.False(InTheHand.Net.Bluetooth.BluetoothSecurity.PairRequest(new InTheHand.Net.BluetoothAddress(0xB1B2C3D4E5F6), null));
            }
        }

        [Fact]
        public async Task FileShareBringsAddressSessionAndKeyThatOpenTheMtpSession()
        {
            // The phone serves this folder; it is deleted only after the rig is disposed and the
            // phone process has stopped.
            string folder = Directory.CreateTempSubdirectory("matetrans-share").FullName;
            using (PhoneRig rig = new PhoneRig("--folder", folder))
            {
                rig.Connect();

                rig.Manager.OpenFileShare(true);

                // The file-share event for an open share carries true.
                Assert.Equal(true, rig.Wait(EventCode.FILESHARESTATUS, ActionStatus.COMPLETED));
                Assert.Equal("127.0.0.1", rig.Manager.RemoteIP);
                Assert.Equal(16, rig.Manager.EncryptKey.Length);
                // One key object serves both directions.
                Assert.Same(rig.Manager.EncryptKey, rig.Manager.DecryptKey);
                // As FileShareManager.OpenNew hands them on.
                CoffeeDevice device = new CoffeeDevice();
                // Both remote ports are passed in this order, with the session and key learned
                // over the control channel, and the MTP session must open with them.
                Assert.True(await device.OpenAsyncNew(rig.Manager.RemoteIP, new List<int> { rig.Manager.RemotePort, rig.Manager.RemotePort1 },
                    rig.Manager.SessionID, true, rig.Manager.EncryptKey, rig.Manager.DecryptKey, rig.Manager.GetRemoteMac(), false));
                device.Close();
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The app's order: open, same-network check, file share, then the detector (which reuses the check's
        /// connection to the test port).
        /// </summary>
        [Fact]
        public async Task SessionLivesWhileThePhoneAnswersAndEndsWhenItGoes()
        {
            // The heartbeat argument goes to the phone process; the detector must see it answer
            // through the whole 11-second wait.
            using (PhoneRig rig = new PhoneRig("--heartbeat", "1"))
            {
                rig.Connect();
                Assert.True(await rig.Manager.IsSameWlan());
                rig.Manager.OpenFileShare(false);
                rig.Wait(EventCode.FILESHARESTATUS, ActionStatus.COMPLETED);

                rig.Manager.StartSessionDetector();
                // Eleven seconds with the phone alive must raise no channel status event.
                Thread.Sleep(11000);
                Assert.DoesNotContain(rig.Events, e => e.Code == EventCode.CONTROLCHANNELSTATUS);
                rig.KillPhone();

                // Once the process is killed, the detector must report ERROR with UNKNOWN within
                // the default 10 seconds.
                Assert.Equal(ChannelFailedCode.UNKNOWN, rig.Wait(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task CloseTellsThePhoneAndEndsTheLinkThenReOpenReturns(bool noProtect)
        {
            using (PhoneRig rig = new PhoneRig())
            {
                rig.Connect();

                // Both close paths must tell the phone to turn the file share off and end the
                // Bluetooth connection within 5 seconds; ReOpen then restores the channel without
                // being given the device.
                if (noProtect) rig.Manager.CloseNoProtect(); else await rig.Manager.Close();

                rig.WaitPhoneSays("fileshare off");
                Assert.True(SpinWait.SpinUntil(() => !rig.Device.DeviceInfo.Connected, 5000));
                rig.Manager.ReOpen();
                rig.Wait(EventCode.OPENCONTROLCHANNEL, ActionStatus.COMPLETED);
            }
        }

        [Theory]
        [InlineData("MATETRANS_BT_RADIO", "off", ChannelFailedCode.BT_DISABLED)]
        [InlineData("MATETRANS_WIFI_DIR", null, ChannelFailedCode.WIFI_DISABLED)]
        public void OpenReportsARadioThatIsOff(string setting, string value, ChannelFailedCode code)
        {
            using (PhoneRig rig = new PhoneRig())
            {
                // Overrides a setting the rig has just made; each PhoneRig constructor sets the
                // Wi-Fi folder and clears the radio variable again, so the change does not reach
                // later rigs.
                Environment.SetEnvironmentVariable(setting, value);
                Manager manager = new Manager();
                // A second Manager, created after the change, reports through the rig's recorder.
                manager.Register(rig.OnNotify);

                manager.Open(rig.Device);

                Assert.Equal(code, rig.Wait(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR));
            }
        }

        /// <summary>
        /// A phone that refuses the link is not asked again; one that is gone (nothing listens) is tried three times.
        /// </summary>
        [Theory]
        [InlineData(true, 100011)]
        [InlineData(false, 100001)]
        public void OpenReportsAPhoneThatRefusesOrIsGone(bool refuse, int reason)
        {
            using (PhoneRig rig = refuse ? new PhoneRig("--refuse") : new PhoneRig())
            {
                // Killing the phone process leaves nothing listening at the lynx endpoint.
                if (!refuse) rig.KillPhone();

                rig.Manager.Open(rig.Device);

                // The error event's parameter must be the reason code given in the row.
                Assert.Equal(reason, rig.Wait(EventCode.OPENCONTROLCHANNEL, ActionStatus.ERROR));
            }
        }
    }
}
