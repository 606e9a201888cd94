/*
 * Wraps an MTP connection to a device as a browsable, cached file system that callers can open,
 * navigate, download from, upload to and delete from. Public *Async methods move the work onto
 * Task.Run, and each private worker enters one shared SimpleMonitor through BeginTranscation and
 * releases it in a finally, so device operations run one at a time. Objects found on the device
 * become CoffeeFile nodes in mFs, which later calls reuse by handle, while thumbnails are read
 * from and written to a CacheManager keyed by the MAC string passed to an Open call. An Open call
 * must come first, since it creates the monitor, cancellation source, security setup and cache
 * that later calls dereference. Device change events arrive through IFileChanged and are forwarded
 * to registered ICoffeeFileChanged sinks.
 */
using BelsaNex.Mtp;
using CoffeeShare.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using Scripting;
namespace BelsaNex.Storage
{
	/// <summary>
	/// Implements IFileChanged so the MtpDevice it owns, which receives this instance in the
	/// constructor, can report objects added or deleted on the device through OnFileAdded and
	/// OnFileDeleted.
	/// </summary>
	public class CoffeeDevice : IFileChanged
	{
		// description: coffeeshare device

		// private members
		private MtpDevice mDevice = null;
		/// <summary>
		/// Serializes device transactions; each OpenAsync or OpenAsyncNew call replaces it with a
		/// new instance, and Close disposes it without clearing the field.
		/// </summary>
		private SimpleMonitor mMonitor = null;
		/// <summary>
		/// In-memory tree and handle index of what has been discovered on the device; navigation,
		/// uploads and deletes update it, and Close empties it.
		/// </summary>
		private CoffeeFileSystem mFs = null;
		/// <summary>
		/// Milliseconds a transaction waits to enter the monitor: 15 * 1000 = 15000, so 15 seconds.
		/// </summary>
		private static readonly int TIME_OUT = 15 * 1000;
		/// <summary>
		/// Cancellation source that Close cancels; both Open methods and NavigateCategoriesAsync
		/// replace it, so Close cancels only whichever of them started last.
		/// </summary>
		private CancellationTokenSource mOpenCts = null;
		/// <summary>
		/// Created by the Open methods, so GetCachePath needs an Open first, while the thumbnail
		/// helpers check it for null.
		/// </summary>
		private CacheManager mCacheMgr = null;

		/// <summary>
		/// Tells NavigateFolder how much cached state to discard before listing a folder.
		/// </summary>
		public enum NavigatePolicy
		{
			NONE,
			FULL_REFRESH,
			LOCAL_REFRESH,
			/// <summary>
			/// These aliases share values with the first three members, so UpdateAll behaves
			/// exactly as FULL_REFRESH, and Lazy and NavigateFluent exactly as NONE, in every
			/// comparison below.
			/// </summary>
			UpdateAll = FULL_REFRESH,
			Lazy = NONE,
			NavigateFluent = NONE
		}

		/// <summary>
		/// Initialize the instance of CoffeeDevice 
		/// </summary>
		public CoffeeDevice()
		{
			// Passing this lets the device call back into OnFileAdded and OnFileDeleted when it
			// reports object changes.
			mDevice = new MtpDevice(this); 
			mFs = new CoffeeFileSystem();

			// Subscribed here, before any handler added through Register, so OnConnectionChanged
			// drops the link when the device reports a disconnect.
			mDevice.Register(OnConnectionChanged);
		}

		/// <summary>
		/// begin transaction
		/// </summary>
		/// <param name="token"></param>
		/// <returns>true: begin operation success. false: operation abort.</returns>
		private bool BeginTranscation(CancellationToken token)
		{
			// Passes TIME_OUT and the caller's token to the monitor; on false every caller returns
			// without calling EndTransaction, and on true each caller pairs it with exactly one
			// EndTransaction.
			return mMonitor.Enter(TIME_OUT, token);
		}

		/// <summary>
		/// end transaction
		/// </summary>
		/// <returns></returns>
		private void EndTransaction()
		{
			// Called from finally blocks, so the monitor is released on success, early return and
			// exception alike.
			mMonitor.Exit();
		}

		/// <summary>
		/// register coffeeshare connection observer
		/// </summary>
		/// <param name="handler">event handler</param>
		/// <returns></returns>
		public void Register(EventHandler<ConnectionEventArgs> handler)
		{
			// Forwards to the device's own event, so callers receive the same connection events
			// that OnConnectionChanged handles.
			mDevice.Register(handler);
		}

		/// <summary>
		/// unregister coffeeshare connection observer
		/// </summary>
		/// <param name="handler">event handler</param>
		/// <returns></returns>
		public void UnRegister(EventHandler<ConnectionEventArgs> handler)
		{
			mDevice.UnRegister(handler);
		}

		/// <summary>
		/// Sinks notified by OnFileAdded and OnFileDeleted; there is no method here that removes
		/// one.
		/// </summary>
		List<ICoffeeFileChanged> mFileChangedHandlerList = new List<ICoffeeFileChanged>();

		/// <summary>
		/// register coffeeshare file changed observer
		/// </summary>
		/// <param name="handler">event handler</param>
		/// <returns></returns>
		public void Register(ICoffeeFileChanged handler)
		{
			// No duplicate or null check: adding the same sink twice makes it receive every
			// notification twice, and null entries are skipped only when notifying.
			mFileChangedHandlerList.Add(handler); 
		}


		/// <summary>
		/// the connection state changed observer
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		private void OnConnectionChanged(Object sender, ConnectionEventArgs args)
		{
			// Only the DISCONNECTED state is acted on; other states reach only the handlers added
			// through Register.
			if (args.State == ConnectionState.DISCONNECTED)
			{
				Logger.Instance.Error("CoffeeStorage:OnConnectionChanged", "connection disconnected."); 
				mDevice.DisConnect();
			}
		}  

		public string GetCachePath(CoffeeFile f)
		{
			// mCacheMgr is created by the Open methods, so this dereferences null if called before
			// either of them.
			return mCacheMgr.GetCachedPath(f); 
		}

		/// <summary>
		/// open add and enumerate the root directory
		/// </summary>
		/// <returns></returns>
		public Task<bool> OpenAsyncNew(String hostname, List<Int32> ports, UInt32 sessionid, bool bEncrypt, byte[] encrypt, byte[] decrypt, string mac, bool isArabic)
		{
			// The monitor, token source, security setup and cache are created synchronously before
			// the background task starts, so they exist by the time OpenNew calls
			// BeginTranscation.
			mMonitor = new SimpleMonitor();
			mOpenCts = new CancellationTokenSource();
			CancellationToken token = mOpenCts.Token;

			// Hands the encrypt and decrypt byte arrays to MtpSecurity before any connection is
			// made; whether encryption is used is passed on separately through bEncrypt.
			MtpSecurity.Init(encrypt, decrypt);
			mCacheMgr = new CacheManager(mac);

			// The connection work runs off the caller's thread; the returned task yields the
			// result of OpenNew.
			return Task.Run<bool>(() =>
			{
				return OpenNew(hostname, ports, sessionid, bEncrypt, token, isArabic);
			});
		}

		/// <summary>
		/// open add and enumerate the root directory
		/// </summary>
		/// <returns></returns>
		public Task<bool> OpenAsync(String hostname, String servicename, UInt32 sessionid, bool bEncrypt, byte[] encrypt, byte[] decrypt, string mac, bool isArabic)
		{
			// Same setup as OpenAsyncNew; the only difference is that the device is reached
			// through a service name and mDevice.Open instead of a list of ports.
			mMonitor = new SimpleMonitor();
			mOpenCts = new CancellationTokenSource();
			CancellationToken token = mOpenCts.Token;

			MtpSecurity.Init(encrypt, decrypt);
			mCacheMgr = new CacheManager(mac);

			return Task.Run<bool>(() =>
			{
				return Open(hostname, servicename, sessionid, bEncrypt, token, isArabic);
			});
		}

		/// <summary>
		/// Connects, opens the session and loads the storages in that order while holding the
		/// monitor; a refused monitor, any failed step or a thrown exception yields false, and the
		/// finally logs the end and releases the monitor.
		/// </summary>
		private async Task<bool> OpenNew(String hostname, List<Int32> ports, UInt32 sessionid, bool bEncrypt, CancellationToken token, bool isArabic)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			Logger.Instance.Info("CoffeeDevice:Open", "Open operation start");

			try
			{
                if (await mDevice.OpenNew(hostname, ports, bEncrypt, token) == false)
				{
					return false;
				}

				if (!mDevice.OpenSession(sessionid, token))
				{
					return false;
				}

				// The whole open's result is the storage load result, which is true even when no
				// storage info could be read.
				return GetStorages(token, isArabic);
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:Open", e.Message);
				return false;
			}
			finally
			{
				Logger.Instance.Info("CoffeeDevice:Open", "Open operation end");
				EndTransaction();
			}
		}

		/// <summary>
		/// Mirror of OpenNew that connects through a service name rather than ports, with the same
		/// order of steps and the same failure handling.
		/// </summary>
		private async Task<bool> Open(String hostname, String servicename, UInt32 sessionid, bool bEncrypt, CancellationToken token, bool isArabic)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			Logger.Instance.Info("CoffeeDevice:Open", "Open operation start");

			try
			{
				if (await mDevice.Open(hostname, servicename, bEncrypt, token) == false)
				{
					return false;
				}

				if (!mDevice.OpenSession(sessionid, token))
				{
					return false;
				}

				return GetStorages(token, isArabic);
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:Open", e.Message);
				return false;
			}
			finally
			{
				Logger.Instance.Info("CoffeeDevice:Open", "Open operation end");
				EndTransaction();
			}
		}

		/// <summary>
		/// Tears down in this order: empty the node tree, drop the link, dispose the monitor,
		/// cancel the last open or category token. If any step throws, the remaining steps are
		/// skipped and false is returned; mMonitor keeps pointing at the disposed instance.
		/// </summary>
		public bool Close()
		{
			try
			{
				mFs.Clear(); 
				mDevice.DisConnect();

				if (mMonitor != null)
				{
					mMonitor.Dispose(); 
				}

				if (mOpenCts != null)
				{
					// Cancelling lets a running Open or NavigateCategories stop at its next token
					// check; the field is then cleared so a second Close does not cancel the same
					// source again.
					mOpenCts.Cancel(); 
					mOpenCts = null; 
				}

				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:Close", e.Message);
				return false;
			}
		}

		/// <summary>
		/// Runs inside the open transaction. Storages whose info request fails are skipped without
		/// any log, so the method returns true whenever the ID list itself was read, even if
		/// nothing was added to mFs.
		/// </summary>
		private bool GetStorages(CancellationToken token, bool isArabic)
		{
			MtpUIntArray ids = new MtpUIntArray();

			if (!mDevice.GetStorageIDs(ids, token))
			{
				return false;
			}

			MtpStorageInfo storageInfo;
			 
			foreach (uint id in ids.Vector)
			{
				if (mDevice.GetStorageInfo(id, token, out storageInfo))
				{
					mFs.AddStorage(new CoffeeStorage(id, storageInfo, isArabic));
				}
			}

			return true;
		}

		/// <summary>
		/// Returns the raw thumbnail bytes, or null when the device reports failure or an exception
		/// is thrown; callers treat null as no thumbnail.
		/// </summary>
		private byte[] GetThumb(uint handle, CancellationToken token)
		{
			try
			{
				MtpArray<byte> outThumb = new MtpArray<byte>();
				if(mDevice.GetThumb(handle, outThumb, token))
				{
					return outThumb.Vector;
				}

				return null; 
			}
			catch(Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:GetThumb", e.Message);
				return null;
			}
		}

		/// <summary>
		/// Replaces mOpenCts so Close can cancel this listing; the caller supplies no token of its
		/// own.
		/// </summary>
		public Task<bool> NavigateCategoriesAsync(OnCoffeeFileReceived OnReceived)
		{
			mOpenCts = new CancellationTokenSource();
			CancellationToken token = mOpenCts.Token;

			return Task.Run<bool>(() =>
			{
				return NavigateCategories(OnReceived, token);
			});
		}

		/// <summary>
		/// Filled by NavigateCategories when the virtual root lists a handle that is not a root
		/// handle.
		/// </summary>
		public CoffeeFile InBox
		{
			get
			{
				return mFs.InBox; 
			}
		}

		/// <summary>
		/// Lists the children of the virtual storage's root: handles that CoffeeFile.IsRootHandle
		/// accepts become category folders, and any other handle is loaded as the inbox. OnReceived
		/// gets each category as it is built and then null once at the very end on every path,
		/// including a refused monitor, so callers can treat null as the end of the listing.
		/// </summary>
		private bool NavigateCategories(OnCoffeeFileReceived OnReceived, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
				return false;
			}

			try
			{
				CoffeeStorage vrStorage = mFs.GetVirtualStorage();

				if (vrStorage == null)
				{
					// Without a virtual storage nothing is listed and false is returned; the
					// finally still sends the closing null.
					return false;
				}

				CoffeeFile vrRoot = vrStorage.Root;
				MtpUIntArray childHandles = new MtpUIntArray();
				uint childNum = 0;

				if (!mDevice.GetObjectHandles(vrRoot.StorageID, vrRoot.Handle, childHandles, token))
				{
					return false;
				}

				foreach (uint handle in childHandles.Vector)
				{
					if (token.IsCancellationRequested)
					{
						return false;
					}

					if (CoffeeFile.IsRootHandle(handle))
					{
						// A category's child count comes from GetNumObjects rather than from a
						// property list; a failure for any one category aborts the listing with
						// false, while categories already reported stay in vrRoot and mFs.
						if (mDevice.GetNumObjects(vrRoot.StorageID, handle, token, out childNum))
						{
							var basicProperties = new CoffeeFileBasicProperties();
							basicProperties.ChildNum = (int)childNum;
							basicProperties.IsFolder = true;

							// The category is linked both ways: vrRoot gets it as a child, and mFs
							// indexes it by handle with false as the second argument.
							var category = new CoffeeFile(vrRoot, vrRoot.StorageID, handle, basicProperties);
							vrRoot.Add(category);
							mFs.Add(category, false);
							ExecuteOnCoffeeFileReceivedDelegate(OnReceived, category, token);
						}
						else
						{
							Logger.Instance.Error("CoffeeDevice:NavigateCategories", handle + " load num objects error");
							return false; 
						}
					}
					else
					{
						// The inbox is built from basic property group 1 and has no parent node; a
						// failed load is only logged, so the listing still succeeds.
						MtpPropertyList propList = new MtpPropertyList();

						if (mDevice.GetObjectPropertyList(handle, 1 /*1: BasicPropertyRequestGroup*/, propList, token))
						{
							CoffeeFileBasicProperties basicProperties = GetBasicProperties(propList);
							var inBox = new CoffeeFile(null, basicProperties.StorageID, handle, basicProperties);
							mFs.Add(inBox, false);
							mFs.InBox = inBox;
						}
						else
						{
							Logger.Instance.Error("CoffeeDevice:NavigateCategories", handle + " load inbox failed"); 
						}
						// Disposed after both branches, since the native list was created before
						// the request.
						propList.Dispose();
					}
				}

				Logger.Instance.Info("CoffeeDevice:NavigateCategories", "Category count = " + vrRoot.Children.Count);

				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:NavigateFolder", e.Message);
				return false;
			}
			finally
			{
				ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
				EndTransaction();
			}
		}

		public List<CoffeeStorage> GetPhysicalStorages()
		{
			return mFs.GetPhysicalStorages(); 
		}

		/// <summary>
		/// navigate a file system object
		/// </summary>
		/// <param name="f">the folder to navigate</param>
		/// <returns></returns>
		public Task<bool> NavigateFolderAsync(CoffeeFile f, OnCoffeeFileReceived OnReceived, NavigatePolicy policy, CancellationToken token)
		{
			// Unlike the other async wrappers that create their own token, this one uses the
			// caller's token, so Close does not cancel it.
			return Task.Run<bool>(() =>
			{
				return NavigateFolder(f, OnReceived, policy, token);
			});
		}

		/// <summary>
		/// Calls the consumer callback if one was given; any exception it throws is logged and
		/// swallowed, so a faulty consumer cannot break a listing loop or skip the finally that
		/// releases the monitor.
		/// </summary>
		private static void ExecuteOnCoffeeFileReceivedDelegate(OnCoffeeFileReceived OnReceived, CoffeeFile f, CancellationToken token)
		{
			if (OnReceived == null)
			{
				return;
			}

			try
			{
				OnReceived(f, token);
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:ExecuteOnCoffeeFileReceivedDelegate", e.Message);
			}
		}

		/// <summary>
		/// Lists one folder and reports each child through OnReceived, then null exactly once at
		/// the end on every path, including an invalid folder or a refused monitor. Unless the
		/// folder is already marked navigated, its child count and child handle list are first read
		/// from the device; then each handle is resolved from the folder itself, from mFs, or from
		/// the device, in that order. A cancelled token seen at the checks after the handle list
		/// returns true rather than false.
		/// </summary>
		private bool NavigateFolder(CoffeeFile folder, OnCoffeeFileReceived OnReceived, NavigatePolicy policy, CancellationToken token)
		{
			// A null or non-folder argument is rejected before the monitor is taken.
			if (folder == null || !folder.BasicProperties.IsFolder)
			{
				ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
				return false;
			}

			if (!BeginTranscation(token))
			{
				ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
				return false;
			}

			// Declared outside the try so the finally can dispose whichever native lists were
			// created.
			MtpUIntArray childHandles = null;
			MtpPropertyList loadFolderProps = null; 
			MtpPropertyList loadChildProps = null; 
			
			try
			{
				childHandles = new MtpUIntArray();
				loadChildProps = new MtpPropertyList(); 

				// FULL_REFRESH calls Clear and LOCAL_REFRESH calls UnNavigate; NONE and its
				// aliases leave the folder as it is, so an already navigated folder is served from
				// its stored handles.
				if (policy == NavigatePolicy.FULL_REFRESH)
				{
					folder.Clear(); 
				}
				else if (policy == NavigatePolicy.LOCAL_REFRESH)
				{
					folder.UnNavigate(); 
				}

				// folder is not navigated. 
				if (!folder.Navigated)
				{
					UInt32 storageID;  
					// load child num
					if (CoffeeFile.IsRootHandle(folder.Handle))
					{
						UInt32 num = 0;
						if (mDevice.GetNumObjects(folder.StorageID, folder.Handle, token, out num))
						{
							folder.BasicProperties.ChildNum = (int)num; 
						}
						else
						{
							return false; 
						}
					}
					else
					{
						loadFolderProps = new MtpPropertyList();
						if (mDevice.GetObjectPropertyList(folder.Handle, 1 /*1: BasicPropertyRequestGroup*/, loadFolderProps, token))
						{
							var basicProperties = GetBasicProperties(loadFolderProps);
							folder.BasicProperties.ChildNum = basicProperties.ChildNum; 
							folder.BasicProperties.ChildNum_No_Cate = basicProperties.ChildNum_No_Cate; 
						}
						else
						{
							return false; 
						}
					}

					// load child handles
					storageID = folder.IsVirtualNavigate ? mFs.GetVirtualStorageID() : folder.StorageID;
					// The handle list is requested against the virtual storage when
					// folder.IsVirtualNavigate is set, and against the folder's own storage
					// otherwise.
					if (!mDevice.GetObjectHandles(storageID, folder.Handle, childHandles, token))
					{
						return false;
					}

					// Stored on the folder so a later NONE navigation can reuse the list without
					// asking the device.
					folder.SetChildHandles(childHandles.Vector); 
				}

				if (token.IsCancellationRequested)
				{
					Logger.Instance.Error("CoffeeStorage:NavigateFolder", folder.BasicProperties.Name + ":" + folder.Handle + " :  operation canceled 1");
					return true;
				}

				// get new files
				foreach(UInt32 childHandle in folder.ChildHandles)
				{
					if (token.IsCancellationRequested)
					{
						Logger.Instance.Error("CoffeeStorage:NavigateFolder", folder.BasicProperties.Name + ":" + folder.Handle + " :  operation canceled 2");
						return true;
					}

					// Already a child of this folder: only a missing thumbnail is filled in before
					// the child is reported again.
					CoffeeFile child = folder.Find(childHandle); 
					if (child != null)
					{
						if (child.BasicProperties.Thumbnail == null)
						{
							child.BasicProperties.Thumbnail = AutoGetThumb(child, token); 
						}

						ExecuteOnCoffeeFileReceivedDelegate(OnReceived, child, token);
						continue;
					}

					// Under FULL_REFRESH the shared index in mFs is skipped and every child not
					// already in the folder is reloaded from the device; otherwise a node known
					// from elsewhere is reused and linked to this folder as an extra parent, so
					// one object can sit under several folders.
					if (policy != NavigatePolicy.FULL_REFRESH)
					{
						child = mFs.Get(childHandle);
						if (child != null)
						{
							child.AddParent(folder.Handle);
							folder.Add(child);
							if (child.BasicProperties.Thumbnail == null)
							{
								child.BasicProperties.Thumbnail = AutoGetThumb(child, token);
							}
							ExecuteOnCoffeeFileReceivedDelegate(OnReceived, child, token);
							continue;
						}
					}

					// The previous child's property list is disposed before a new one is made for
					// this handle; the last one is disposed in the finally.
					loadChildProps.Dispose(); 
					loadChildProps = new MtpPropertyList();
					// A child whose property request fails is skipped without a log and is not
					// reported.
					if (mDevice.GetObjectPropertyList(childHandle, 1 /*1: BasicPropertyRequestGroup*/, loadChildProps, token))
					{
						var basicProperties = GetBasicProperties(loadChildProps);
						var newChild = new CoffeeFile(folder, childHandle, basicProperties);
						folder.Add(newChild);
						// New nodes are indexed with true as the second argument, unlike the false
						// used for categories and the inbox.
						mFs.Add(newChild, true);

						// A thumbnail delivered in the property list is written to the cache;
						// otherwise AutoGetThumb tries the cache and then the device.
						if (newChild.BasicProperties.Thumbnail != null && newChild.BasicProperties.Thumbnail.Length != 0)
						{
							// auto store thumb
							StoreThumb(newChild, newChild.BasicProperties.Thumbnail);
						}
						else
						{
							newChild.BasicProperties.Thumbnail = AutoGetThumb(newChild, token);
						}

						ExecuteOnCoffeeFileReceivedDelegate(OnReceived, newChild, token);
					}
				}

				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:NavigateFolder", folder.BasicProperties.Name + ":" + folder.Handle + " : " + e.Message);
				return false;
			}
			finally
			{
				if (childHandles != null)
				{
					childHandles.Dispose(); 
				}
				if (loadFolderProps != null)
				{
					loadFolderProps.Dispose(); 
				}
				if (loadChildProps != null)
				{
					loadChildProps.Dispose(); 
				}
				ExecuteOnCoffeeFileReceivedDelegate(OnReceived, null, token);
				EndTransaction();
			}
		}

		/// <summary>
		/// Returns a thumbnail by trying the local cache, then the device. Trace for a
		/// picture-category folder: a cached thumb is ignored because it is a folder, the second
		/// check passes because the category is picture, GetThumb asks the device, and the result
		/// is returned but not stored. Non-folder audio, document and compress entries with no
		/// cached thumb, and folders of any other category, return null without a device request.
		/// </summary>
		private byte[] AutoGetThumb(CoffeeFile file, CancellationToken token)
		{
			byte[] thumb = GetLocalThumb(file);

			// thumb exist
			if (thumb != null && thumb.Length != 0 && !file.BasicProperties.IsFolder)
			{
				return thumb;
			}

			// do not get blank thumb for folder
			// folder thumb will request separately
			if (file.BasicProperties.IsFolder && file.CategoryID != (uint)CoffeeFileCategory.CATEGORY_PICTURE)
			{
				return null;
			}

			if (file.CategoryID == (uint)CoffeeFileCategory.CATEGORY_AUDIO ||
				file.CategoryID == (uint)CoffeeFileCategory.CATEGORY_DOCUMENT ||
				file.CategoryID == (uint)CoffeeFileCategory.CATEGORY_COMPRESS)
			{
				return null;
			}

			// A cancelled token stops before the device request and yields null.
			if (token.IsCancellationRequested)
			{
				return null;
			}

			thumb = GetThumb(file.Handle, token);

			// auto store thumb
			if (thumb != null && !file.BasicProperties.IsFolder)
			{
				StoreThumb(file, thumb);
			}

			return thumb;
		}

		/// <summary>
		/// Returns null when no cache exists yet, because no Open has run, or when the cache
		/// throws.
		/// </summary>
		private byte[] GetLocalThumb(CoffeeFile f)
		{
			try
			{
				if (mCacheMgr == null)
				{
					return null; 
				}
				return mCacheMgr.GetThumbnail(f);
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeDevice:GetLocalThumb", e.Message); 
				return null;
			}
		}

		/// <summary>
		/// A missing cache or null bytes make this a no-op; cache errors are logged, not thrown, so
		/// a failed write never fails the listing or transfer that triggered it.
		/// </summary>
		private void StoreThumb(CoffeeFile f, byte[] thumb)
		{
			try
			{
				if (mCacheMgr == null || thumb == null)
				{
					return;
				}
				mCacheMgr.StoreThumbnail(f, thumb); 
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeDevice:StoreThumb", e.Message);
			}
		}

		private void DeleteThumb(CoffeeFile f)
		{
			// As in StoreThumb, a missing cache makes this a no-op and any cache error is only
			// logged.
			try
			{
				if (mCacheMgr == null)
				{
					return;
				}
				mCacheMgr.DeleteThumbnail(f);
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeDevice:StoreThumb", e.Message);
			}
		}

		public CoffeeFile Get(uint handle)
		{
			// Looks up a node only in the in-memory index; nothing is fetched from the device.
			return mFs.Get(handle); 
		}

		public Task<bool> SaveFileAsync(CoffeeFile file, string saved, IFileTransfer cb, CancellationToken token)
		{
			// Unlike SaveFilesAsync, saved here is the full local file path and is used as is.
			return Task.Run<bool>(() =>
			{
				return SaveFile(file, saved, cb, token);
			});
		}

		public Task<bool> SaveFilesAsync(List<CoffeeFile> files, string saved, IFileTransfer cb, CancellationToken token)
		{
			// saved here is the target folder; each item's local path is built from its device
			// name under it.
			return Task.Run<bool>(() =>
			{
				return SaveFiles(files, saved, cb, token); 
			});
		}

		/// <summary>
		/// Downloads a mixed list of files and folders into saved under one transaction. A failed
		/// item sets the result to false but the loop continues with the rest; cancellation returns
		/// whatever result was reached so far.
		/// </summary>
		private bool SaveFiles(List<CoffeeFile> files, string saved, IFileTransfer cb, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			bool result = true; 

			try
			{
				foreach (CoffeeFile file in files)
				{
					if (token.IsCancellationRequested)
					{
						return result;  
					}

					if (file.BasicProperties.IsFolder)
					{
						// A folder needs a valid name before FileTool.CreateFolder makes the local
						// directory; an invalid name or a failed create counts as a failure, and
						// none of that folder's contents are saved.
						DirectoryInfo di = IsValidChildName(file.BasicProperties.Name) ? FileTool.CreateFolder(saved, file.BasicProperties.Name) : null;
						if (di == null || !SaveFolder(file, di.FullName, cb, token))
						{
							result = false;
						}
					}
					else
					{
						if (!SaveSingleFile(file, GetChildPath(saved, file.BasicProperties.Name), cb, token))
						{
							result = false;
						}
					}
				}

				return result;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
				result = false;
				return result;
			}
			finally
			{
				EndTransaction();
			}
		}

		/// <summary>
		/// save a folder
		/// </summary>
		/// <param name="folder">the device folder</param>
		/// <param name="saved">the local path</param>
		/// <returns></returns>
		private bool SaveFolder(CoffeeFile folder, string saved, IFileTransfer cb, CancellationToken token)
		{
			// Recursive helper that runs inside the caller's transaction and never takes the
			// monitor itself. It saves only the nodes already present in folder.Children; nothing
			// here loads the folder listing from the device.
			if (!folder.BasicProperties.IsFolder)
			{
				return false; 
			}

			bool result = true;

			try
			{
				// Records the local folder path on the node through the one-argument
				// SetSaveParameter overload before its children are written.
				folder.SetSaveParameter(saved);

				foreach (CoffeeFile item in folder.Children)
				{
					if (token.IsCancellationRequested)
					{
						// Cancellation returns true, so a cancelled subtree does not by itself
						// mark the outer save as failed.
						return true;
					}

					if (!item.BasicProperties.IsFolder)
					{
						if (!SaveSingleFile(item, GetChildPath(saved, item.BasicProperties.Name), cb, token))
						{
							result = false;
						}
					}
					else
					{
						DirectoryInfo di = IsValidChildName(item.BasicProperties.Name) ? FileTool.CreateFolder(saved, item.BasicProperties.Name) : null;
						if (di == null || !SaveFolder(item, di.FullName, cb, token))
						{
							result = false;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Accepts a device-supplied name only as a single local path segment: null, empty, "." and
		/// ".." are refused, as is any name containing a character from
		/// Path.GetInvalidFileNameChars. For example "a/b" is refused because '/' is in that set,
		/// so the name cannot reach outside the folder it is combined with.
		/// </summary>
		private static bool IsValidChildName(string name)
		{
			return !string.IsNullOrEmpty(name) && name != "." && name != ".."
				&& name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		private static string GetChildPath(string folder, string name)
		{
			// Returns null for an unusable name; SaveSingleFile treats a null path as a failed
			// local open.
			return IsValidChildName(name) ? Path.Combine(folder, name) : null;
		}

		/// <summary>
		/// Downloads one file to the exact path saved without taking the monitor, so it must run
		/// inside a transaction held by its caller.
		/// </summary>
		private bool SaveSingleFile(CoffeeFile file, string saved, IFileTransfer cb, CancellationToken token)
		{
			if (file.BasicProperties.IsFolder)
			{
				return false; 
			}

			bool result = false;

			try
			{
				DataProgress progress = new DataProgress();
				// This progress object is used only for failure reports, so it starts marked as
				// cancelled.
				progress.Cancled = true; 

				// if open local file failed
				if (saved == null || !file.SetSaveParameter(saved, cb, token))
				{
					cb.OnFileTransfered(new TransferRecord(file, TransferDirect.RECEIVE), progress);
					Logger.Instance.Error("CoffeeStorage:SaveFile", "SaveFile failed");
					return false;
				}

				// if file size equal 0, mtp stack will fire exception.
				if (file.BasicProperties.Size < 1)
				{
					// For a zero-size file the writer receives one fresh DataProgress instead of a
					// device request.
					file.Writer.OnDataReceived(new DataProgress());
					return true;
				}

				// GetObject writes the object through file.Writer; its result is returned, and
				// unlike SaveFile a false result is not reported to cb here.
				result = mDevice.GetObject(file.Handle, file.Writer, token);
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Single-file download that holds its own transaction, used through SaveFileAsync.
		/// </summary>
		private bool SaveFile(CoffeeFile file, string saved, IFileTransfer cb, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			if (file.BasicProperties.IsFolder)
			{
				// This early return sits outside the try, so the monitor is released here rather
				// than by the finally.
				EndTransaction();
				return false; 
			}

			bool result = false;

			try
			{
				DataProgress progress = new DataProgress();
				progress.Cancled = true; 

				// if open local file failed
				if (!file.SetSaveParameter(saved, cb, token))
				{
					cb.OnFileTransfered(new TransferRecord(file, TransferDirect.RECEIVE), progress);
					Logger.Instance.Error("CoffeeStorage:SaveFile", "SaveFile failed");
					return false;
				}

				// if file size equal 0, mtp stack will fire exception.
				if (file.BasicProperties.Size < 1)
				{
					file.Writer.OnDataReceived(new DataProgress());
					return true;
				}

				result = mDevice.GetObject(file.Handle, file.Writer, token);

				// A failed GetObject is also reported to cb as a cancelled receive, in addition to
				// returning false.
				if (!result)
				{
					cb.OnFileTransfered(new TransferRecord(file, TransferDirect.RECEIVE), progress);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
				result = false;
			}
			finally
			{
				EndTransaction();
			}

			return result;
		}

		public Task<bool> SendFilesAsync(CoffeeFile parent, IReadOnlyList<PhysicalFile> files, IFileTransfer cb, CancellationToken token)
		{
			return Task.Run<bool>(() =>
			{
				// Uploads go through the New variants, which pass real parent handles and, for a
				// top-level folder, the measured folder size to the device.
				return SendFilesNew(parent, files, cb, token);
			});
		}

        public Task<bool> CancelTransactionAsync()
        {
            return Task.Run<bool>(() =>
            {
                // A default token can never be cancelled, and no monitor is taken, so this can run
                // while another transaction holds the monitor.
                CancellationToken token = new CancellationToken(); 
                return CancelTransaction(token);
            });
        }

        /// <summary>
        /// Does not enter the monitor, so it can reach a transaction in progress; the result is
        /// true whatever the device call does.
        /// </summary>
        public bool CancelTransaction(CancellationToken token)
        {
            mDevice.CancelTransaction(token);
			return true; 
        }


        /// <summary>
        /// Enters and leaves the monitor at once with no cancellation, so it blocks until the
        /// running transaction releases the monitor or Enter returns false.
        /// </summary>
        public bool WaitCurrentOperationDone()
        {
            if (!BeginTranscation(CancellationToken.None))
            {
                return false; 
            }
            EndTransaction(); 
            return true;
        }


		/// <summary>
		/// Upload entry point: each local file or folder in files is sent with parent handle 0
		/// within one transaction. A failed item sets the result to false but the rest are still
		/// sent; cancellation returns true.
		/// </summary>
		private bool SendFilesNew(CoffeeFile parent, IReadOnlyList<PhysicalFile> files, IFileTransfer cb, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			try
			{
				bool result = true; 

				foreach (PhysicalFile file in files)
				{
					if (token.IsCancellationRequested)
					{
						return true; 
					}

					if (!file.IsFolder)
					{
						if (!SendFileNew(0, parent, file.Path, cb, token))
						{
							result = false;
						}
					}
					else
					{
						if (!SendFolderNew(0, parent, file.Path, cb, token))
						{
							result = false;
						}
					}
				}

				return result;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
				return false;
			}
			finally
			{
				EndTransaction();
			}
		}

		/// <summary>
		/// Older upload loop built on SendFile and SendFolder, which pass 0 as the parent handle to
		/// SendObjectPropList; same loop and result rules as SendFilesNew.
		/// </summary>
		private bool SendFiles(CoffeeFile parent, IReadOnlyList<PhysicalFile> files, IFileTransfer cb, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			try
			{
				bool result = true;

				foreach (PhysicalFile file in files)
				{
					if (token.IsCancellationRequested)
					{
						return true;
					}

					if (!file.IsFolder)
					{
						if (!SendFile(parent, file.Path, cb, token))
						{
							result = false;
						}
					}
					else
					{
						if (!SendFolder(parent, file.Path, cb, token))
						{
							result = false;
						}
					}
				}

				return result;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
				return false;
			}
			finally
			{
				EndTransaction();
			}
		}

		/// <summary>
		/// Passing 0 as inputParentHandle marks the top-level folder of a send. Only at that level
		/// is the total size of the local tree measured with FileSystemObject and sent to the
		/// device. Nested folders pass the handle returned for their parent folder.
		/// </summary>
		private bool SendFolderNew(uint inputParentHandle, CoffeeFile parent, string item, IFileTransfer cb, CancellationToken token)
		{
			MtpPropertyList propList = null;
			try
			{
				// A local folder that FileTool.OpenFolder cannot open fails before anything is
				// sent to the device.
				DirectoryInfo di = FileTool.OpenFolder(item);
				if (di == null)
				{
					return false;
				}

				// The folder is announced with only its name and the folder file type; the device
				// answers with the new handle, storage, parent and category through the out
				// parameters.
				propList = new MtpPropertyList();
				propList.AddNameProperty(Path.GetFileName(item));
				propList.AddFileTypeProperty(MtpFileType.FOLDER);

				UInt32 handle = 0;
				UInt32 storageID = 0;
				UInt32 categoryID = 0;
				UInt32 parentFolder = 0;
				bool result = true;
				int err = 0;
                ulong total_dirsize = 0; 

				if (inputParentHandle == 0)
				{
                    var fso = new FileSystemObject(); 
                    var localFolder = fso.GetFolder(item); 
                    total_dirsize = (ulong)localFolder.Size; 
				}

				// Failure and success of the folder creation are both reported to cb with a null
				// file record; on failure the device error code goes into the progress.
				if (!mDevice.SendObjectPropList(0, inputParentHandle, total_dirsize, propList, token, out handle, out storageID, out parentFolder, out categoryID, out err))
				{
					cb.OnFileTransfered(new TransferRecord(null, TransferDirect.SEND), new DataProgress() { Cancled = true, ErrrCode = err });
					Logger.Instance.Error("CoffeeStorage:SendFile", "SendObjectPropList failed");
					return false;
				}
				cb.OnFileTransfered(new TransferRecord(null, TransferDirect.SEND), new DataProgress());

				mFs.Get(parentFolder);
				// Built from the values the device returned and passed down as the parent node,
				// but not added to mFs here; the uploads below place themselves on the device
				// through handle.
				CoffeeFile folder = new CoffeeFile(storageID, categoryID, parentFolder, handle, item, true); 

				// Files go before subfolders; each failure marks the result false without stopping
				// the loop, and cancellation returns true.
				foreach (var fileItem in di.GetFiles())
				{
					if (token.IsCancellationRequested)
					{
						return true;
					}

					if (!SendFileNew(handle, folder, fileItem.FullName, cb, token))
					{
						result = false;
					}
				}

				foreach (var sonFolder in di.GetDirectories())
				{
					if (token.IsCancellationRequested)
					{
						return true;
					}

					// Nested folders pass this folder's handle, so they skip the size measurement
					// and are created under it.
					if (!SendFolderNew(handle, folder, sonFolder.FullName, cb, token))
					{
						result = false;
					}
				}

				return result;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
				return false;
			}
			finally
			{
				if (propList != null)
				{
					propList.Dispose(); 
				}
			}
		}

		/// <summary>
		/// Uploads one local file under intputParentHandle: announce name, MIME type and length;
		/// build a node from the returned handle, storage, parent and category; open a reader with
		/// SetSendParameterNew; stream it with SendObjectNew; index the node in mFs; re-read its
		/// basic properties so name, date, duration and thumbnail match the device; then look up a
		/// thumbnail.
		/// </summary>
		private bool SendFileNew(uint intputParentHandle, CoffeeFile parent, string item, IFileTransfer cb, CancellationToken token)
		{
			try
			{
				FileInfo fi = FileTool.OpenFile(item);
				DataProgress progress = new DataProgress();

				if (fi == null)
				{
					return false;
				}

				MtpPropertyList propList = new MtpPropertyList();
				propList.AddNameProperty(Path.GetFileName(fi.Name));
				propList.AddMimeTypeProperty(FileTool.GetMimeTypeByName(fi.Name));

				UInt32 handle = 0;
				UInt32 storageID = 0;
				UInt32 categoryID = 0;
				UInt32 parentFolder = 0;
				

				// The device error code is written straight into progress.ErrrCode, so the failure
				// report below carries it.
				if (!mDevice.SendObjectPropList(0, intputParentHandle, (ulong)fi.Length, propList, token, out handle, out storageID, out parentFolder, out categoryID, out progress.ErrrCode))
				{
					propList.Dispose();
					progress.Cancled = true; 
					cb.OnFileTransfered(new TransferRecord(null, TransferDirect.SEND), progress);
					Logger.Instance.Error("CoffeeStorage:SendFile", "SendObjectPropList failed");
					return false;
				}
				propList.Dispose();

				mFs.Get(parentFolder);


				// Built before any data is sent so its reader can be set up; it enters mFs only
				// after SendObjectNew succeeds.
				CoffeeFile file = new CoffeeFile(storageID, categoryID, parentFolder, handle, item, false);

				if (!file.SetSendParameterNew(cb, token))
				{
					progress.Cancled = true;
					cb.OnFileTransfered(new TransferRecord(file, TransferDirect.SEND), progress);
					Logger.Instance.Error("CoffeeStorage:SendFile", "SetSendParameter failed");
					return false;
				}

				// A failed stream returns false before the node is indexed.
				if (!mDevice.SendObjectNew(parentFolder, file.Reader, token))
				{
					return false;
				}

				mFs.Add(file, categoryID);

				// get back file basic properties
				MtpPropertyList retrieveFileProps = new MtpPropertyList();
				// If the refresh fails the node keeps what its constructor set, and the upload
				// still counts as successful.
				if (mDevice.GetObjectPropertyList(handle, 1 /*1: BasicPropertyRequestGroup*/, retrieveFileProps, token))
				{
					var basicProperties = GetBasicProperties(retrieveFileProps);

					file.BasicProperties.Thumbnail = basicProperties.Thumbnail;
					file.BasicProperties.Name = basicProperties.Name;
					file.BasicProperties.DateCreated = basicProperties.DateCreated;
					file.BasicProperties.Duration = basicProperties.Duration;
					file.BasicProperties.IsFolder = false;
					file.BasicProperties.ChildNum = 0;
					file.BasicProperties.ChildNum_No_Cate = 0;
				}
				retrieveFileProps.Dispose();

				// Overwrites the thumbnail from the refresh with the cache or device lookup; a
				// non-folder audio, document or compress file with no cached thumb ends up with
				// null.
				file.BasicProperties.Thumbnail = AutoGetThumb(file, token);
				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
				return false;
			}
		}

		/// <summary>
		/// Older folder upload: sends parent handle 0 and size 0, adds the folder node to mFs, and
		/// recurses through SendFile and itself. A failed folder creation returns false without
		/// calling cb, unlike SendFolderNew.
		/// </summary>
		private bool SendFolder(CoffeeFile parent, string item, IFileTransfer cb, CancellationToken token)
		{
			MtpPropertyList propList = null;
			try
			{
				DirectoryInfo di = FileTool.OpenFolder(item);
				if (di == null)
				{
					return false;
				}

				propList = new MtpPropertyList();
				propList.AddNameProperty(Path.GetFileName(item));
				propList.AddFileTypeProperty(MtpFileType.FOLDER);

				UInt32 handle = 0;
				UInt32 storageID = 0;
				UInt32 categoryID = 0;
				UInt32 parentFolder = 0;
				bool result = true;
				int err = 0;

				if (!mDevice.SendObjectPropList(0, 0, 0, propList, token, out handle, out storageID, out parentFolder, out categoryID, out err))
				{
					return false;
				}

				mFs.Get(parentFolder);
				CoffeeFile folder = new CoffeeFile(storageID, categoryID, parentFolder, handle, item, true);
				folder.SetSendParameter(null, token); 
				mFs.Add(folder, categoryID);

				foreach (var fileItem in di.GetFiles())
				{
					if (token.IsCancellationRequested)
					{
						return true;
					}

					if (!SendFile(folder, fileItem.FullName, cb, token))
					{
						result = false;
					}
				}

				foreach (var sonFolder in di.GetDirectories())
				{
					if (token.IsCancellationRequested)
					{
						return true;
					}

					if (!SendFolder(folder, sonFolder.FullName, cb, token))
					{
						result = false;
					}
				}

				return result;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
				return false;
			}
			finally
			{
				if (propList != null)
				{
					propList.Dispose();
				}
			}
		}

		/// <summary>
		/// Older single-file upload, following the same steps as SendFileNew but through
		/// SetSendParameter and SendObject, with 0 passed as the parent handle.
		/// </summary>
		private bool SendFile(CoffeeFile parent, string item, IFileTransfer cb, CancellationToken token)
		{
			try
			{
				FileInfo fi = FileTool.OpenFile(item);
				DataProgress progress = new DataProgress();

				if (fi == null)
				{
					return false;
				}

				MtpPropertyList propList = new MtpPropertyList();
				propList.AddNameProperty(Path.GetFileName(fi.Name));
				propList.AddMimeTypeProperty(FileTool.GetMimeTypeByName(fi.Name));

				UInt32 handle = 0;
				UInt32 storageID = 0;
				UInt32 categoryID = 0;
				UInt32 parentFolder = 0;

				if (!mDevice.SendObjectPropList(0, 0, (ulong)fi.Length, propList, token, out handle, out storageID, out parentFolder, out categoryID, out progress.ErrrCode))
				{
					progress.Cancled = true; 
					cb.OnFileTransfered(new TransferRecord(null, TransferDirect.SEND), progress);
					Logger.Instance.Error("CoffeeStorage:SendFile", "SendObjectPropList failed");
					return false;
				}

				mFs.Get(parentFolder);


				CoffeeFile file = new CoffeeFile(storageID, categoryID, parentFolder, handle, item, false);

				if (!file.SetSendParameter(cb, token))
				{
					progress.Cancled = true; 
					cb.OnFileTransfered(new TransferRecord(file, TransferDirect.SEND), progress);
					Logger.Instance.Error("CoffeeStorage:SendFile", "SetSendParameter failed");
					return false;
				}

				if (!mDevice.SendObject(parentFolder, file.Reader, token))
				{
					return false;
				}

				mFs.Add(file, categoryID);

				// get back file basic properties
				MtpPropertyList retrieveFileProps = new MtpPropertyList();
				if (mDevice.GetObjectPropertyList(handle, 1 /*1: BasicPropertyRequestGroup*/, retrieveFileProps, token))
				{
					var basicProperties = GetBasicProperties(retrieveFileProps);

					file.BasicProperties.Thumbnail = basicProperties.Thumbnail;
					file.BasicProperties.Name = basicProperties.Name;
					file.BasicProperties.DateCreated = basicProperties.DateCreated;
					file.BasicProperties.Duration = basicProperties.Duration;
					file.BasicProperties.IsFolder = false;
					file.BasicProperties.ChildNum = 0;
					file.BasicProperties.ChildNum_No_Cate = 0;
				}

				file.BasicProperties.Thumbnail = AutoGetThumb(file, token);
				return true; 
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SendFile", e.Message);
				return false;
			}
		}

		/// <summary>
		/// Converts a parsed MTP basic property group into CoffeeFileBasicProperties; IsFolder is
		/// true only when the object format code equals the folder file type.
		/// </summary>
		private CoffeeFileBasicProperties GetBasicProperties(MtpPropertyList propList)
		{
			MtpBasicProperties mtpBasicProperties = MtpBasicProperties.Parse(propList);
			CoffeeFileBasicProperties basicProperties = new CoffeeFileBasicProperties();

			basicProperties.Name = mtpBasicProperties.Name;
			basicProperties.Size = mtpBasicProperties.ObjectSize;
			basicProperties.IsFolder = (mtpBasicProperties.ObjectFormatCode == (ushort)MtpFileType.FOLDER);
			basicProperties.Thumbnail = mtpBasicProperties.Thumbnail;
			basicProperties.ChildNum = (int)mtpBasicProperties.ChildNum;
			basicProperties.MimeType = mtpBasicProperties.MimeType;
			basicProperties.Duration = mtpBasicProperties.Duration;
			basicProperties.ChildNum_No_Cate = (int)mtpBasicProperties.ChildNum_No_Cate;
			basicProperties.StorageID = mtpBasicProperties.StorageID; 

			// The shown date prefers DateModified and falls back to DateCreated; if neither is
			// set, DateCreated keeps its default.
			if (!string.IsNullOrEmpty(mtpBasicProperties.DateModified))
			{
				basicProperties.DateCreated = mtpBasicProperties.DateModified;
			}
			else if (!string.IsNullOrEmpty(mtpBasicProperties.DateCreated))
			{
				basicProperties.DateCreated = mtpBasicProperties.DateCreated;
			}

			DateTime dt; 
			// A value matching "yyyyMMdd HHmmss" is rewritten as "yyyy/MM/dd HH:mm:ss"; any other
			// value, including null, fails the invariant-culture parse and is kept as it is.
			if (DateTime.TryParseExact(basicProperties.DateCreated, "yyyyMMdd HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
			{
				basicProperties.DateCreated = dt.ToString("yyyy/MM/dd HH:mm:ss");
			}

			return basicProperties;
		}

		public Task<bool> DeleteFilesAsync(List<CoffeeFile> files, CancellationToken token)
		{
			return Task.Run<bool>(() =>
			{
				return DeleteFiles(files, token); 
			});
		}

		/// <summary>
		/// Deletes each file in turn under one transaction; a failed delete is logged and makes the
		/// result false, but later files are still tried. Only successful deletes are removed from
		/// mFs and the thumbnail cache. The device call receives 0 as its first argument, whereas
		/// DeleteFile passes the file's CategoryID.
		/// </summary>
		private bool DeleteFiles(List<CoffeeFile> files, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			bool result = true; 

			try
			{
				foreach (CoffeeFile file in files)
				{
					if (token.IsCancellationRequested)
					{
						return result; 
					}

					if (!mDevice.DeleteObject(0, file.Handle, token))
					{
						Logger.Instance.Error("CoffeeStorage:DeleteFiles", file.Handle + ":" + file.BasicProperties.Name + " delete failed.");
						result = false;
					}
					else
					{
						mFs.Delete(file);
						DeleteThumb(file); 
					}
				}

				return result; 
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:DeleteFiles", e.Message);
				result = false;
				return result;
			}
			finally
			{
				EndTransaction();
			}
		}

		public Task<bool> DeleteFileAsync(CoffeeFile file, CancellationToken token)
		{
			return Task.Run<bool>(() => 
			{
				return DeleteFile(file, token); 
			});
		}

		/// <summary>
		/// Single delete with the same bookkeeping as DeleteFiles; the result stays false unless
		/// the device accepts the delete.
		/// </summary>
		private bool DeleteFile(CoffeeFile file, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			bool result = false;

			try
			{
				if (!mDevice.DeleteObject(file.CategoryID, file.Handle, token))
				{
					Logger.Instance.Error("CoffeeStorage:DeleteFile", file.Handle + ":" + file.BasicProperties.Name + " delete failed.");
				}
				else
				{
					mFs.Delete(file);
					DeleteThumb(file); 
					result = true;
				}
				return result;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:DeleteFile", e.Message);
				result = false;
				return result;
			}
			finally
			{
				EndTransaction();
			}
		}

		/// <summary>
		/// Runs under the monitor for an object the device announced: loads its basic properties,
		/// creates and indexes its node under category, fills its thumbnail, then attaches it to
		/// its parent if the parent is already in mFs. A parent that is not loaded still gives
		/// true, since the node itself is indexed.
		/// </summary>
		private bool PreviewFile(UInt32 handle, UInt32 parent, UInt32 category, uint storageID, CancellationToken token)
		{
			if (!BeginTranscation(token))
			{
				return false;
			}

			bool result = false; 

			try
			{
				Logger.Instance.Error("CoffeeDevice:PreviewFile", string.Format("{0}:{1}:{2}:{3} file added", handle, parent, category, storageID));

				MtpPropertyList loadListNew = new MtpPropertyList();
				// The property list is disposed on both outcomes before the node is built.
				if (mDevice.GetObjectPropertyList(handle, 1, loadListNew, token) == false)
				{
					Logger.Instance.Error("CoffeeDevice:PreviewFile", "get object props failed");
					loadListNew.Dispose();
					return false;
				}
				var basicProperties = GetBasicProperties(loadListNew);
				loadListNew.Dispose();
				CoffeeFile f = new CoffeeFile(storageID, category, parent, handle, basicProperties);
				mFs.Add(f, category);
				f.BasicProperties.Thumbnail = AutoGetThumb(f, token); 
				
				CoffeeFile parentFile = mFs.Get(parent);
				if (parentFile == null)  // parent folder not loaded.
				{
					Logger.Instance.Error("CoffeeDevice:PreviewFile", "parent folder not loaded"); 
					return true;
				}

				// fix root file with virtual child folder.
				if (category == (uint)CoffeeFileCategory.CATEGORY_PICTURE && !parentFile.Parent(category))
				{
					// For a picture-category object whose parent is not yet linked to that
					// category, the parent is first added as a child of the category node and
					// records the category as another parent, then receives the new file.
					CoffeeFile categoryFile = mFs.Get(category);
					categoryFile.Add(parentFile);
					parentFile.AddParent(category);
					parentFile.Add(f);
				}
				else
				{
					parentFile.Add(f);
				}

				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:SaveFile", e.Message);
				result =  false;
				return result;
			}
			finally
			{
				EndTransaction();
			}
		}

		public void OnFileAdded(UInt32 handle, UInt32 parent, UInt32 category, UInt32 storageID)
		{
			// Device callback. A handle already in mFs is ignored; otherwise the load runs on a
			// background task with no cancellation, and this call returns before it finishes.
			Logger.Instance.Error("CoffeeDevice:OnFileAdded", string.Format("{0} file added", handle));

			if (mFs.Get(handle) != null)
			{
				Logger.Instance.Error("CoffeeDevice:OnFileAdded", string.Format("{0} file already existed", handle));
				return; 
			}

			Task.Run(() =>
			{
				// PreviewFile waits for the monitor, so the addition is processed only after a
				// transaction in progress releases it; sinks hear of the file only if PreviewFile
				// returns true and the node can be found afterwards.
				if (PreviewFile(handle, parent, category, storageID, CancellationToken.None))
				{
					CoffeeFile f = mFs.Get(handle);
					if (f != null)
					{
						foreach (ICoffeeFileChanged sink in mFileChangedHandlerList)
						{
							if (sink != null)
							{
								// Each sink is called in its own try, so one throwing sink does
								// not stop the others from being notified.
								try
								{
									sink.OnFileAdded(f);
								}
								catch (Exception e)
								{
									Logger.Instance.Error("CoffeeStorage:OnFileAdded", e.Message);
								}
							}
						}
					}
				}
			});
		}

		public void OnFileDeleted(UInt32 handle)
		{
			// Only notifies sinks about a node already in mFs; it does not remove the node from
			// mFs or the thumbnail cache, and unknown handles are ignored.
			try
			{
				Logger.Instance.Error("CoffeeDevice:PreviewFile", string.Format("{0} file deleted", handle));

				CoffeeFile f = mFs.Get(handle);
				if (f != null)
				{
					foreach (ICoffeeFileChanged sink in mFileChangedHandlerList)
					{
						if (sink != null)
						{
							try
							{
								sink.OnFileDeleted(f);
							}
							catch (Exception e)
							{
								Logger.Instance.Error("CoffeeStorage:OnFileAdded", e.Message);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Error("CoffeeStorage:OnFileDeleted", e.Message);
			}
		}
	}
}
