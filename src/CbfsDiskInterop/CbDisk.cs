/*
 * Wraps one native virtual disk object from the cbfsdisk22 library. The constructor creates the
 * native instance and gives it a static callback plus a GCHandle to this object as context. Typed
 * getters and setters then read and write numbered properties, and the public methods run numbered
 * operations through the single Do entry point. Native code calls back into DispatchCallback,
 * which finds the instance again, serves storage stream requests itself, forwards disk events to
 * the IDiskEvents receiver and turns any exception into the native event error. Under Mono on Unix
 * or macOS strings travel as ANSI with base ids; elsewhere they travel as UTF-16 with ids raised
 * by 10000.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using CbfsDiskInterop;
#pragma warning disable 0219, 0169

namespace CbfsDiskInterop {
/// <summary>Represents the native virtual disk object.</summary>
internal sealed class CbDisk : IDisposable {
	public string ModuleName = "CBFSDisk";

	/// <summary>
	/// Native object handle. It is zero if creation failed and after Release, and most accessors
	/// and operations test it so that a released object returns defaults or does nothing instead of
	/// calling native code.
	/// </summary>
	private IntPtr Hnd = IntPtr.Zero;

	/// <summary>
	/// Receiver for disk events. When it is null, DispatchCallback returns 0 at once and handles no
	/// event, including the storage stream events numbered 500 and up.
	/// </summary>
	private IDiskEvents _events = null;

	/// <summary>
	/// Holding the delegate in an instance field keeps it reachable as long as this object lives,
	/// so the function pointer handed to CBFSDisk_CBDisk_Create stays callable.
	/// </summary>
	private unsafe DiskIoCallback _callback = new DiskIoCallback(CbDisk.DispatchCallback);

	/// <summary>
	/// Set by Release so that a later Dispose or finalizer run does not destroy the native object
	/// or free the GCHandle a second time.
	/// </summary>
	private bool _isDisposed = false;

	/// <summary>
	/// Maps the 32-bit index that native code passes by pointer in storage events to the managed
	/// stream serving it. A lookup of an absent index yields null.
	/// </summary>
	private Dictionary<int, Stream> _streams = new Dictionary<int, Stream>();

	private MountingPointHandleList _mountingPoints = null;

	/// <summary>
	/// Handle to this instance, passed to native code as the callback context and turned back into
	/// the object in DispatchCallback. It is freed in Release.
	/// </summary>
	GCHandle _pinnedHandle;

	/// <summary>
	/// Cached platform test. It is null until IsUnix first computes it and constant afterwards.
	/// </summary>
	static bool? _isUnix;

	#region Imports

	/// <summary>
	/// Creates the native object. The delegate and the context pointer are what native code later
	/// passes back into DispatchCallback.
	/// </summary>
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Create", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern IntPtr CBFSDisk_CBDisk_Create(DiskIoCallback m_pDefaultEventDelegates, IntPtr lpContext, string lpOptions, int noFrameworks);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Destroy", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_Destroy(IntPtr lpObj);

	/// <summary>
	/// One native Get function imported under several signatures. The return value is read as an
	/// int, a pointer, or a bool, and 64-bit values come back through lpVal instead.
	/// </summary>
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern unsafe int CBFSDisk_CBDisk_Get(IntPtr lpObj, int propid, int arridx, int cbVal, long* lpVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern unsafe IntPtr CBFSDisk_CBDisk_GetLong(IntPtr lpObj, int propid, int arridx, int cbVal, long* lpVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern unsafe bool CBFSDisk_CBDisk_GetBool(IntPtr lpObj, int propid, int arridx, int cbVal, long* lpVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Get", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern unsafe IntPtr CBFSDisk_CBDisk_GetPtr(IntPtr lpObj, int propid, int arridx, int cbVal, long* lpVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Get", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	static extern unsafe IntPtr CBFSDisk_CBDisk_Get_W(IntPtr lpObj, int propid, int arridx, int cbVal, long* lpVal);

	/// <summary>
	/// One native Set function with overloads that pass an int, a long by reference, a bool, an
	/// ANSI string, or (Set_W) a UTF-16 string. Each returns a nonzero error code on failure.
	/// </summary>
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_Set(IntPtr lpObj, int propid, int arridx, int val, int cbVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_Set(IntPtr lpObj, int propid, int arridx, ref long val, int cbVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_Set(IntPtr lpObj, int propid, int arridx, bool val, int cbVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Set", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_Set(IntPtr lpObj, int propid, int arridx, string val, int cbVal);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Set", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_Set_W(IntPtr lpObj, int propid, int arridx, string val, int cbVal);

	/// <summary>
	/// Generic operation call. It takes a method id, the count of input slots, parallel arrays of
	/// pointer-sized slots and sizes, and an optional pointer that receives a 64-bit result.
	/// </summary>
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_Do", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern unsafe int CBFSDisk_CBDisk_Do(IntPtr lpObj, int methid, int cparam, IntPtr* param, int* cbparam, long* lpResult);

	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_GetLastErrorCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_GetLastErrorCode(IntPtr lpObj);
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_GetLastError", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern IntPtr CBFSDisk_CBDisk_GetLastError(IntPtr lpObj);

	/// <summary>
	/// The event error code is what DispatchCallback returns to native code after each event.
	/// </summary>
	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_GetEventErrorCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_GetEventErrorCode(IntPtr lpObj);

	[DllImport("cbfsdisk22", EntryPoint = "CBFSDisk_CBDisk_SetEventErrorAndCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
	static extern int CBFSDisk_CBDisk_SetEventErrorAndCode(IntPtr lpObj, int errorCode, string description);

	// This function is needed here to silently call it during initialization (to avoid errors in strict environments)
	[DllImport("crypto", EntryPoint = "X509_TRUST_cleanup")]
	protected static extern void X509_TRUST_cleanup();

	// This function is needed here to silently call it during initialization (to avoid errors in strict environments)
	[DllImport("ssl", EntryPoint = "SSL_load_error_strings")]
	protected static extern void SSL_load_error_strings();

	// This function is needed here to silently call it during initialization (to avoid errors in strict environments)
	[DllImport("libz", EntryPoint = "inflateEnd")]
	protected static extern int inflateEnd(IntPtr strm);
	#endregion

	public void SetModuleName(string name) {
		ModuleName = name;
	}

	private string GetLastErrorText(IntPtr handle) {
		return string.Copy(Marshal.PtrToStringAnsi(CBFSDisk_CBDisk_GetLastError(handle)));
	}

	private int GetLastErrorCode(IntPtr handle) {
		return CBFSDisk_CBDisk_GetLastErrorCode(handle);
	}

	private int GetEventErrorCode(IntPtr handle) {
		return CBFSDisk_CBDisk_GetEventErrorCode(handle);
	}

	/// <summary>
	/// Stores the error that the current event returns to native code. A null argument resets it to
	/// code 0 with no description, and a CbDiskException passes its own code and message.
	/// </summary>
	public void SetEventError(CbDiskException error) {
		if (error == null) {
			CBFSDisk_CBDisk_SetEventErrorAndCode(Hnd, 0, null);
		}
		else {
			CBFSDisk_CBDisk_SetEventErrorAndCode(Hnd, error.Code, error.Message);
		}
	}

	/// <summary>
	/// The events object must implement IDiskEvents or the cast throws before any native object
	/// exists. A null events object is accepted, and every callback then returns 0.
	/// </summary>
	public unsafe CbDisk(Object events, Object config, String licenseKey) {
		_events = (IDiskEvents) events;
		_pinnedHandle = GCHandle.Alloc(this);
		// The last argument is 0 under Mono on Unix or macOS and 1 elsewhere. A zero handle aborts
		// construction, and the GCHandle already allocated is freed only if Release runs.
		Hnd = CBFSDisk_CBDisk_Create(_callback, (IntPtr) _pinnedHandle, null, (IsUnix() ? 0 : 1));
		if (Hnd == IntPtr.Zero) throw new CbDiskException(-1, "Fatal error: cannot create internal object.");

		// Passes the license key under property 8007. The returned error code is not checked here,
		// so a rejected key does not stop construction.
		CBFSDisk_CBDisk_Set(Hnd, 8007, 0, licenseKey, 0);
		// Built after the handle exists, because the list is given this instance to work through.
		_mountingPoints = new MountingPointHandleList(this);
	}

	/// <summary>
	/// The finalizer passes false, but Release does not read its argument, so finalization does the
	/// same cleanup as Dispose.
	/// </summary>
	~CbDisk() {
		Release(false);
	}

	/// <summary>
	/// Swallows every exception from InitializeNative. A missing library there then cannot make
	/// type initialization fail, which would leave the whole class unusable.
	/// </summary>
	static CbDisk() {
		_isUnix = null;
		try {
			InitializeNative();
		}
		catch {
		}
	}

	/// <summary>
	/// Calls into the libz, crypto and ssl libraries only under the Mono runtime on Unix or macOS.
	/// A missing library raises DllNotFoundException, which the static constructor discards.
	/// </summary>
	static void InitializeNative() {
		if ((Type.GetType("Mono.Runtime") != null)
				&& ((Environment.OSVersion.Platform == PlatformID.Unix) || (Environment.OSVersion.Platform == PlatformID.MacOSX))) {
			inflateEnd(IntPtr.Zero);
			X509_TRUST_cleanup();
			SSL_load_error_strings();
		}
	}

	/// <summary>
	/// True only when the Mono.Runtime type can be loaded and the platform is Unix or MacOSX.
	/// Another runtime on Linux therefore takes the Windows path with UTF-16 strings and ids raised
	/// by 10000.
	/// </summary>
	static bool IsUnix() {
		if (_isUnix == null) {
			_isUnix = ((Type.GetType("Mono.Runtime") != null)
					&& ((Environment.OSVersion.Platform == PlatformID.Unix) || (Environment.OSVersion.Platform == PlatformID.MacOSX)));
		}
		return _isUnix.Value;
	}

	/// <summary>Releases the native object.</summary>
	public void Dispose() {
		// Release runs first so that the native object is gone before finalization is suppressed.
		Release(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>Releases the native object once.</summary>
	public void Release(bool disposing) {
		// The flag is read outside the lock, so two threads can both reach the lock. Inside it,
		// the zero check keeps the native destroy from running twice.
		if (!_isDisposed) {
			lock (this) {
				if (Hnd != IntPtr.Zero) CBFSDisk_CBDisk_Destroy(Hnd);
				// Zeroing the handle makes later property calls return defaults and later
				// operations skip the native call.
				Hnd = IntPtr.Zero;

				_pinnedHandle.Free();
			}
		}
		_isDisposed = true;
	}

	// Method to get Stream from a pointer to the stream index
	internal Stream GetStreamFromHandle(IntPtr pstm) {
		// Native code passes a pointer to a 32-bit stream index rather than the index itself.
		return GetStream(Marshal.ReadInt32(pstm));
	}

	// Method to get Stream from stream index
	internal Stream GetStream(int index) {
		Stream stm = null;
		_streams.TryGetValue(index, out stm);
		return stm;
	}

	/// <summary>
	/// Static entry point for every native event. Its return value is the event error code native
	/// code reads back, which is 0 unless a handler or the catch block set one.
	/// </summary>
	internal static unsafe int DispatchCallback(IntPtr pObj, int eventId, int cparam, IntPtr* param, int* cbparam) {
		// pObj is the GCHandle value given at creation, and converting it back yields this CbDisk
		// instance.
		CbDisk obj = (CbDisk) ((GCHandle) pObj).Target;
		if ((obj == null) || (obj._events == null)) return 0;
		// Marks the handler as depending on the current OS thread until the finally block ends it,
		// whatever path the event takes.
		Thread.BeginThreadAffinity();
		try {
			switch (eventId) {
				case 500: // StgRead
					Stream stmRead = obj.GetStreamFromHandle(param[0]);
					// Allocates exactly the byte count native code requested in cbparam[1]. For a
					// request of 4096 where the stream returns 1000, cbparam[1] becomes 1000, but
					// all 4096 buffer bytes are copied to param[1].
					byte[] bufRead = new byte[cbparam[1]];
					cbparam[1] = stmRead.Read(bufRead, 0, bufRead.Length);
					Marshal.Copy(bufRead, 0, param[1], bufRead.Length);
					break;
				case 501: // StgWrite
					Stream stmWrite = obj.GetStreamFromHandle(param[0]);
					byte[] bufWrite = new byte[cbparam[1]];
					// Copies cbparam[1] bytes from the native buffer, writes them all to the
					// stream and reports that full count back as written.
					Marshal.Copy(param[1], bufWrite, 0, cbparam[1]);
					stmWrite.Write(bufWrite, 0, bufWrite.Length);
					cbparam[1] = bufWrite.Length;
					break;
				case 502: // StgSeek
					Stream stmSeek = obj.GetStreamFromHandle(param[0]);
					// param[1] points to a 64-bit offset and param[2] to a 32-bit SeekOrigin. The
					// new position is written back into the slot the offset came from.
					long dlibMove = Marshal.ReadInt64(param[1]);
					SeekOrigin dwOrigin = (SeekOrigin) Marshal.ReadInt32(param[2]);
					// The position is written pointer-sized, so the full 64-bit value fits only
					// where IntPtr is 8 bytes.
					Marshal.WriteIntPtr(param[1], (IntPtr) stmSeek.Seek(dlibMove, dwOrigin));
					break;
				case 503: // StgFlush
					Stream stmFlush = obj.GetStreamFromHandle(param[0]);
					stmFlush.Flush();
					break;
				case 504: // StgClose
					Stream stmClose = obj.GetStreamFromHandle(param[0]);
					// Close is the only stream event that tolerates an index with no registered
					// stream. The others then throw NullReferenceException, which the catch block
					// reports as an event error.
					if (stmClose != null) stmClose.Close();
					break;
				case 506: // StgLength
					Stream stmLength = obj.GetStreamFromHandle(param[0]);
					// Length and Position are both returned through param[1] as pointer-sized
					// values, the same way Seek returns its result.
					Marshal.WriteIntPtr(param[1], (IntPtr) stmLength.Length);
					break;
				case 510: // StgPosition
					Stream stmPosition = obj.GetStreamFromHandle(param[0]);
					Marshal.WriteIntPtr(param[1], (IntPtr) stmPosition.Position);
					break;
				case 1: // DiskRead
					// Disk events pass the raw argument count, slots and sizes unchanged to the
					// IDiskEvents receiver, which decodes them.
					obj._events.FireDiskRead(cparam, param, cbparam);
					break;
				case 2: // DiskWrite
					obj._events.FireDiskWrite(cparam, param, cbparam);
					break;
				case 3: // Ejected
					obj._events.FireEjected(cparam, param, cbparam);
					break;
				case 4: // Error
					obj._events.FireError(cparam, param, cbparam);
					break;
				case 5: // Flush
					obj._events.FireFlush(cparam, param, cbparam);
					break;
				case 6: // GetDiskSize
					obj._events.FireGetDiskSize(cparam, param, cbparam);
					break;
			}
		}
		catch (Exception ex) {
			// Any exception from a handler becomes event error code -1 with the exception's
			// message, so native code receives a failure instead of an exception crossing the
			// boundary.
			obj.SetEventError(new CbDiskException(ex, -1, ex.Message));
		}
		finally {
			Thread.EndThreadAffinity();
		}
		// Returns whatever event error is now set, so a handler that called SetEventError itself
		// has its code delivered even when no exception occurred.
		return obj.GetEventErrorCode(obj.Hnd);
	}

	/// <summary>
	/// Reads property 8000 as a code page and returns its Encoding BodyName. It returns null when
	/// the handle is zero or when any step throws, such as an unknown code page.
	/// </summary>
	internal unsafe string GetCharsetName() {
		// Determine if CodePage was set.  If not, determine based on system settings
		if (Hnd == IntPtr.Zero) return null;
		try {
			int codePage = CBFSDisk_CBDisk_Get(Hnd, 8000, 0, 0, null);
			// A code page of 0 means none was set. On the Mono Unix path it becomes 28591, while
			// elsewhere 0 goes to Encoding.GetEncoding as the system default.
			if ((codePage == 0) && IsUnix()) codePage = 28591;
			return Encoding.GetEncoding(codePage).BodyName;
		}
		catch {
			return null;
		}
	}

	/// <summary>
	/// Reads property 8001 as an ANSI string pointer. The string is copied only after the last
	/// error code is checked.
	/// </summary>
	internal unsafe string GetDiagnosticText() {
		if (Hnd == IntPtr.Zero) return null;
		IntPtr ret = CBFSDisk_CBDisk_GetPtr(Hnd, 8001, 0, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return Marshal.PtrToStringAnsi(ret);
	}

	internal void SetDiagnosticText(string value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 8001, 0, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe bool GetActive() {
		if (Hnd == IntPtr.Zero) return false;
		// Getter pattern shared by the property methods below: read the value first, then query
		// the last error code and throw CbDiskException with the native text if it is nonzero.
		// With a zero handle they return false, 0 or "" without calling native code.
		bool ret = CBFSDisk_CBDisk_GetBool(Hnd, 1, 0, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal unsafe int GetMountingPointCount() {
		if (Hnd == IntPtr.Zero) return 0;
		int ret = CBFSDisk_CBDisk_Get(Hnd, 2, 0, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal void SetMountingPointCount(int value) {
		if (Hnd == IntPtr.Zero) return;
		// Setter pattern shared below: a nonzero return from Set throws with the native error
		// text, while a zero handle makes the call a silent no-op.
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 2, 0, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe long GetMountingPointAuthenticationId(int index) {
		if (Hnd == IntPtr.Zero) return 0;
		long ret = 0;
		// 64-bit properties arrive through the pointer to ret, not through the return value, which
		// this overload reads as a pointer and ignores.
		CBFSDisk_CBDisk_GetLong(Hnd, 3, index, 0, &ret);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal void SetMountingPointAuthenticationId(int index, long value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 3, index, ref value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe int GetMountingPointFlags(int index) {
		if (Hnd == IntPtr.Zero) return 0;
		int ret = CBFSDisk_CBDisk_Get(Hnd, 4, index, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal void SetMountingPointFlags(int index, int value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 4, index, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe string GetMountingPointName(int index) {
		if (Hnd == IntPtr.Zero) return "";
		// Mounting point names use property 5 with ANSI strings on the Unix path and property
		// 10005 with UTF-16 strings elsewhere. Decoding must match the branch that fetched the
		// pointer.
		IntPtr pret = IsUnix() ? CBFSDisk_CBDisk_GetPtr(Hnd, 5, index, 0, null) : CBFSDisk_CBDisk_Get_W(Hnd, 10005, index, 0, null);
		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return IsUnix() ? Marshal.PtrToStringAnsi(pret) : Marshal.PtrToStringUni(pret);
	}

	internal void SetMountingPointName(int index, string value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = IsUnix() ? CBFSDisk_CBDisk_Set(Hnd, 5, index, value, 0) : CBFSDisk_CBDisk_Set_W(Hnd, 10005, index, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe bool GetReadOnly() {
		if (Hnd == IntPtr.Zero) return false;
		bool ret = CBFSDisk_CBDisk_GetBool(Hnd, 6, 0, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal void SetReadOnly(bool value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 6, 0, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe int GetStorageCharacteristics() {
		if (Hnd == IntPtr.Zero) return 0;
		int ret = CBFSDisk_CBDisk_Get(Hnd, 7, 0, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal void SetStorageCharacteristics(int value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 7, 0, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe string GetStorageGUID() {
		if (Hnd == IntPtr.Zero) return "";
		// Same split as the mounting point name: property 8 with ANSI on the Unix path, property
		// 10008 with UTF-16 elsewhere.
		IntPtr pret = IsUnix() ? CBFSDisk_CBDisk_GetPtr(Hnd, 8, 0, 0, null) : CBFSDisk_CBDisk_Get_W(Hnd, 10008, 0, 0, null);
		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return IsUnix() ? Marshal.PtrToStringAnsi(pret) : Marshal.PtrToStringUni(pret);
	}

	internal void SetStorageGUID(string value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = IsUnix() ? CBFSDisk_CBDisk_Set(Hnd, 8, 0, value, 0) : CBFSDisk_CBDisk_Set_W(Hnd, 10008, 0, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe bool GetStoragePresent() {
		if (Hnd == IntPtr.Zero) return false;
		bool ret = CBFSDisk_CBDisk_GetBool(Hnd, 9, 0, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal unsafe int GetStorageType() {
		if (Hnd == IntPtr.Zero) return 0;
		int ret = CBFSDisk_CBDisk_Get(Hnd, 10, 0, 0, null);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal void SetStorageType(int value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 10, 0, value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal unsafe long GetTag() {
		if (Hnd == IntPtr.Zero) return 0;
		long ret = 0;
		CBFSDisk_CBDisk_GetLong(Hnd, 11, 0, 0, &ret);

		int errorCode = CBFSDisk_CBDisk_GetLastErrorCode(Hnd);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
		return ret;
	}

	internal void SetTag(long value) {
		if (Hnd == IntPtr.Zero) return;
		int errorCode = CBFSDisk_CBDisk_Set(Hnd, 11, 0, ref value, 0);
		if (errorCode != 0) throw new CbDiskException(errorCode, GetLastErrorText(Hnd));
	}

	internal MountingPointHandleList GetMountingPoints() {
		// Returns the list built in the constructor, which stays the same object for this
		// instance's lifetime.
		return _mountingPoints;
	}

	/// <summary>
	/// Operation pattern used below: stackalloc slot and size arrays one larger than the input
	/// count, zero the sizes, marshal strings into unmanaged memory, call Do, free that memory,
	/// then throw on a nonzero result. With a zero handle Do is skipped and the result counts as
	/// success.
	/// </summary>
	public unsafe void AddMountingPoint(string mountingPoint, int flags, long authenticationId) {
		IntPtr* param = stackalloc IntPtr[4]; int* cbparam = stackalloc int[4];
		for (int i = 0; i <= 3; i++) {
			cbparam[i] = 0;
		}

		// Strings are copied to unmanaged memory with an explicit terminator added, as ANSI on the
		// Unix path and UTF-16 elsewhere.
		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(mountingPoint + "\0") : Marshal.StringToHGlobalUni(mountingPoint + "\0"));
		param[1] = (IntPtr) flags;
		// The authentication id goes in an 8-byte unmanaged block whose address fills the slot, so
		// all 64 bits reach native code even where IntPtr is 4 bytes.
		param[2] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(long)));
		Marshal.WriteInt64(param[2], authenticationId);

		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 2 : 10002), 3, param, cbparam, null) : 0);

		// Both unmanaged blocks are freed before the error check, so a failing call does not leave
		// them allocated.
		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (param[2] != IntPtr.Zero) Marshal.FreeHGlobal(param[2]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	/// <summary>Gets the value of the specified property.</summary>
	public unsafe string Config(string configurationString) {
		if (configurationString == "LastError") {
			return GetLastErrorText(Hnd);
		}
		if (configurationString == "LastErrorCode") {
			return GetLastErrorCode(Hnd).ToString() ?? "";
		}
		IntPtr* param = stackalloc IntPtr[2]; int* cbparam = stackalloc int[2];
		for (int i = 0; i <= 1; i++) {
			cbparam[i] = 0;
		}

		// Unlike the other operations, Config always sends ANSI text and uses id 3 on every
		// platform.
		param[0] = Marshal.StringToHGlobalAnsi(configurationString + "\0");
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, 3, 1, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		// The native call fills slot 1 with a pointer to the result text, which is read as ANSI.
		return Marshal.PtrToStringAnsi(param[1]);
	}

	public unsafe void CreateStorage() {
		IntPtr* param = stackalloc IntPtr[1]; int* cbparam = stackalloc int[1];
		for (int i = 0; i <= 0; i++) {
			cbparam[i] = 0;
		}

		// Takes no inputs. The one-slot arrays exist only to give Do valid pointers.
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 4 : 10004), 0, param, cbparam, null) : 0);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe void DeleteStorage(bool forceUnmount) {
		IntPtr* param = stackalloc IntPtr[2]; int* cbparam = stackalloc int[2];
		for (int i = 0; i <= 1; i++) {
			cbparam[i] = 0;
		}

		// The bool travels as 1 or 0 in a pointer-sized slot.
		param[0] = (IntPtr) (forceUnmount ? 1 : 0);
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 5 : 10005), 1, param, cbparam, null) : 0);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe int GetDriverStatus(string productGUID, int module) {
		IntPtr* param = stackalloc IntPtr[3]; int* cbparam = stackalloc int[3];
		for (int i = 0; i <= 2; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(productGUID + "\0") : Marshal.StringToHGlobalUni(productGUID + "\0"));
		param[1] = (IntPtr) module;
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 6 : 10006), 2, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		// The status comes back in slot 2, and only its low 32 bits are kept. A slot holding
		// 0x100000007 yields 7, and one holding 0xFFFFFFFF yields -1.
		return (int) (param[2].ToInt64() & 0xFFFFFFFF);
	}

	public unsafe long GetModuleVersion(string productGUID, int module) {
		IntPtr* param = stackalloc IntPtr[3]; int* cbparam = stackalloc int[3];
		for (int i = 0; i <= 2; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(productGUID + "\0") : Marshal.StringToHGlobalUni(productGUID + "\0"));
		param[1] = (IntPtr) module;
		long longResult = 0;
		// The version is 64-bit, so it arrives through the lpResult pointer rather than a slot. It
		// stays 0 when the handle is zero.
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 7 : 10007), 2, param, cbparam, &longResult) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		return longResult;
	}

	public unsafe void Initialize(string productGUID) {
		IntPtr* param = stackalloc IntPtr[2]; int* cbparam = stackalloc int[2];
		for (int i = 0; i <= 1; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(productGUID + "\0") : Marshal.StringToHGlobalUni(productGUID + "\0"));
		// Sends the product GUID as the only input.
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 8 : 10008), 1, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe int Install(string cabFileName, string productGUID, string pathToInstall, int modulesToInstall, int flags) {
		IntPtr* param = stackalloc IntPtr[6]; int* cbparam = stackalloc int[6];
		for (int i = 0; i <= 5; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(cabFileName + "\0") : Marshal.StringToHGlobalUni(cabFileName + "\0"));
		param[1] = (IsUnix() ? Marshal.StringToHGlobalAnsi(productGUID + "\0") : Marshal.StringToHGlobalUni(productGUID + "\0"));
		param[2] = (IsUnix() ? Marshal.StringToHGlobalAnsi(pathToInstall + "\0") : Marshal.StringToHGlobalUni(pathToInstall + "\0"));
		param[3] = (IntPtr) modulesToInstall;
		param[4] = (IntPtr) flags;
		// Five inputs fill slots 0 to 4. The three path and GUID strings are freed after the call,
		// and the result is read from slot 5 with the same low-32-bit masking as GetDriverStatus.
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 9 : 10009), 5, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (param[1] != IntPtr.Zero) Marshal.FreeHGlobal(param[1]);
		if (param[2] != IntPtr.Zero) Marshal.FreeHGlobal(param[2]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		return (int) (param[5].ToInt64() & 0xFFFFFFFF);
	}

	public unsafe bool IsIconRegistered(string iconId) {
		IntPtr* param = stackalloc IntPtr[2]; int* cbparam = stackalloc int[2];
		for (int i = 0; i <= 1; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(iconId + "\0") : Marshal.StringToHGlobalUni(iconId + "\0"));
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 10 : 10010), 1, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
		// The answer is slot 1, and any nonzero value counts as true.
		return param[1] != IntPtr.Zero;
	}

	public unsafe void MountMedia(int timeout) {
		IntPtr* param = stackalloc IntPtr[2]; int* cbparam = stackalloc int[2];
		for (int i = 0; i <= 1; i++) {
			cbparam[i] = 0;
		}

		// The timeout is passed by value in slot 0, and no memory needs freeing.
		param[0] = (IntPtr) timeout;
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 11 : 10011), 1, param, cbparam, null) : 0);

		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe bool RegisterIcon(string iconPath, string productGUID, string iconId) {
		IntPtr* param = stackalloc IntPtr[4]; int* cbparam = stackalloc int[4];
		for (int i = 0; i <= 3; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(iconPath + "\0") : Marshal.StringToHGlobalUni(iconPath + "\0"));
		param[1] = (IsUnix() ? Marshal.StringToHGlobalAnsi(productGUID + "\0") : Marshal.StringToHGlobalUni(productGUID + "\0"));
		param[2] = (IsUnix() ? Marshal.StringToHGlobalAnsi(iconId + "\0") : Marshal.StringToHGlobalUni(iconId + "\0"));
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 12 : 10012), 3, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (param[1] != IntPtr.Zero) Marshal.FreeHGlobal(param[1]);
		if (param[2] != IntPtr.Zero) Marshal.FreeHGlobal(param[2]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		// Three strings fill slots 0 to 2, and the result is slot 3, where any nonzero value means
		// true.
		return param[3] != IntPtr.Zero;
	}

	public unsafe void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId) {
		IntPtr* param = stackalloc IntPtr[5]; int* cbparam = stackalloc int[5];
		for (int i = 0; i <= 4; i++) {
			cbparam[i] = 0;
		}

		// The index goes first by value. The name and the 8-byte authentication id block follow,
		// and both are freed after the call as in AddMountingPoint.
		param[0] = (IntPtr) index;
		param[1] = (IsUnix() ? Marshal.StringToHGlobalAnsi(mountingPoint + "\0") : Marshal.StringToHGlobalUni(mountingPoint + "\0"));
		param[2] = (IntPtr) flags;
		param[3] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(long)));
		Marshal.WriteInt64(param[3], authenticationId);

		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 13 : 10013), 4, param, cbparam, null) : 0);

		if (param[1] != IntPtr.Zero) Marshal.FreeHGlobal(param[1]);
		if (param[3] != IntPtr.Zero) Marshal.FreeHGlobal(param[3]);

		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe void ResetIcon() {
		IntPtr* param = stackalloc IntPtr[1]; int* cbparam = stackalloc int[1];
		for (int i = 0; i <= 0; i++) {
			cbparam[i] = 0;
		}

		// No inputs, as in CreateStorage.
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 14 : 10014), 0, param, cbparam, null) : 0);

		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe void SetIcon(string iconId) {
		IntPtr* param = stackalloc IntPtr[2]; int* cbparam = stackalloc int[2];
		for (int i = 0; i <= 1; i++) {
			cbparam[i] = 0;
		}

		// Sends one icon id string, which is freed before the error check.
		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(iconId + "\0") : Marshal.StringToHGlobalUni(iconId + "\0"));
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 15 : 10015), 1, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe bool ShutdownSystem(string shutdownPrompt, int timeout, bool forceCloseApps, bool reboot) {
		IntPtr* param = stackalloc IntPtr[5]; int* cbparam = stackalloc int[5];
		for (int i = 0; i <= 4; i++) {
			cbparam[i] = 0;
		}

		// The prompt string and three by-value slots are inputs. The two bools become 1 or 0, and
		// slot 4 returns the result, where nonzero means true.
		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(shutdownPrompt + "\0") : Marshal.StringToHGlobalUni(shutdownPrompt + "\0"));
		param[1] = (IntPtr) timeout;
		param[2] = (IntPtr) (forceCloseApps ? 1 : 0);
		param[3] = (IntPtr) (reboot ? 1 : 0);
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 16 : 10016), 4, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		return param[4] != IntPtr.Zero;
	}

	public unsafe int Uninstall(string cabFileName, string productGUID, string installedPath, int flags) {
		IntPtr* param = stackalloc IntPtr[5]; int* cbparam = stackalloc int[5];
		for (int i = 0; i <= 4; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(cabFileName + "\0") : Marshal.StringToHGlobalUni(cabFileName + "\0"));
		param[1] = (IsUnix() ? Marshal.StringToHGlobalAnsi(productGUID + "\0") : Marshal.StringToHGlobalUni(productGUID + "\0"));
		param[2] = (IsUnix() ? Marshal.StringToHGlobalAnsi(installedPath + "\0") : Marshal.StringToHGlobalUni(installedPath + "\0"));
		param[3] = (IntPtr) flags;
		// Four inputs, then slot 4 returns a value masked to its low 32 bits as in
		// GetDriverStatus.
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 17 : 10017), 4, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (param[1] != IntPtr.Zero) Marshal.FreeHGlobal(param[1]);
		if (param[2] != IntPtr.Zero) Marshal.FreeHGlobal(param[2]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		return (int) (param[4].ToInt64() & 0xFFFFFFFF);
	}

	public unsafe void UnmountMedia(bool forceUnmount) {
		IntPtr* param = stackalloc IntPtr[2]; int* cbparam = stackalloc int[2];
		for (int i = 0; i <= 1; i++) {
			cbparam[i] = 0;
		}

		// The force flag becomes 1 or 0 in slot 0, matching DeleteStorage.
		param[0] = (IntPtr) (forceUnmount ? 1 : 0);
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 18 : 10018), 1, param, cbparam, null) : 0);

		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));
	}

	public unsafe bool UnregisterIcon(string productGUID, string iconId) {
		IntPtr* param = stackalloc IntPtr[3]; int* cbparam = stackalloc int[3];
		for (int i = 0; i <= 2; i++) {
			cbparam[i] = 0;
		}

		param[0] = (IsUnix() ? Marshal.StringToHGlobalAnsi(productGUID + "\0") : Marshal.StringToHGlobalUni(productGUID + "\0"));
		param[1] = (IsUnix() ? Marshal.StringToHGlobalAnsi(iconId + "\0") : Marshal.StringToHGlobalUni(iconId + "\0"));
		// Two strings go in, both freed afterwards, and slot 2 returns the result, where nonzero
		// means true.
		int retVal = (Hnd != IntPtr.Zero ? CBFSDisk_CBDisk_Do(Hnd, (IsUnix() ? 19 : 10019), 2, param, cbparam, null) : 0);

		if (param[0] != IntPtr.Zero) Marshal.FreeHGlobal(param[0]);
		if (param[1] != IntPtr.Zero) Marshal.FreeHGlobal(param[1]);
		if (retVal != 0) throw new CbDiskException(retVal, GetLastErrorText(Hnd));

		return param[2] != IntPtr.Zero;
	}
}
}
