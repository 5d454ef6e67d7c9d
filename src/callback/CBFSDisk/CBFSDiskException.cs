using System;

using CbfsDiskInterop;


namespace callback.CBFSDisk {

/// <summary>
/// The exception thrown when a CBFSDisk call fails.
/// </summary>
public class CBFSDiskException : Exception {
  private int code;

  /// <summary>
  /// Message, inner exception and code are copied; the interop exception itself is not kept as the
  /// inner one.
  /// </summary>
  internal CBFSDiskException(CbDiskException ex) : base(ex.Message, ex.InnerException) {
    code = ex.Code;
  }

  /// <summary>
  /// The error code of the failed call.
  /// </summary>
  public int Code { get { return code; } }
}

/// <summary>
/// The exception thrown when a method or property of the Cbdisk component fails.
/// </summary>
public class CBFSDiskCbdiskException : CBFSDiskException {
  /// <summary>
  /// Catching CBFSDiskException also catches this.
  /// </summary>
  internal CBFSDiskCbdiskException(CbDiskException ex) : base(ex) {
  }
}

}
