using ContralChannelLibrary;
using Xunit;

namespace MateTrans.Tests.ControlChannel
{
    /// <summary>
    /// Manager's jobs, as the app calls them, against the phone stand-in.
    /// </summary>
    [Collection(PhoneCollection.Name)]
    public class ManagerJobTests
    {
        [Fact]
        public void OpenReachesThePhone()
        {
            using (PhoneRig rig = new PhoneRig())
            {
                rig.Manager.Open(rig.Device);

                Assert.Equal(LYNX_RET_CODE.SUCESS_CODE_NUMBER_OK, rig.Wait(EventCode.OPENCONTROLCHANNEL, ActionStatus.COMPLETED));
            }
        }
    }
}
