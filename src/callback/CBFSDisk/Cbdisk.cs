using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using CbfsDiskInterop;


namespace callback.CBFSDisk {

/// <summary>
/// The CBFSDisk component is used to publish a mountable disk/volume and treat it as a virtual storage device.
/// </summary>
/// <remarks>
/// <para>The CBFSDisk component is used to publish a mountable disk/volume and treat it as a virtual storage device.
/// Once mounted, the OS can issue disk requests;  seek, delete, flush, retrieve size, and read/write.  You can write events to handle these requests and utilize other
/// technologies as the storage medium.</para>
/// </remarks>
[DefaultEvent("OnGetDiskSize")]
[LicenseProvider(typeof(CbdiskExtraValues))]
public class Cbdisk : System.ComponentModel.Component, IDiskEvents {

private CbDisk obj;
private object syncObj;
private System.ComponentModel.License lob;

private OnDiskReadHandler onDiskRead;
private OnDiskWriteHandler onDiskWrite;
private OnEjectedHandler onEjected;
private OnErrorHandler onError;
private OnFlushHandler onFlush;
private OnGetDiskSizeHandler onGetDiskSize;

public delegate void OnDiskReadHandler(object sender, CbdiskDiskReadEventArgs e);
public delegate void OnDiskWriteHandler(object sender, CbdiskDiskWriteEventArgs e);
public delegate void OnEjectedHandler(object sender, CbdiskEjectedEventArgs e);
public delegate void OnErrorHandler(object sender, CbdiskErrorEventArgs e);
public delegate void OnFlushHandler(object sender, CbdiskFlushEventArgs e);
public delegate void OnGetDiskSizeHandler(object sender, CbdiskGetDiskSizeEventArgs e);


/// <summary>
/// Creates a new instance of Cbdisk component.
/// </summary>
public Cbdisk() {
  this.Cbdisk_init(null, null);
}

/// <summary>
/// Creates a new instance of Cbdisk component.
/// </summary>
public Cbdisk(string rtk) {
  this.Cbdisk_init(null, rtk);
}

/// <summary>
/// Creates a new instance of Cbdisk component.
/// </summary>
public Cbdisk(System.ComponentModel.IContainer container) {
  this.Cbdisk_init(container, null);
}



/// <summary>
/// Each event type has its own args pool, so args objects are reused across events of that type.
/// </summary>
private CbdiskDiskReadEventArgsPool cbdiskDiskReadEventArgsPool = new CbdiskDiskReadEventArgsPool();
private CbdiskDiskWriteEventArgsPool cbdiskDiskWriteEventArgsPool = new CbdiskDiskWriteEventArgsPool();
private CbdiskEjectedEventArgsPool cbdiskEjectedEventArgsPool = new CbdiskEjectedEventArgsPool();
private CbdiskErrorEventArgsPool cbdiskErrorEventArgsPool = new CbdiskErrorEventArgsPool();
private CbdiskFlushEventArgsPool cbdiskFlushEventArgsPool = new CbdiskFlushEventArgsPool();
private CbdiskGetDiskSizeEventArgsPool cbdiskGetDiskSizeEventArgsPool = new CbdiskGetDiskSizeEventArgsPool();




public Cbdisk(System.ComponentModel.IContainer container, string rtk) {
  this.Cbdisk_init(container, rtk);
}

private void Cbdisk_init(System.ComponentModel.IContainer container, string rtk) {
  if (container != null) container.Add(this);

  try {
  syncObj = new object();
  /* Creating the component's core object */
  obj = new CbDisk(this, syncObj, rtk);

  /* initializing default values */
  obj.SetModuleName("CBFSDisk");
  // The initial values set here must stay equal to the DefaultValue attributes on
  // StorageCharacteristics, StorageGUID, StorageType and Tag. The designer skips serializing a
  // property whose value equals its DefaultValue, so a mismatch would change settings on reload.
  obj.SetStorageCharacteristics(16);
  obj.SetStorageGUID("");
  obj.SetStorageType(0);
  obj.SetTag(0);
  // Validation must come after obj is created, because the license provider reads and writes
  // RuntimeLicense, which goes through obj.
  lob = LicenseManager.Validate(typeof(Cbdisk), this);
  }catch(CbDiskException ex) { }
}

/// <summary>
/// Information about the component. Click to visit the product web page.
/// </summary>
[DefaultValue("CBFS Disk 2022 - www.diskvendor.example")]
[Description("Information about the component. Click to visit the product web page.")]
[System.ComponentModel.ParenthesizePropertyName(true)]
[System.ComponentModel.Editor("callback.CBFSDisk.AboutCbdiskTypeEditor, callback.CBFSDisk.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
public string About { get { return "CBFS Disk 2022 [Build 8442]"; } set {} }

/// <summary>
/// Runtime license key (derived automatically from the development license).
/// </summary>
[DefaultValue("")]
[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
[Category("CBDisk")]
[BrowsableAttribute(false)]
[Description("Runtime license key (derived automatically from the development license).")]
public string RuntimeLicense { get { return ((string)(obj.GetDiagnosticText() ?? "")); } set { obj.SetDiagnosticText(value); } }

private void MyDispose() {
  // lob is cleared so that a second Dispose does not dispose it again.
  if (lob != null) {
    lob.Dispose();
    lob = null;
  }
  if (obj != null) obj.Dispose();
}

/// <summary>
/// MyDispose runs whatever the value of disposing, and the finally block ensures base.Dispose runs
/// even if MyDispose throws.
/// </summary>
protected override void Dispose(bool disposing) {
  try {
    this.MyDispose();
  } finally {
    base.Dispose(disposing);
  }
}


/// <summary>
/// On Mono under Unix or macOS this writes UTF-8, treats destLen as bytes and returns a byte count.
/// Elsewhere it writes UTF-16, treats destLen as characters (destLen * 2 bytes) and returns a
/// character count. For "abc" both paths return 3, but the second writes 6 bytes. No terminating
/// zero is written, and a null or empty str or a zero dest writes nothing and returns 0.
/// </summary>
private unsafe static int StringToSPTRBuf(string str, System.IntPtr dest, int destLen) {
  if (string.IsNullOrEmpty(str) || dest == System.IntPtr.Zero)
    return 0;
  else if (useUTF8()) {
    fixed (char* p_str = str) {
      // A non-ASCII character takes 2 to 4 bytes here, so the returned byte count can exceed
      // str.Length. Encoding.GetBytes throws ArgumentException if the bytes do not fit in destLen.
      return System.Text.Encoding.UTF8.GetBytes(p_str, str.Length, (byte*)(IntPtr)dest, destLen);       
    }
  }
  else {
    // The limit is in characters, so a string of exactly destLen characters fills all destLen * 2
    // bytes.
    if (str.Length > destLen)
      throw new System.ArgumentException("Cannot marshal string, too large for destination buffer.");

    fixed (char* p_str = str) {
      System.Text.Encoding.Unicode.GetBytes(p_str, str.Length, (byte*)(IntPtr)dest, destLen * 2);
      return str.Length;
    }
  }
}


/// <summary>
/// FILETIME counts from 1601-01-01 UTC, and ToFileTimeUtc throws for earlier instants, so this
/// returns 0 for them instead. A Local value is tested after conversion to UTC, because a local
/// time early on 1601-01-01 can fall in 1600 in UTC. Other kinds are tested by their own year.
/// 1601-01-01 00:00 UTC itself also maps to 0.
/// </summary>
private static long DateTimeToFileTime(System.DateTime dttm) {
  return ((dttm.Kind == DateTimeKind.Local) || (dttm.Year >= 1601)) && ((dttm.Kind != DateTimeKind.Local) || (dttm.ToUniversalTime().Year >= 1601)) ? dttm.ToFileTimeUtc() : 0;
}

private static bool? USE_UTF8 = null;
/// <summary>
/// The result is computed once and cached. Concurrent first calls each compute the same value, so
/// the unguarded write only repeats the check.
/// </summary>
private static bool useUTF8() {
  if (!USE_UTF8.HasValue) {
    // Mono is detected by the presence of its Mono.Runtime type. Any other runtime, or Mono on
    // Windows, uses UTF-16.
    USE_UTF8 = System.Type.GetType("Mono.Runtime") != null && (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX);
  }

  return USE_UTF8.Value;
}






  /// <summary>
  /// Fires when the OS needs to read data from the virtual disk.
  /// </summary>
  /// <remarks>
  /// This event is fired whenever the operating system needs to access virtual disk data. Disk is not local, so error handling is critical.
  /// </remarks>
  [Description("Fires when the OS needs to read data from the virtual disk.")]
  public event OnDiskReadHandler OnDiskRead {
    // This add is lock-free: Combine is retried until the field still holds the delegate it was
    // built from, so concurrent subscribers are not lost. Remove and every other event below
    // follow the same pattern.
    add { OnDiskReadHandler old, cur, nw; cur = this.onDiskRead;
      do { old = cur;
        nw = (OnDiskReadHandler)Delegate.Combine(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnDiskReadHandler>(ref onDiskRead, nw, old)) != old);
    }
    // Delegate.Remove of a handler that was never added leaves the invocation list unchanged.
    remove { OnDiskReadHandler old, cur, nw; cur = this.onDiskRead;
      do { old = cur;
        nw = (OnDiskReadHandler)Delegate.Remove(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnDiskReadHandler>(ref onDiskRead, nw, old)) != old);
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public unsafe void FireDiskRead(int cparam, System.IntPtr* param, int* cbparam) {
    
    // With no handler attached, nothing is read or written, and the native arguments keep the
    // values the caller supplied.
    if (onDiskRead!= null) {
      CbdiskDiskReadEventArgs e = cbdiskDiskReadEventArgsPool.Take();
      
      // DiskRead argument layout: param[0] points to the Int64 offset and param[1] is the data
      // buffer address itself. param[2] points to the Int64 requested byte count, param[3] points
      // to the Int64 bytes-read counter, and param[4] carries the result code as its pointer
      // value. cparam and cbparam are not consulted.
      e.Charset = obj.GetCharsetName();
      e._Offset = Marshal.ReadInt64(*param);
      // Handlers read and write the native buffer at this address directly; the data is not
      // copied.
      e._Buffer = ((long)param[1]  == 0) ? IntPtr.Zero : new IntPtr((long)param[1]);
      e._BytesToRead = Marshal.ReadInt64(param[2]);
      e._BytesRead = Marshal.ReadInt64(param[3]);
      e._ResultCode = (int)param[4];

      try {
      // The event is posted only when the caller is not already running under that context.
      // Posting from the context's own thread and then waiting would block the very thread that
      // has to run the handler.
      if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
        InvokeEvent(onDiskRead, e);
      else
        onDiskRead(this, e);

      } catch(Exception runex) {
        CbDiskException eventError = new CbDiskException(runex, -1, 
          "An unhandled error occurred in the DiskRead event handler: " + runex.Message);
      ReportEventError(eventError);
      obj.SetEventError(eventError);
      }

      // Only BytesRead and ResultCode flow back to the caller. This also runs after a handler
      // exception, so whatever the handler set before throwing is returned.
      Marshal.WriteInt64(param[3], e._BytesRead);
      param[4] = (IntPtr) e._ResultCode;

      // e goes back to the pool only after the write-back. A handler must not use it after
      // returning, since a later event may reuse it.
      cbdiskDiskReadEventArgsPool.Return(e);
    }
  }



  /// <summary>
  /// Fires when the OS needs to write data to the virtual disk.
  /// </summary>
  /// <remarks>
  /// This event is fired whenever the operating system needs to send data to the virtual disk. Disk is not local, so error handling is critical.
  /// </remarks>
  [Description("Fires when the OS needs to write data to the virtual disk.")]
  public event OnDiskWriteHandler OnDiskWrite {
    add { OnDiskWriteHandler old, cur, nw; cur = this.onDiskWrite;
      do { old = cur;
        nw = (OnDiskWriteHandler)Delegate.Combine(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnDiskWriteHandler>(ref onDiskWrite, nw, old)) != old);
    }
    remove { OnDiskWriteHandler old, cur, nw; cur = this.onDiskWrite;
      do { old = cur;
        nw = (OnDiskWriteHandler)Delegate.Remove(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnDiskWriteHandler>(ref onDiskWrite, nw, old)) != old);
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public unsafe void FireDiskWrite(int cparam, System.IntPtr* param, int* cbparam) {
    
    if (onDiskWrite!= null) {
      CbdiskDiskWriteEventArgs e = cbdiskDiskWriteEventArgsPool.Take();
      
      e.Charset = obj.GetCharsetName();
      // DiskWrite layout: param[0] points to the Int64 offset, param[1] is the source buffer
      // address, param[2] points to the Int64 byte count, and param[3] holds the result code
      // directly. There is no bytes-written slot.
      e._Offset = Marshal.ReadInt64(*param);
      e._Buffer = ((long)param[1]  == 0) ? IntPtr.Zero : new IntPtr((long)param[1]);
      e._BytesToWrite = Marshal.ReadInt64(param[2]);
      e._ResultCode = (int)param[3];

      try {
      if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
        InvokeEvent(onDiskWrite, e);
      else
        onDiskWrite(this, e);

      } catch(Exception runex) {
        CbDiskException eventError = new CbDiskException(runex, -1, 
          "An unhandled error occurred in the DiskWrite event handler: " + runex.Message);
      ReportEventError(eventError);
      obj.SetEventError(eventError);
      }

      // Only the result code is returned to the caller.
      param[3] = (IntPtr) e._ResultCode;

      cbdiskDiskWriteEventArgsPool.Return(e);
    }
  }



  /// <summary>
  /// Fires when the media and virtual disk have been ejected.
  /// </summary>
  /// <remarks>
  /// This event is fired when the ejection process is complete.
  /// </remarks>
  [Description("Fires when the media and virtual disk have been ejected.")]
  public event OnEjectedHandler OnEjected {
    add { OnEjectedHandler old, cur, nw; cur = this.onEjected;
      do { old = cur;
        nw = (OnEjectedHandler)Delegate.Combine(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnEjectedHandler>(ref onEjected, nw, old)) != old);
    }
    remove { OnEjectedHandler old, cur, nw; cur = this.onEjected;
      do { old = cur;
        nw = (OnEjectedHandler)Delegate.Remove(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnEjectedHandler>(ref onEjected, nw, old)) != old);
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public unsafe void FireEjected(int cparam, System.IntPtr* param, int* cbparam) {
    
    if (onEjected!= null) {
      CbdiskEjectedEventArgs e = cbdiskEjectedEventArgsPool.Take();
      
      e.Charset = obj.GetCharsetName();
      // Ejected passes only the result code, held directly in param[0], and gets it back in the
      // same slot.
      e._ResultCode = (int)(*param);

      try {
      if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
        InvokeEvent(onEjected, e);
      else
        onEjected(this, e);

      } catch(Exception runex) {
        CbDiskException eventError = new CbDiskException(runex, -1, 
          "An unhandled error occurred in the Ejected event handler: " + runex.Message);
      ReportEventError(eventError);
      obj.SetEventError(eventError);
      }

      *param = (IntPtr) e._ResultCode;

      cbdiskEjectedEventArgsPool.Return(e);
    }
  }



  /// <summary>
  /// Fires if an unhandled error occurs during an event.
  /// </summary>
  /// <remarks>
  /// This event is fired if an error occurs in the host application and is
  /// not handled. The parameters that are passed to
  /// this event give an indication of what error occurred and
  /// where it occurred.
  /// </remarks>
  [Description("Fires if an unhandled error occurs during an event.")]
  public event OnErrorHandler OnError {
    add { OnErrorHandler old, cur, nw; cur = this.onError;
      do { old = cur;
        nw = (OnErrorHandler)Delegate.Combine(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnErrorHandler>(ref onError, nw, old)) != old);
    }
    remove { OnErrorHandler old, cur, nw; cur = this.onError;
      do { old = cur;
        nw = (OnErrorHandler)Delegate.Remove(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnErrorHandler>(ref onError, nw, old)) != old);
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public unsafe void FireError(int cparam, System.IntPtr* param, int* cbparam) {
    
    if (onError!= null) {
      CbdiskErrorEventArgs e = cbdiskErrorEventArgsPool.Take();
      
      e.Charset = obj.GetCharsetName();
      // param[0] holds the error code directly. param[1] points to a zero-terminated description,
      // read as 8-bit text under Mono on Unix or macOS and as UTF-16 otherwise, matching useUTF8.
      e._ErrorCode = (int)(*param);
      e._Description = useUTF8() ? Marshal.PtrToStringAnsi(param[1]) : Marshal.PtrToStringUni(param[1]);

      try {
      if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
        InvokeEvent(onError, e);
      else
        onError(this, e);

      } catch(Exception runex) {
        // An exception from an OnError handler is stored via SetEventError but not passed to
        // ReportEventError, which would call the same handler again.
        CbDiskException eventError = new CbDiskException(runex, -1, 
          "An unhandled error occurred in the Error event handler: " + runex.Message);
      obj.SetEventError(eventError);
      }

      // Nothing is written back, because the Error event only notifies.
      cbdiskErrorEventArgsPool.Return(e);
    }
  }



  [Description("TBD.")]
  public event OnFlushHandler OnFlush {
    add { OnFlushHandler old, cur, nw; cur = this.onFlush;
      do { old = cur;
        nw = (OnFlushHandler)Delegate.Combine(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnFlushHandler>(ref onFlush, nw, old)) != old);
    }
    remove { OnFlushHandler old, cur, nw; cur = this.onFlush;
      do { old = cur;
        nw = (OnFlushHandler)Delegate.Remove(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnFlushHandler>(ref onFlush, nw, old)) != old);
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public unsafe void FireFlush(int cparam, System.IntPtr* param, int* cbparam) {
    
    if (onFlush!= null) {
      CbdiskFlushEventArgs e = cbdiskFlushEventArgsPool.Take();
      
      e.Charset = obj.GetCharsetName();
      // Flush passes only the result code in param[0] and gets it back there.
      e._ResultCode = (int)(*param);

      try {
      if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
        InvokeEvent(onFlush, e);
      else
        onFlush(this, e);

      } catch(Exception runex) {
        CbDiskException eventError = new CbDiskException(runex, -1, 
          "An unhandled error occurred in the Flush event handler: " + runex.Message);
      ReportEventError(eventError);
      obj.SetEventError(eventError);
      }

      *param = (IntPtr) e._ResultCode;

      cbdiskFlushEventArgsPool.Return(e);
    }
  }



  /// <summary>
  /// Fires when the OS needs to retrieve the size of the virtual disk.
  /// </summary>
  /// <remarks>
  /// The component should fill in the Size parameter with the size of the virtual disk, specifed in bytes.
  /// For example, if the virtual disk is 40 MB then set Size to (40 * 1024 * 1024).  If you set the Size parameter to zero,
  /// the operating system will consider the disk invalid.
  /// </remarks>
  [Description("Fires when the OS needs to retrieve the size of the virtual disk.")]
  public event OnGetDiskSizeHandler OnGetDiskSize {
    add { OnGetDiskSizeHandler old, cur, nw; cur = this.onGetDiskSize;
      do { old = cur;
        nw = (OnGetDiskSizeHandler)Delegate.Combine(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnGetDiskSizeHandler>(ref onGetDiskSize, nw, old)) != old);
    }
    remove { OnGetDiskSizeHandler old, cur, nw; cur = this.onGetDiskSize;
      do { old = cur;
        nw = (OnGetDiskSizeHandler)Delegate.Remove(old,
          value); } while ((cur = System.Threading.Interlocked.CompareExchange<OnGetDiskSizeHandler>(ref onGetDiskSize, nw, old)) != old);
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public unsafe void FireGetDiskSize(int cparam, System.IntPtr* param, int* cbparam) {
    
    if (onGetDiskSize!= null) {
      CbdiskGetDiskSizeEventArgs e = cbdiskGetDiskSizeEventArgsPool.Take();
      
      e.Charset = obj.GetCharsetName();
      // param[0] points to an Int64 size that the handler overwrites in place, and param[1]
      // carries the result code directly. Per the event's documentation a size of 0 marks the disk
      // invalid; 40 MB is 40 * 1024 * 1024 = 41943040.
      e._Size = Marshal.ReadInt64(*param);
      e._ResultCode = (int)param[1];

      try {
      if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
        InvokeEvent(onGetDiskSize, e);
      else
        onGetDiskSize(this, e);

      } catch(Exception runex) {
        CbDiskException eventError = new CbDiskException(runex, -1, 
          "An unhandled error occurred in the GetDiskSize event handler: " + runex.Message);
      ReportEventError(eventError);
      obj.SetEventError(eventError);
      }

      // This is written back even when the handler threw, so a handler that fails before setting
      // Size returns the value the native side passed in.
      Marshal.WriteInt64(*param, e._Size);
      param[1] = (IntPtr) e._ResultCode;

      cbdiskGetDiskSizeEventArgsPool.Return(e);
    }
  }







  /// <summary>
  /// This uses a new args object rather than the pool, and calls the handler directly on the
  /// current thread instead of going through InvokeThrough.
  /// </summary>
  private void ReportEventError(CbDiskException ce) {
    if (onError != null) {
      CbdiskErrorEventArgs e = new CbdiskErrorEventArgs();
      e._ErrorCode = ce.Code;
      e._Description = ce.Message;
      onError(this, e);
    }
  }

  private System.Threading.SynchronizationContext invoker = null;

  /// <summary>
  /// If set to a valid Control, all event calls are synchronized through it.
  /// </summary>
  [DefaultValue((string)null)]
  [Browsable(true)]
  [Description("If set to a valid Control, all event calls are synchronized through it.")]
  public System.Threading.SynchronizationContext InvokeThrough { get { return this.invoker; } set { this.invoker = value; } }

  private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
    // syncObj is the same object handed to the core CbDisk in Cbdisk_init.
    lock (syncObj) {
      bool finished = false;
      Exception error = null;
      // The callback runs on the context's thread. A TargetInvocationException from DynamicInvoke
      // is unwrapped so the handler's own exception is rethrown on the waiting thread, where the
      // calling Fire method's catch reports it.
      invoker.Post((obj) => {
        try {
          onEventDelegate.DynamicInvoke(new object[] {this, onEventArgs});
        } catch (System.Reflection.TargetInvocationException ex) {
          error = ex.InnerException;
        } finally {
          finished = true;
        }
      }, null);

      // Nothing pulses syncObj, so the 10 ms timeout is what lets this loop notice finished. Each
      // Wait releases syncObj until it times out, so other callers can enter this method
      // meanwhile.
      while (!finished)
        System.Threading.Monitor.Wait(syncObj, 10);
      if (error != null) throw error;
    }
  }

  #region properties

  /// <summary>
  /// Whether the component is active and handling OS requests.
  /// </summary>
  [ReadOnly(true)]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [DefaultValue(false)]
  [Category("CBDisk")]
  [Description("Whether the component is active and handling OS requests.")]
  public bool Active { get {
	// A core CbDiskException is wrapped in CBFSDiskCbdiskException, and other exception types pass
	// through unchanged. Every property and method below wraps exceptions the same way.
	try {
	return obj.GetActive();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }}

  /// <summary>
  /// Collection of mounting points for the virtual disk.
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(false)]
  [Description("Collection of mounting points for the virtual disk.")]
  [Category("CBDisk")]
  public MountingPointList MountingPoints { get {
	try {
	// Each read builds a new MountingPointList over the core's list.
	return new MountingPointList(obj.GetMountingPoints(), true);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }}

  /// <summary>
  /// Whether the virtual disk should be mounted in read-only mode.
  /// </summary>
  /// <remarks>
  /// This parameter can be changed to package data before it is mounted.  In this case the disk will always be
  /// mounted in Read-Only mode.
  /// </remarks>
  [Category("CBDisk")]
  [Browsable(false)]
  [Description("Whether the virtual disk should be mounted in read-only mode.")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [DefaultValue(false)]
  public bool ReadOnly { get {
	try {
	return obj.GetReadOnly();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} } set {
	try {
	 obj.SetReadOnly(value);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }}

  /// <summary>
  /// The characteristic flags to create the virtual disk with.
  /// </summary>
  /// <remarks>
  /// These flags provide the virtual disk with a series of safeguards and characteristics that make creating it as an alternate runtime (volatile)
  /// drive safer.  The default for this property provides a reasonable selection of characteristics to enable.
  /// </remarks>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(true)]
  [DefaultValue(16)]
  [Category("CBDisk")]
  [Description("The characteristic flags to create the virtual disk with.")]
  public int StorageCharacteristics { get {
	try {
	return obj.GetStorageCharacteristics();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} } set {
	try {
	 obj.SetStorageCharacteristics(value);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }}

  /// <summary>
  /// The GUID to create the virtual disk with.
  /// </summary>
  /// <remarks>
  /// This parameter can be set to an empty string "", but it must be set before calling CreateStorage.
  /// </remarks>
  [Description("The GUID to create the virtual disk with.")]
  [DefaultValue("")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Category("CBDisk")]
  public string StorageGUID { get {
	try {
	return obj.GetStorageGUID();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} } set {
	try {
	 obj.SetStorageGUID(value);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }}

  /// <summary>
  /// Whether a virtual disk has been created.
  /// </summary>
  [Category("CBDisk")]
  [ReadOnly(true)]
  [Browsable(false)]
  [DefaultValue(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Description("Whether a virtual disk has been created.")]
  public bool StoragePresent { get {
	try {
	return obj.GetStoragePresent();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }}

  /// <summary>
  /// The type of virtual disk to create.
  /// </summary>
  [Description("The type of virtual disk to create.")]
  [Category("CBDisk")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(true)]
  [DefaultValue(0)]
  public int StorageType { get {
	try {
	return obj.GetStorageType();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} } set {
	try {
	 obj.SetStorageType(value);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }}

  /// <summary>
  /// Stores application-defined data specific to this instance of the component.
  /// </summary>
  /// <remarks>
  /// Use this property to store any additional information with this instance
  /// of the component.
  /// </remarks>
  [Description("Stores application-defined data specific to this instance of the component.")]
  [Category("CBDisk")]
  [DefaultValue(0L)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public long Tag  {
    get {
      try {
        return obj.GetTag();
      } catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex); }
    }
    set {
      try {
        obj.SetTag(value);
      } catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex); }
    }
  }

  #endregion properties


  /// <summary>
  /// Adds the given mounting point to the named list of points at which the virtual disk is to be published.
  /// </summary>
  /// <param name="mountingPoint">Supplies the mounting point to be added.</param>
  /// <param name="flags">One of the MP_* constants specifying how the mounting point should be resolved.</param>
  /// <param name="authenticationId">Identifies the current user within the OS and defines the list to which the mounting point is added.</param>
  /// <remarks>
  /// Call this method once for each symbolic link and mounting point you want to associate with the virtual store. For example,
  /// if you want to make your disk available by drive letter you would just specify "N:" as the mounting point (assuming N is the drive letter you wish to use).  This would cause the disk
  /// to be made available at N:\ since symbolic link resolution is happening.  However, you can add as many mounting points as you want to make the store available on.  It can be an
  /// empty directory, a UNC directory name somewhere else, or a blank (unused) drive letter.
  /// </remarks>
  public void AddMountingPoint(string mountingPoint, int flags, long authenticationId) {
	try {
	 obj.AddMountingPoint(mountingPoint, flags, authenticationId);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This method sets and retrieves configuration settings.</summary>
  /// <remarks>
  ///  The configuration mechanism allows application developers the ability to set
  ///  and retrieve different configuration options at run-time. These settings may
  ///  range from module specific configuration options to error checking.<br/><br/>
  ///  
  ///  In order to determine the value of a particular configuration setting,
  ///  the appropriate configuration string must be passed to the component.<br/>
  ///  If the configuration string is invalid, an exception will be thrown by the component.
  ///  Official documentation on each control contains the list of available configuration
  ///  settings.<br/><br/>
  ///
  ///  Configuration settings may also be used to set certain options within the control.<br/>
  ///  In this case, the return value may be ignored.<br/><br/>
  ///
  ///  Any necessary conversions for numerical values (such as converting from scientific
  ///  notation) will also be performed before returning the value to the caller.<br/><br/>
  ///
  ///  The syntax for calling Config follows a query/set paradigm:
  ///  Syntax(passed to Config) > return_value*<br/>
  /// <br/>
  ///  * Return values are only populated when querying, that is, if the
  ///    config string passed does not set any particular value within the
  ///    control but instead instructs the control to return a value.<br/>
  ///    Example: Querying version information.
  ///    <code>
  ///     Config("Version") > 1.0.0.0<br/>
  ///     (where "1.0.0.0" is the returned value).
  ///    </code>
  /// </remarks>
  public string Config(string configurationString) {
    // "NodeID" is matched exactly and case-sensitively and is answered locally. It never reaches
    // the core object, so its exceptions are not wrapped in CBFSDiskCbdiskException.
    if (configurationString == "NodeID") return MachineId.GetNodeId();
	try {
	return obj.Config(configurationString);
    } catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>
  /// Creates a new blank virtual disk.
  /// </summary>
  /// <remarks>
  /// To use the virtual disk immediately call the MountMedia method.
  ///</remarks>
  public void CreateStorage() {
	try {
	 obj.CreateStorage();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>
  /// Deletes a virtual disk.
  /// </summary>
  /// <param name="forceUnmount">Specifies whether the contents should be forcibly unmounted first.</param>
  /// <remarks>
  /// Pass True to the forceUnmount parameter to force an unmount.
  /// </remarks>
  public void DeleteStorage(bool forceUnmount) {
	try {
	 obj.DeleteStorage(forceUnmount);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This method returns the current driver status for a specific product.</summary>
  /// <param name="productGUID">A string representing the GUID of a CBFS product whose driver status is needed.</param>
  /// <param name="module">Identifier of the specific module whose status is desired.</param>
  /// <returns>The return value is a bitmask detailing the current status of the installation.</returns>
  public int GetDriverStatus(string productGUID, int module) {
	try {
	return obj.GetDriverStatus(productGUID, module);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>
  /// Returns the driver's module version loaded.
  /// </summary>
  /// <param name="productGUID">Supplies the GUID of the CBFS-based product to be queried.</param>
  /// <param name="module">Identifies the specific module whose version should be returned (see constants).</param>
  /// <returns>The return value is the version of the currently-loaded driver.</returns>
  /// <remarks>
  /// Call GetModuleVersion on a
  /// given CBFS product installation to check which version of the driver has been loaded into memory.
  /// This is useful when you are upgrading the CBFS components on a live system and need to find out
  /// whether new drivers have been successfully loaded, or you have to reboot to complete the installation.
  /// productGUID can either contain a valid product GUID or be an empty string.
  /// </remarks>
  public long GetModuleVersion(string productGUID, int module) {
	try {
	return obj.GetModuleVersion(productGUID, module);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>
  /// This method should be called before the component is used.
  /// </summary>
  /// <param name="productGUID">Must be an empty string, or the CBDISK GUID.&nbsp;Uses the default CDisk GUID if an empty string is passed.</param>
  public void Initialize(string productGUID) {
	try {
	 obj.Initialize(productGUID);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This method installs CBFSDisk modules on the system.</summary>
  /// <remarks>
  /// This method installs CBFSDisk driver and CAB files that are provided with
  /// the setup. These files are necessary for the proper operation of CBFSDisk.
  /// <para>
  /// <b>Note:</b> this method may request a system reboot if the installation cannot be completed
  /// immediately.
  /// </para>
  /// </remarks>
  public int Install(string cabFileName, string productGUID, string pathToInstall, int modulesToInstall, int flags) {
	try {
	return obj.Install(cabFileName, productGUID, pathToInstall, modulesToInstall, flags);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This methods determines whether an icon has been registered for a product.</summary>
  /// <param name="iconId">A unique name that identifies an icon to be registered with the system.</param>
  /// <returns>If the return value is true the icon exists in the registry.  Otherwise it does not.</returns>
  /// <remarks>
  /// Call this method to determine if an icon with the given icon ID has been registered by a product on the system.
  /// </remarks>
  public bool IsIconRegistered(string iconId) {
	try {
	return obj.IsIconRegistered(iconId);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>
  /// Mounts the published media/disk into the file system.
  /// </summary>
  /// <param name="timeout">Specifies the timeout (in milliseconds, or -1 for infinite) to wait until considering the mount failed.</param>
  public void MountMedia(int timeout) {
	try {
	 obj.MountMedia(timeout);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This methods registers a specific icon for use as an overlay icon.</summary>
  /// <param name="iconPath">The path to a valid icon file (.ICO file).</param>
  /// <param name="productGUID">A string containing the GUID of a CBFS product whose driver will be used to register the icon.</param>
  /// <param name="iconId">A unique name that identifies the icon within the system.&nbsp;Ids may only be alpha-numeric, and may not contain spaces or any special characters.</param>
  /// <returns>If the return value is true the icon was registered.&nbsp;If the return value is false registration was not attempted.</returns>
  public bool RegisterIcon(string iconPath, string productGUID, string iconId) {
	try {
	return obj.RegisterIcon(iconPath, productGUID, iconId);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>
  /// Removes an existing mounting point by the name and position in the list.
  /// </summary>
  /// <param name="mountingPoint">Supplies the mounting point to be removed.</param>
  /// <param name="flags">One or more of the MP_* constants specifying how the mounting point should be resolved.</param>
  /// <param name="authenticationId">Identifies the user within the OS and defines the list from which the mounting point is removed.</param>
  /// <param name="index">Supplies the index of the position of the mounting point within the list of mounting points.</param>
  public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId) {
	try {
	 obj.RemoveMountingPoint(index, mountingPoint, flags, authenticationId);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This method reverts to using the default icon.</summary>
  /// <remarks>
  /// Call this method to reset any previous SetIcon calls.
  ///</remarks>
  public void ResetIcon() {
	try {
	 obj.ResetIcon();
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This method sets the overlay icon that the component uses to display published files and folders.</summary>
  /// <param name="iconId">The unique name of an icon as registered by calling RegisterIcon().</param>
  /// <remarks>
  /// Call this method to set the icon ID the component should use to display published files and folders.&nbsp;Pass an empty string to specify the default icon.
  /// Call IsIconRegistered to ensure the icon exists before requesting it to be set.
  /// </remarks>
  public void SetIcon(string iconId) {
	try {
	 obj.SetIcon(iconId);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This is a product-specific procedure for rebooting the operating system.</summary>
  /// <param name="shutdownPrompt">The prompt to be displayed to the operator if this prompt is needed.</param>
  /// <param name="timeout">The timeout for the shutdown prompt.</param>
  /// <param name="forceCloseApps">Used to force closing of applications.</param>
  /// <param name="reboot">Used to determine whether reboot happens after shutdown.</param>
  /// <returns>True if the computer is restarting, false otherwise.</returns>
  /// <remarks>
  /// If the system cannot be restarted after a call to <see cref="Install"/> or <see cref="Uninstall"/>,
  /// you must force the OS to restart.  This method should only be called immediately after a call to
  /// the <see cref="Install"/> and <see cref="Uninstall"/> methods.
  /// </remarks>
  public bool ShutdownSystem(string shutdownPrompt, int timeout, bool forceCloseApps, bool reboot) {
	try {
	return obj.ShutdownSystem(shutdownPrompt, timeout, forceCloseApps, reboot);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This method uninstalls CBFSDisk modules.</summary>
  /// <remarks>
  /// This method uninstalls any CBFSDisk modules that are currently installed on the system.
  /// <para>
  /// <b>Note:</b> this method may request a system reboot if the uninstallation cannot be completed
  /// immediately.
  /// </para>
  /// </remarks>
  public int Uninstall(string cabFileName, string productGUID, string installedPath, int flags) {
	try {
	return obj.Uninstall(cabFileName, productGUID, installedPath, flags);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>
  /// Unmounts published media/disk and takes the disk out of the file system.
  /// </summary>
  /// <param name="forceUnmount">If you specify true, in case if the disk is currently in use, the disk will be unmounted anyway.</param>
  public void UnmountMedia(bool forceUnmount) {
	try {
	 obj.UnmountMedia(forceUnmount);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

  /// <summary>This methods removes an already registered icon from the registry.</summary>
  /// <param name="productGUID">A string containing the GUID of a CBFS product whose driver will be used to unregister the icon.</param>
  /// <param name="iconId">A unique name that identifies the icon within the system.</param>
  /// <returns>If the return value is true the icon was unregistered.&nbsp;If the return value is false unregistration was not attempted.</returns>
  public bool UnregisterIcon(string productGUID, string iconId) {
	try {
	return obj.UnregisterIcon(productGUID, iconId);
	} catch (CbDiskException ex) { throw new CBFSDiskCbdiskException(ex);} }

}




/// <summary>
/// LicenseManager.Validate in Cbdisk_init calls this provider. It casts instance to Cbdisk, so it
/// serves only that type.
/// </summary>
internal sealed class CbdiskExtraValues : LicenseProvider {
  public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, Object instance, bool allowExceptions) {
    LicenseKey dtm = null;
    if (context == null) return null;
    // At runtime the key saved in the license context is used. A SecurityException while reading
    // it is treated as no saved key.
    if(context.UsageMode == LicenseUsageMode.Runtime) {
      string dkeystr = null;
      try {
        dkeystr = context.GetSavedLicenseKey(type, null);
      } catch(System.Security.SecurityException) { }

      if (dkeystr != null) {
        // The key is encoded in the system default code page with a trailing zero byte. The same
        // key is copied into RuntimeLicense, which passes it to the core object.
        dtm = new LicenseKey(System.Text.Encoding.Default.GetBytes(dkeystr + "\0"));
        Cbdisk instObj = (Cbdisk)instance;
        instObj.RuntimeLicense = dkeystr;
      }

      if (dtm != null) {
        return dtm;
      }
    }

    if (dtm == null) {
      // This is reached at design time, or at runtime when no key was saved. The current
      // RuntimeLicense is then recorded in the context as the saved key.
      string ctlRTCK = null;
      Cbdisk ctlObj = (Cbdisk)instance;
      ctlRTCK = ctlObj.RuntimeLicense;
      if (ctlRTCK != null) context.SetSavedLicenseKey(type, ctlRTCK);
    }

    // Except when the context is null, a non-null license object is always returned.
    return new LicenseKey(null);
  }
}

}
