namespace ContralChannelLibrary
{
    /// <summary>
    /// What the app tells the phone about the session: the heartbeat sends PhoneDataUsed.
    /// </summary>
    public class SessionData
    {
        public static SessionData Instance { get; } = new SessionData();

        /// <summary>
        /// Bytes of the phone's mobile data used by this PC.
        /// </summary>
        public ulong PhoneDataUsed { get; set; }
    }
}
