/*
 * Tests drive a Cbdisk through the native cbfsdisk22 library. One helper installs the driver and
 * creates storage with the given mounting points, and another backs the disk with an in-memory
 * byte array through its size, read and write events. The two P/Invoke calls read and write a
 * mounting point the way the system would, so the tests can check the handlers. Each test disposes
 * its disks, and the licence test puts back the global LicenseContext it replaces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using callback.CBFSDisk;
using Xunit;

public class CbdiskTests {
  const int ModuleDriver = 2;

  /// <summary>
  /// Both calls return 0 on success and a nonzero code on failure, as the tests assert.
  /// </summary>
  [DllImport("cbfsdisk22")]
  static extern int cbfsdisk_os_read(string mountingPoint, long offset, byte[] buffer, long count, out long bytesRead);
  [DllImport("cbfsdisk22")]
  static extern int cbfsdisk_os_write(string mountingPoint, long offset, byte[] buffer, long count);

  /// <summary>
  /// Runs the steps in this order: install from the cab, initialize, create storage, then add each
  /// named point with flags and authentication ID set to 0.
  /// </summary>
  static Cbdisk Storage(params string[] mountingPoints) {
    Cbdisk disk = new Cbdisk();
    disk.Install("cbfsdisk.cab", "", "", ModuleDriver, 0);
    disk.Initialize("");
    disk.CreateStorage();
    foreach (string name in mountingPoints) disk.AddMountingPoint(name, 0, 0);
    return disk;
  }

  /// <summary>
  /// The returned array is the one the handlers use, so tests can seed it or inspect it. Reads and
  /// writes copy between it and the unmanaged buffer at the requested offset, and the size event
  /// reports its length.
  /// </summary>
  static byte[] Publish(Cbdisk disk, int size) {
    byte[] image = new byte[size];
    disk.OnGetDiskSize += (sender, e) => e.Size = image.Length;
    disk.OnDiskRead += (sender, e) => {
      Marshal.Copy(image, (int) e.Offset, e.Buffer, (int) e.BytesToRead);
      e.BytesRead = e.BytesToRead;
    };
    disk.OnDiskWrite += (sender, e) => Marshal.Copy(e.Buffer, image, (int) e.Offset, (int) e.BytesToWrite);
    return image;
  }

  [Fact]
  public void DriverInstallIsReportedUntilUninstalled() {
    using (Cbdisk disk = new Cbdisk()) {
      const string product = "{0A1B2C3D-0000-4000-8000-00000000D15C}";
      // With no driver installed for this product, Initialize throws an exception that carries a
      // nonzero code.
      CBFSDiskCbdiskException refused = Assert.Throws<CBFSDiskCbdiskException>(() => disk.Initialize(product));
      Assert.NotEqual(0, refused.Code);

      Assert.Equal(0, disk.Install("cbfsdisk.cab", product, "", ModuleDriver, 0));
      Assert.Equal(4, disk.GetDriverStatus(product, ModuleDriver));
      Assert.Equal((22L << 48) | (8442L << 16), disk.GetModuleVersion(product, ModuleDriver));
      disk.Initialize(product);

      // Uninstall sets the status and version back to 0, and a second Uninstall throws.
      Assert.Equal(0, disk.Uninstall("cbfsdisk.cab", product, "", 0));
      Assert.Equal(0, disk.GetDriverStatus(product, ModuleDriver));
      Assert.Equal(0L, disk.GetModuleVersion(product, ModuleDriver));
      Assert.Throws<CBFSDiskCbdiskException>(() => disk.Uninstall("cbfsdisk.cab", product, "", 0));
    }
  }

  [Fact]
  public void StorageIsCreatedAndDeleted() {
    using (Cbdisk disk = Storage("S:")) {
      Assert.True(disk.StoragePresent);
      // The false argument does not force the delete, yet storage with no media mounted is still
      // removed.
      disk.DeleteStorage(false);
      Assert.False(disk.StoragePresent);
    }
  }

  [Fact]
  public void MountedStorageIsDeletedOnlyWhenForced() {
    using (Cbdisk disk = Storage("F:")) {
      Publish(disk, 512);
      disk.MountMedia(0);
      // While media is mounted, an unforced delete throws and leaves the disk active; a forced
      // delete unmounts the media and removes the storage.
      Assert.Throws<CBFSDiskCbdiskException>(() => disk.DeleteStorage(false));
      Assert.True(disk.Active);
      disk.DeleteStorage(true);
      Assert.False(disk.Active);
      Assert.False(disk.StoragePresent);
    }
  }

  [Fact]
  public void MountingPointsAreListedWithTheirValues() {
    using (Cbdisk disk = Storage()) {
      disk.AddMountingPoint("M:", 1, 100);
      disk.AddMountingPoint("/mnt/disk", 2, 200);
      MountingPointList points = disk.MountingPoints;
      Assert.Equal(2, points.Count);
      Assert.Equal("/mnt/disk", points[1].Name);
      Assert.Equal(2, points[1].Flags);
      Assert.Equal(200L, points[1].AuthenticationId);
      // points[1] is fetched again here, yet IndexOf still finds it at 1.
      Assert.Equal(1, points.IndexOf(points[1]));
      List<string> names = new List<string>();
      foreach (MountingPoint point in points) names.Add(point.Name);
      Assert.Equal(new[] { "M:", "/mnt/disk" }, names);

      // The clone keeps its values: after index 0 is removed the live list shows /mnt/disk first,
      // while the copy still reports M: with ID 100.
      MountingPointList copy = (MountingPointList) points.Clone();
      disk.RemoveMountingPoint(0, "", 0, 0);
      Assert.Equal("/mnt/disk", disk.MountingPoints[0].Name);
      Assert.Equal("M:", copy[0].Name);
      Assert.Equal(100L, copy[0].AuthenticationId);

      // With index -1 the name, flags and ID select the point: flags 1 instead of 2 makes the call
      // throw, and 2 with 200 removes it.
      Assert.Throws<CBFSDiskCbdiskException>(() => disk.RemoveMountingPoint(-1, "/mnt/disk", 1, 200));
      disk.RemoveMountingPoint(-1, "/mnt/disk", 2, 200);
      Assert.Empty(disk.MountingPoints);
      Assert.Throws<CBFSDiskCbdiskException>(() => disk.AddMountingPoint("", 0, 0));
      Assert.Throws<NotSupportedException>(() => disk.MountingPoints.Add(copy[0]));
    }
  }

  [Fact]
  public void MountAsksTheSizeAndUnmountFlushesAndEjects() {
    using (Cbdisk disk = Storage("U:")) {
      List<string> events = new List<string>();
      // The exact sequence means mounting asks for the size once, and an unforced unmount raises
      // Flush and then Ejected.
      disk.OnGetDiskSize += (sender, e) => { events.Add("GetDiskSize"); e.Size = 4096; };
      disk.OnFlush += (sender, e) => events.Add("Flush");
      disk.OnEjected += (sender, e) => events.Add("Ejected");
      disk.MountMedia(0);
      Assert.True(disk.Active);
      disk.UnmountMedia(false);
      Assert.False(disk.Active);
      Assert.Equal(new[] { "GetDiskSize", "Flush", "Ejected" }, events);
    }
  }

  [Fact]
  public void MountRefusesAnEmptyDisk() {
    using (Cbdisk disk = Storage("Z:")) {
      disk.OnGetDiskSize += (sender, e) => e.Size = 0;
      // A reported size of 0 makes the mount throw and leaves the disk inactive.
      Assert.Throws<CBFSDiskCbdiskException>(() => disk.MountMedia(0));
      Assert.False(disk.Active);
    }
  }

  [Fact]
  public void DataWrittenByTheOsIsReadBackAtItsOffset() {
    using (Cbdisk disk = Storage("D:")) {
      byte[] image = Publish(disk, 1024);
      long writtenAt = -1;
      // Added after Publish's handler, so a single write both copies into the image and records
      // its offset.
      disk.OnDiskWrite += (sender, e) => writtenAt = e.Offset;
      disk.MountMedia(0);

      byte[] text = Encoding.ASCII.GetBytes("virtual");
      // The offset 300 reaches the handler unchanged, the 7 bytes land at image[300..306], and a
      // read from 300 returns them.
      Assert.Equal(0, cbfsdisk_os_write("D:", 300, text, text.Length));
      Assert.Equal(300L, writtenAt);
      Assert.Equal("virtual", Encoding.ASCII.GetString(image, 300, text.Length));

      byte[] back = new byte[text.Length];
      long bytesRead;
      Assert.Equal(0, cbfsdisk_os_read("D:", 300, back, back.Length, out bytesRead));
      Assert.Equal(text.Length, bytesRead);
      Assert.Equal(text, back);
    }
  }

  [Fact]
  public void FailedRequestsAreRefusedAndReported() {
    using (Cbdisk readOnly = Storage("R:"))
    using (Cbdisk failing = Storage("E:")) {
      bool written = false;
      Publish(readOnly, 512);
      readOnly.OnDiskWrite += (sender, e) => written = true;
      // The flag is set before mounting, so the write fails without the write handler ever
      // running.
      readOnly.ReadOnly = true;
      readOnly.MountMedia(0);
      Assert.NotEqual(0, cbfsdisk_os_write("R:", 0, new byte[4], 4));
      Assert.False(written);

      List<CbdiskErrorEventArgs> errors = new List<CbdiskErrorEventArgs>();
      failing.OnGetDiskSize += (sender, e) => e.Size = 512;
      // A nonzero ResultCode from the handler becomes the result of the system call, and OnError
      // reports it with the same code.
      failing.OnDiskWrite += (sender, e) => e.ResultCode = 1117;
      // An exception from a handler fails the request, and OnError reports it with a description
      // that names the event and includes the exception message.
      failing.OnDiskRead += (sender, e) => { throw new InvalidOperationException("device gone"); };
      failing.OnError += (sender, e) => errors.Add(e);
      failing.MountMedia(0);

      Assert.Equal(1117, cbfsdisk_os_write("E:", 0, new byte[4], 4));
      Assert.Equal(1117, errors[0].ErrorCode);

      long bytesRead;
      Assert.NotEqual(0, cbfsdisk_os_read("E:", 0, new byte[4], 4, out bytesRead));
      Assert.StartsWith("An unhandled error occurred in the DiskRead event handler", errors[1].Description);
      Assert.Contains("device gone", errors[1].Description);

      // An exception thrown from the error handler itself still ends in a failed read and does not
      // reach the test.
      failing.OnError += (sender, e) => { throw new InvalidOperationException("log full"); };
      Assert.NotEqual(0, cbfsdisk_os_read("E:", 0, new byte[4], 4, out bytesRead));
    }
  }

  [Fact]
  public void ConfigStoresValuesAndRefusesUnknownNames() {
    using (Cbdisk disk = new Cbdisk())
    using (Cbdisk other = new Cbdisk()) {
      // Setting a value returns an empty string, and reading it returns the stored text.
      Assert.Equal("", disk.Config("CacheSize=65536"));
      Assert.Equal("65536", disk.Config("CacheSize"));

      // An unknown name throws, and LastError keeps the same message.
      CBFSDiskCbdiskException refused = Assert.Throws<CBFSDiskCbdiskException>(() => disk.Config("NoSuchSetting"));
      Assert.Contains("NoSuchSetting", refused.Message);
      Assert.Contains("NoSuchSetting", disk.Config("LastError"));

      string nodeId = disk.Config("NodeID");
      Assert.False(string.IsNullOrEmpty(nodeId));
      // Two instances on one machine report the same NodeID.
      Assert.Equal(nodeId, other.Config("NodeID"));
    }
  }

  [Fact]
  public void IconsAreRegisteredSetAndUnregistered() {
    using (Cbdisk disk = new Cbdisk()) {
      Assert.True(disk.RegisterIcon("/icons/disk.ico", "", "DiskIcon1"));
      Assert.True(disk.IsIconRegistered("DiskIcon1"));
      disk.SetIcon("DiskIcon1");
      disk.ResetIcon();
      // An ID that was never registered, or one with a space and '!', is refused with an
      // exception.
      Assert.Throws<CBFSDiskCbdiskException>(() => disk.SetIcon("Unknown"));
      Assert.Throws<CBFSDiskCbdiskException>(() => disk.RegisterIcon("/icons/disk.ico", "", "bad id!"));

      Assert.True(disk.UnregisterIcon("", "DiskIcon1"));
      Assert.False(disk.IsIconRegistered("DiskIcon1"));
      // Unregistering an ID that is no longer registered returns false instead of throwing.
      Assert.False(disk.UnregisterIcon("", "DiskIcon1"));
    }
  }

  /// <summary>
  /// Runs each posted callback on a new thread and keeps that thread, so the test can compare it
  /// with the thread the handler saw.
  /// </summary>
  class ThreadContext : SynchronizationContext {
    public Thread Worker;

    public override void Post(SendOrPostCallback callback, object state) {
      Worker = new Thread(() => callback(state));
      Worker.Start();
    }
  }

  [Fact]
  public void InvokeThroughRunsHandlersInTheContext() {
    using (Cbdisk disk = Storage("I:")) {
      byte[] image = Publish(disk, 256);
      image[10] = 42;
      Thread handlerThread = null;
      disk.OnDiskRead += (sender, e) => handlerThread = Thread.CurrentThread;
      ThreadContext context = new ThreadContext();
      // Once InvokeThrough is set, handlers run through the context's Post on the worker thread,
      // while the read still gets its data back.
      disk.InvokeThrough = context;
      disk.MountMedia(0);

      byte[] back = new byte[1];
      long bytesRead;
      Assert.Equal(0, cbfsdisk_os_read("I:", 10, back, 1, out bytesRead));
      Assert.Same(context.Worker, handlerThread);
      Assert.NotSame(Thread.CurrentThread, handlerThread);
      Assert.Equal(1L, bytesRead);
      Assert.Equal(42, back[0]);

      List<string> errors = new List<string>();
      disk.OnError += (sender, e) => errors.Add(e.Description);
      // Under InvokeThrough, a handler exception is still reported once through OnError and makes
      // the write fail.
      disk.OnDiskWrite += (sender, e) => { throw new InvalidOperationException("device gone"); };
      Assert.NotEqual(0, cbfsdisk_os_write("I:", 0, new byte[1], 1));
      Assert.Contains("device gone", Assert.Single(errors));
    }
  }

  class SavedKeyContext : LicenseContext {
    public override LicenseUsageMode UsageMode { get { return LicenseUsageMode.Runtime; } }

    public override string GetSavedLicenseKey(Type type, System.Reflection.Assembly resourceAssembly) {
      return "SAVED-RUNTIME-KEY";
    }
  }

  [Fact]
  public void TheLicenceProviderAppliesTheSavedKey() {
    LicenseContext previous = LicenseManager.CurrentContext;
    // LicenseManager.CurrentContext is shared by the whole process, so the finally block restores
    // it for the other tests.
    LicenseManager.CurrentContext = new SavedKeyContext();
    try {
      using (Cbdisk disk = new Cbdisk()) {
        // The saved key from the runtime-mode context appears as RuntimeLicense.
        Assert.Equal("SAVED-RUNTIME-KEY", disk.RuntimeLicense);
      }
    } finally {
      LicenseManager.CurrentContext = previous;
    }
  }
}
