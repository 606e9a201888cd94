namespace CoffeeShare.Common
{
    /// <summary>
    /// One chunk of a transfer. Transfered counts all bytes so far, this chunk included; the
    /// object is complete when Transfered >= Count, so a default instance means "done, 0 bytes".
    /// ErrrCode is the MTP response code of a failure.
    /// </summary>
    public class DataProgress
    {
        public byte[] Data;
        public int Offset;
        public int Length;
        public ulong Transfered;
        public ulong Count;
        public bool Cancled;
        public int ErrrCode;
    }

    /// <summary>Takes the chunks of an incoming transfer.</summary>
    public interface IDataReceiver
    {
        void OnDataReceived(DataProgress progress);
    }

    /// <summary>Gives the bytes of an outgoing transfer; Read returns 0 at the end.</summary>
    public interface IDataReader
    {
        int Read(byte[] buf, int offset, int count);

        ulong GetLength();

        void OnDataReaded(DataProgress progress);
    }
}
