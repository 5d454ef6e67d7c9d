/*
 * Event argument types that carry a request's inputs as internal fields and expose them through
 * read-only properties, with public setters only on the values a handler reports back: BytesRead,
 * Size and ResultCode. Each type has a matching sealed pool class.
 */
using System;

using CbfsDiskInterop;


namespace callback.CBFSDisk {

/// <summary>
/// A handler fills Buffer with at most BytesToRead bytes and then sets BytesRead to the number it
/// wrote there.
/// </summary>
public class CbdiskDiskReadEventArgs : EventArgs {
  internal string Charset;
  internal long _Offset;
  internal IntPtr _Buffer;
  internal long _BytesToRead;
  internal long _BytesRead;
  internal int _ResultCode;

  public long Offset { get { return _Offset; } }
  public IntPtr Buffer { get { return _Buffer; } }
  public long BytesToRead { get { return _BytesToRead; } }
  /// <summary>
  /// BytesRead is the only output besides ResultCode; Program sets it from the number that
  /// FileStream.Read returned.
  /// </summary>
  public long BytesRead { get { return _BytesRead; } set { _BytesRead = value; } }
  public int ResultCode { get { return _ResultCode; } set { _ResultCode = value; } }
}

/// <summary>
/// No bytes-written output exists: the handler is given BytesToWrite bytes in Buffer and reports
/// only through ResultCode.
/// </summary>
public class CbdiskDiskWriteEventArgs : EventArgs {
  internal string Charset;
  internal long _Offset;
  internal IntPtr _Buffer;
  internal long _BytesToWrite;
  internal int _ResultCode;

  public long Offset { get { return _Offset; } }
  public IntPtr Buffer { get { return _Buffer; } }
  public long BytesToWrite { get { return _BytesToWrite; } }
  public int ResultCode { get { return _ResultCode; } set { _ResultCode = value; } }
}

public class CbdiskEjectedEventArgs : EventArgs {
  internal string Charset;
  internal int _ResultCode;

  public int ResultCode { get { return _ResultCode; } set { _ResultCode = value; } }
}

/// <summary>
/// Both properties are read-only and there is no ResultCode, so a handler has nothing to return.
/// </summary>
public class CbdiskErrorEventArgs : EventArgs {
  internal string Charset;
  internal int _ErrorCode;
  internal string _Description;

  public int ErrorCode { get { return _ErrorCode; } }
  public string Description { get { return _Description; } }
}

public class CbdiskFlushEventArgs : EventArgs {
  internal string Charset;
  internal int _ResultCode;

  public int ResultCode { get { return _ResultCode; } set { _ResultCode = value; } }
}

public class CbdiskGetDiskSizeEventArgs : EventArgs {
  internal string Charset;
  internal long _Size;
  internal int _ResultCode;

  /// <summary>
  /// Size is settable so that the handler can report the disk length; Program sets it to the length
  /// of the image file.
  /// </summary>
  public long Size { get { return _Size; } set { _Size = value; } }
  public int ResultCode { get { return _ResultCode; } set { _ResultCode = value; } }
}

/// <summary>
/// Each pool closes the generic base over one argument type and adds no members of its own.
/// </summary>
internal sealed class CbdiskDiskReadEventArgsPool : CbDiskEventArgsPool<CbdiskDiskReadEventArgs> { }
internal sealed class CbdiskDiskWriteEventArgsPool : CbDiskEventArgsPool<CbdiskDiskWriteEventArgs> { }
internal sealed class CbdiskEjectedEventArgsPool : CbDiskEventArgsPool<CbdiskEjectedEventArgs> { }
internal sealed class CbdiskErrorEventArgsPool : CbDiskEventArgsPool<CbdiskErrorEventArgs> { }
internal sealed class CbdiskFlushEventArgsPool : CbDiskEventArgsPool<CbdiskFlushEventArgs> { }
internal sealed class CbdiskGetDiskSizeEventArgsPool : CbDiskEventArgsPool<CbdiskGetDiskSizeEventArgs> { }

}
