/*
 * Holds a property list that is either received or built up for sending. As an IDataReceiver it
 * buffers incoming chunks in a MemoryStream and decodes the whole buffer with
 * MtpCdec.DecodePropertyList once the transfer count is reached, replacing Properties. The Add
 * methods append entries with fixed codes and data types. Dispose clears the list and drops the
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoffeeShare.Common;
using System.IO;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// 描述一个属性表
    /// </summary>
    class MtpPropertyList : IDataReceiver, IDisposable
    {
        /// <summary>
        /// The public field and the property expose the same list; a decoded transfer replaces the
        /// instance, so references taken earlier keep the old list.
        /// </summary>
        public List<MtpProperty> mPropList = new List<MtpProperty>();
        public List<MtpProperty> Properties
        {
            get
            {
                return this.mPropList;
            }
            private set
            {
                this.mPropList = value;
            }
        }
        private MemoryStream mMemory;
        public void Dispose()
        { 
            try
            {
                this.mPropList.Clear();
                if (mMemory != null)
                {
                    mMemory.Close();
                    mMemory = null;
                }
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpPropertyList:Dispose", e.Message);
            }
        }

        #region IDataReceiver

        /// <summary>
        /// 解析属性表。在mtp协议中，属性表数据可能需要分多次传送，因此这里需要缓存属性表数据，
        /// 直到属性表数据传送完毕再解析。
        /// </summary>
        /// <param name="progress">
        /// 描述一次数据传送
        /// </param>
        public void OnDataReceived(Common.DataProgress progress)
        {
            if (mMemory == null)
                mMemory = new MemoryStream();
            mMemory.Write(progress.Data, progress.Offset, progress.Length);
            //属性表的数据传送完毕后再解析
            if (progress.Transfered >= progress.Count)
            {
                // Earlier chunks are only appended. The decoded list replaces mPropList instead of
                // being merged, so entries added with the Add methods are dropped.
                this.mPropList = MtpCdec.DecodePropertyList(mMemory.ToArray());
                // Rewound and truncated, so a later, shorter transfer leaves no stale tail behind.
                mMemory.Seek(0, System.IO.SeekOrigin.Begin);
                mMemory.SetLength(0);
            }
        }

        #endregion

        /// <summary>
        /// 添加文件名属性
        /// </summary>
        /// <param name="name">文件名</param>
        public void AddNameProperty(string name)
        {
            MtpProperty property = new MtpProperty();
            // Entries are only appended, so calling an Add method twice gives two entries with the
            // same code.
            property.ProperyCode = 0xDC44;
            property.DataType = MtpCdec.DATATYPE_STR;
            property.PropertyValue = name;
            mPropList.Add(property);
        }

        /// <summary>
        /// 添加文件类型属性
        /// </summary>
        /// <param name="type">文件类型</param>
        public void AddFileTypeProperty(MtpFileType type)
        {
            MtpProperty property = new MtpProperty();
            property.ProperyCode = 0xDC02;
            property.DataType = 0x4;
            property.PropertyValue = (ushort)type;
            mPropList.Add(property);
        }

        /// <summary>
        /// 添加MIME类型属性
        /// </summary>
        public void AddMimeTypeProperty(string mime)
        {
            MtpProperty property = new MtpProperty();
            property.ProperyCode = 0xE003;
            property.DataType = MtpCdec.DATATYPE_STR;
            property.PropertyValue = mime;
            mPropList.Add(property);
        }

        /// <summary>
        /// 取得属性表长度
        /// </summary>
        /// <returns>返回0，表示长度未知</returns>
        public ulong GetDataSize()
        {
            // Does not look at mPropList, so it stays 0 after Add calls and after decoding.
            return 0;
        }
    }
}
