/*
 * Issues MTP operations to a connected device through a single MtpCommunication. Each operation
 * method builds an MtpOperation with an operation code, the current session ID and its parameters.
 * It passes an IDataReceiver when data comes from the device, or an IDataReader when data goes to
 * it, and then turns the response code into a bool plus any out values. A connection from Open or
 * OpenNew must exist first, because Request returns an empty response while disconnected.
 * OpenSession then sets the session ID that later operations carry. Requests are serialized by the
 * communication's monitor and block the caller until a response arrives, the wait times out or the
 * token is cancelled.
 */
using System;
using System.Collections.Generic;
using CoffeeShare.Common;
using System.Threading;
using System.Threading.Tasks;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// 客户端MTP协议实现
    /// </summary>
    class MtpDevice
    {
        /// <summary>
        /// The same MtpCommunication is kept for the device's whole life and reused across
        /// reconnects. Its Connect methods create a fresh monitor on each attempt, and its
        /// Disconnect stops the receiver and closes the channel.
        /// </summary>
        private MtpCommunication mCommunication;

        /// <summary>
        /// Holds the session ID stamped on every operation and the opened flag that OpenSession
        /// checks. Before OpenSession runs, operations carry whatever ID the session holds at that
        /// moment.
        /// </summary>
        private MtpSession mSession;

        /// <summary>
        /// The handler is handed to MtpCommunication, which calls it for device events 0x4002 and
        /// 0x4003. A null handler is allowed, and those events are then ignored.
        /// </summary>
        public MtpDevice(IFileChanged handler)
        {
            mCommunication = new MtpCommunication(handler);
            mSession = new MtpSession();
        }

        /// <summary>
        /// Tries the ports in list order for up to 10 rounds. It returns true at once if a
        /// connection is already up, even to a different host.
        /// </summary>
        public async Task<bool> OpenNew(string hostname, List<int> ports, bool bEncrypt, CancellationToken token)
        {
            return await mCommunication.ConnectNew(hostname, ports, bEncrypt, token);
        }

        /// <summary>
        /// The hostname must be a literal IP address and servicename must be a decimal port number,
        /// or the result is false.
        /// </summary>
        public async Task<bool> Open(string hostname, string servicename, bool bEncrypt, CancellationToken token)
        {
            return await mCommunication.Connect(hostname, servicename, bEncrypt, token);
        }

        public void DisConnect()
        {
            // The session is marked closed locally only; no close-session request is sent before
            // the connection drops.
            mSession.Close();
            mCommunication.Disconnect();
        }

        public void GetDeviceInfo()
        {

        }

        /// <summary>
        /// The handler is attached to the receiver's ConnectionNotifier event, so registering the
        /// same handler twice makes it run twice per notification.
        /// </summary>
        public void Register(EventHandler<Common.ConnectionEventArgs> handler)
        {
            mCommunication.Register(handler);
        }

        public void UnRegister(EventHandler<Common.ConnectionEventArgs> handler)
        {
            mCommunication.UnRegister(handler);
        }

        /// <summary>
        /// On success, the receiver array holds the decoded storage IDs. Every response code other
        /// than 0x2001 returns false.
        /// </summary>
        public bool GetStorageIDs(MtpUIntArray array, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x1004;
                op.SessionID = this.mSession.SessionID;
                // Request blocks until the response or a failure. The array gets data chunks
                // through its IDataReceiver callbacks while Request is still waiting. On timeout,
                // cancellation or disconnect, Request returns a fresh MtpResponse instead of
                // throwing.
                MtpResponse result = this.mCommunication.Request(op, array, null, token);
                if (result.Code == 0x2001)
                {
                    
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", e.Message);
                return false;
            }
        }

        public bool GetStorageInfo(UInt32 id, CancellationToken token,out MtpStorageInfo storage)
        {
            storage = new MtpStorageInfo();
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x1005;
                op.SessionID = this.mSession.SessionID;
                // Parameter 0 is the storage ID. The decoded object is copied out only on success;
                // otherwise a new empty MtpStorageInfo is returned.
                op.Parameters[0] = id;
                // The receiver collects the data phase and exposes the decoded object through
                // Object, which is read only after success.
                MtpDataSetReceiver<MtpStorageInfo> array = new MtpDataSetReceiver<MtpStorageInfo>();
                MtpResponse result = this.mCommunication.Request(op, array, null, token);

                if (result.Code == 0x2001)
                {
                    storage = array.Object;
                    return true;
                }
                // Codes 0x201D and 0x2009 are only logged. The result is false either way.
                if (result.Code == 0x201D || result.Code == 0x2009)
                {
                    Logger.Instance.Error("MtpDevice:GetStorageInfo", ""+id + " error" );
                    return false;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", e.Message);
                return false;
            }
        }

        public bool GetObjectPropertyList(UInt32 objHandle, UInt32 groupCode, MtpPropertyList propList, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x9805;
                op.SessionID = this.mSession.SessionID;
                op.Parameters[0] = objHandle;
                // The handle goes in parameter 0 and the group code in parameter 3; parameters 1
                // and 2 are left at their default values.
                op.Parameters[3] = groupCode;
                // The property list acts as the receiver. When the transfer completes, it replaces
                // its Properties list with the decoded one, so any entries it held before are
                // lost.
                MtpResponse result = this.mCommunication.Request(op, propList, null, token);
                if (result.Code == 0x2001)
                {
                    return true;
                }
                if (result.Code == 0x201D || result.Code == 0x2009)
                {
                    Logger.Instance.Error("MtpDevice:GetObjectProperyList", objHandle + " get property list error");
                    return false;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", e.Message);
                return false;
            }
        }

        public bool GetObjectHandles(UInt32 storageId, UInt32 objHandle, MtpUIntArray objList, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x1007;
                op.SessionID = this.mSession.SessionID;
                op.Parameters[0] = storageId;
                // Parameter 0 is the storage ID and parameter 2 is the parent handle; parameter 1
                // is left at its default value.
                op.Parameters[2] = objHandle;
                // objList receives the handles through its receiver callbacks, and on failure its
                // contents are not used here.
                MtpResponse result = this.mCommunication.Request(op, objList, null, token);
                if (result.Code == 0x2001)
                {
                    return true;
                }
                if (result.Code == 0x201D || result.Code == 0x2009)
                {
                    Logger.Instance.Error("MtpDevice:GetObjectHandles", objHandle+"  error");
                    return false;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObject", e.Message);
                return false;
            }
        }

        public bool GetNumObjects(UInt32 storageId, UInt32 objHandle, CancellationToken token,out UInt32 num)
        {
            num = 0;
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x1006;
                op.SessionID = this.mSession.SessionID;
                op.Parameters[0] = storageId;
                op.Parameters[2] = objHandle;
                // No data phase. The count comes back in response parameter 0.
                MtpResponse result = this.mCommunication.Request(op, null, null, token);
                if (result.Code == 0x2001)
                {
                    // num stays 0 on every failure path, and 0 is also a valid count, so callers
                    // must check the return value rather than num.
                    num = result.Parameters[0];
                    return true;
                }
                if (result.Code == 0x201D || result.Code == 0x2009)
                {
                    Logger.Instance.Error("MtpDevice:GetNumObjects", objHandle + "  error");
                    return false;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetNumObjects", e.Message);
                return false;
            }
        }

        public bool GetThumb(UInt32 objHandle, MtpArray<byte> array, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x100A;
                op.SessionID = this.mSession.SessionID;
                op.Parameters[0] = objHandle;
                // The thumbnail bytes arrive in the array as data chunks. A response still has to
                // come within the done timeout unless chunks keep arriving.
                MtpResponse result = this.mCommunication.Request(op, array, null, token);
                if (result.Code == 0x2001)
                {
                    return true;
                }
                if (result.Code == 0x201D || result.Code == 0x2009)
                {
                    Logger.Instance.Error("MtpDevice:GetThumb", objHandle + "  error");
                    return false;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetNumObjects", e.Message);
                return false;
            }
        }

        public bool GetObject(UInt32 objHandle, Common.IDataReceiver receiver, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x1009;
                op.SessionID = this.mSession.SessionID;
                op.Parameters[0] = objHandle;
                // The receiver gets the object's contents chunk by chunk. Each chunk sets the live
                // signal, so a large transfer can run past the 30-second done timeout as long as
                // data keeps flowing.
                MtpResponse result = this.mCommunication.Request(op, receiver, null, token);
                if (result.Code == 0x2001)
                {
                    return true;
                }
                if (result.Code == 0x201D || result.Code == 0x2009)
                {
                    Logger.Instance.Error("MtpDevice:GetObject", objHandle +"  error");
                    return false;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObject", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the property list for a new object before its contents. On success, the response
        /// gives the storage, parent, handle and category, and errCode holds the response code on
        /// failure.
        /// </summary>
        public bool SendObjectPropList(uint storageid, uint parent, ulong size, MtpPropertyList list, CancellationToken token,
            out uint objHandle, out uint realStorageID, out uint parentHandle, out uint categoryID,out int errCode)
        {
            objHandle = 0;
            parentHandle = 0;
            categoryID = 0;
            realStorageID = 0;
            errCode = 0;
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x9808;
                op.SessionID = this.mSession.SessionID;
                op.Parameters[0] = storageid;
                op.Parameters[1] = parent;
                // The 64-bit size is split into two words, high word first. For example,
                // 0x1_0000_0010 gives parameter 3 = 1 and parameter 4 = 0x10.
                op.Parameters[3] = (uint)((size >> 32 ) & 0xffffffff);
                op.Parameters[4] = (uint)((size )&0xffffffff);
                // The list is encoded once into a byte array, and the wrapper reports that array's
                // full length. The list must therefore be complete, for example through
                // AddNameProperty and AddFileTypeProperty, before this call.
                MtpDataReaderWrapper reader = new MtpDataReaderWrapper(MtpCdec.EncodePropertyList(list.Properties));
                // No receiver is given, so the results come only from the response parameters.
                MtpResponse result = this.mCommunication.Request(op, null, reader, token);
                if (result.Code == 0x2001)
                {
                    // Response parameters 0 to 3 map to storage, parent, handle and category. For
                    // example, a response of (0x10001, 5, 42, 7) gives realStorageID 0x10001,
                    // parentHandle 5, objHandle 42 and categoryID 7.
                    categoryID = result.Parameters[3];
                    objHandle  = result.Parameters[2];
                    parentHandle = result.Parameters[1];
                    realStorageID = result.Parameters[0];
                    return true;
                }
                // errCode is set only here. If an exception is caught, the method returns false
                // with errCode still 0.
                errCode = result.Code;
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObject", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Parent handle goes in parameter 1; the reader supplies the file contents, sent after
        /// SendObjectPropList.
        /// </summary>
        public bool SendObjectNew(uint parentHandle, Common.IDataReader reader, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x100D;
                op.SessionID = this.mSession.SessionID;
                op.Parameters[1] = parentHandle;
                // The reader supplies the object's bytes during the data phase. With a reader such
                // as MtpDataReaderWrapper, a Read that returns 0 marks the end of the data.
                MtpResponse result = this.mCommunication.Request(op, null, reader, token);
                if (result.Code == 0x2001)
                {
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObject", e.Message);
                return false;
            }
        }

        public bool SendObject(uint parent, Common.IDataReader reader, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x100D;
                op.SessionID = this.mSession.SessionID;
                // Unlike SendObjectNew, no parameters are set, so the parent argument is never
                // sent.
                MtpResponse result = this.mCommunication.Request(op, null, reader, token);
                if (result.Code == 0x2001)
                {
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObject", e.Message);
                return false;
            }
        }

        public bool OpenSession(uint sessionid, CancellationToken token)
        {
            try
            {
                // A session that is already open is reused, and the new session ID is ignored.
                if (this.mSession.Opened)
                    return true;
                // The ID is stored before the request is sent. If the request then fails with a
                // code other than 0x2004, mSession keeps this ID while Opened stays false, and
                // later operations carry it.
                this.mSession.SessionID = sessionid;
                MtpOperation op = new MtpOperation();
                // OpenSession sets no SessionID field on the operation; the requested ID goes only
                // in parameter 0.
                op.Code = 0x1002;
                op.Parameters[0] = this.mSession.SessionID;
                // Neither a receiver nor a reader is passed, so the operation has no data phase
                // and only the response code and its parameters matter.
                MtpResponse result = this.mCommunication.Request(op, null, null, token);
                if (result.Code == 0x2001)
                {
                    this.mSession.Open();
                    return true;
                }
                // On 0x2004 the device's session ID from response parameter 0 is adopted and the
                // session counts as open.
                if (result.Code == 0x2004)
                {
                    this.mSession.SessionID = result.Parameters[0];
                    this.mSession.Open();
                    return true;
                }
                // Every other code leaves the session closed, so the next OpenSession call sends
                // the request again.
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:OpenSession", e.Message);
                return false;
            }
        }

        /// <summary>
        /// The session is marked closed only on 0x2001. If the request fails, Opened stays true,
        /// and a later OpenSession returns true without contacting the device.
        /// </summary>
        public bool CloseSession(CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x1003;
                op.SessionID = this.mSession.SessionID;
                MtpResponse result = this.mCommunication.Request(op, null, null,token);
                if (result.Code == 0x2001)
                {
                    this.mSession.Close();
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:OpenSession", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only queues the 0x4001 event. It returns true without waiting for the device, and the
        /// token is not used.
        /// </summary>
        public bool CancelTransaction(CancellationToken token)
        {
            try
            {
                MtpEvent evt = new MtpEvent();
                evt.Code = 0x4001; //CancelTransaction
                evt.SessionID = this.mSession.SessionID;
                // SendEvent writes under the communication's send lock, not its request monitor.
                // The event can therefore go out while another operation's Request is still
                // waiting for its response. SendEvent also catches and logs its own errors, so
                // reaching the next line does not show that the bytes were written.
                this.mCommunication.SendEvent(evt);
                Logger.Instance.Error("MtpDevice:CancelTransaction", "cancel event sended...");
                return true;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:CancelTransaction", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Only code 0x2001 counts as success. Any other response, including the empty one Request
        /// returns on failure, gives false with no error code reported.
        /// </summary>
        public bool DeleteObject(uint categoryID, uint handle, CancellationToken token)
        {
            try
            {
                MtpOperation op = new MtpOperation();
                op.Code = 0x100B;
                op.SessionID = this.mSession.SessionID;
                // The handle goes first and the category ID second, which is the reverse of the
                // method's argument order.
                op.Parameters[0] = handle;
                op.Parameters[1] = categoryID;
                MtpResponse result = this.mCommunication.Request(op, null, null, token);
                if (result.Code == 0x2001)
                {
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                Logger.Instance.Error("MtpDevice:GetObjectPropertyList", e.Message);
                return false;
            }
        }
  
    }
}
