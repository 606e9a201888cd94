/*
 * Presents a byte array as an IDataReader for an outgoing transfer. The array is wrapped in a
 * MemoryStream, Read hands out successive slices of it, and GetLength reports the full length
 * fixed at construction. Read returns 0 once everything has been handed out, and OnDataReaded
 * ignores progress reports.
 */
using System.IO;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// 数据发送者的包装类，它包装一个byte数组，使发送一个byte数组看起来像从一个输入流中读取数据
    /// </summary>
    class MtpDataReaderWrapper : Common.IDataReader
    {
        private System.IO.Stream mInputStream;

        private ulong mLength;

        /// <summary>
        /// 使用一个包含要发送数据的byte数组来初始化一个MtpDataReaderWrapper对象
        /// </summary>
        /// <param name="data">包含要发送的数据</param>
        public MtpDataReaderWrapper(byte[] data)
        {
            // A null array throws here; the MemoryStream reads from the given array itself.
            mLength = (ulong)(data.Length);
            mInputStream = new MemoryStream(data);
        }

        #region IDataReader
        
        /// <summary>
        /// 从byte数组中读取数据
        /// </summary>
        /// <param name="buf">接收数据的byte数组</param>
        /// <param name="offset">在buf中写入数据的位置</param>
        /// <param name="count">要读取数据的长度</param>
        /// <returns>实际读取的长度，当实际读取长度为0时，表示所有数据已被读取</returns>
        public int Read(byte[] buf, int offset, int count)
        {
            return mInputStream.Read(buf, offset, count);
        }

        /// <summary>
        /// 取得要发送的数据长度
        /// </summary>
        /// <returns>要发送的数据长度（以字节为单位）</returns>
        public ulong GetLength()
        {
            return mLength;
        }

        public void OnDataReaded(Common.DataProgress progress)
        {
            //不做任何操作
        }

        #endregion
    }
}
