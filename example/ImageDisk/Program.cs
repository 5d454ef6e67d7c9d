/*
 * Serves a virtual disk from an existing image file, then writes a text at a given offset through
 * the native write, read and flush entry points and prints what comes back. Handlers on the Cbdisk
 * answer size, read, write and flush requests by moving bytes between the unmanaged buffer and the
 * open FileStream at the requested offset. Setup runs in a fixed order (install, initialize,
 * create storage, add mounting point, mount media) before any native call, and teardown reverses
 * it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using callback.CBFSDisk;

// Publishes an image file as a virtual disk, then acts as the OS on it: writes a text at
// an offset, reads it back and flushes. The OS side is the stand-in's (stubs/cbfsdisk22).
static class Program {
  /// <summary>
  /// Passed to Install as its module selector.
  /// </summary>
  const int ModuleDriver = 2;

  [DllImport("cbfsdisk22")]
  static extern int cbfsdisk_os_read(string mountingPoint, long offset, byte[] buffer, long count, out long bytesRead);
  [DllImport("cbfsdisk22")]
  static extern int cbfsdisk_os_write(string mountingPoint, long offset, byte[] buffer, long count);
  [DllImport("cbfsdisk22")]
  static extern int cbfsdisk_os_flush(string mountingPoint);

  static int Main(string[] args) {
    // Exit code 2 marks a usage error, apart from 1, which marks a failure at run time.
    if (args.Length != 4) {
      Console.Error.WriteLine("usage: ImageDisk <image file> <mounting point> <offset> <text>");
      return 2;
    }
    string mountingPoint = args[1];
    long offset = long.Parse(args[2]);
    byte[] text = Encoding.UTF8.GetBytes(args[3]);

    // ReadWrite access is needed because the handlers both read from and write to the image, and
    // FileMode.Open requires that the file already exists.
    using (FileStream image = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite))
    using (Cbdisk disk = new Cbdisk()) {
      disk.OnGetDiskSize += (sender, e) => {
        // The disk size is the image length at the moment of the request.
        e.Size = image.Length;
        Console.WriteLine("GetDiskSize: {0} bytes", e.Size);
      };
      disk.OnDiskRead += (sender, e) => {
        // Only the bytes actually read are copied out: for example, with 512 requested and 100
        // left before the end of the image, BytesRead is 100.
        byte[] data = new byte[e.BytesToRead];
        image.Position = e.Offset;
        e.BytesRead = image.Read(data, 0, data.Length);
        Marshal.Copy(data, 0, e.Buffer, (int) e.BytesRead);
        Console.WriteLine("DiskRead: {0} bytes at {1}", e.BytesRead, e.Offset);
      };
      disk.OnDiskWrite += (sender, e) => {
        // A write at or past the end of the image makes the file longer.
        byte[] data = new byte[e.BytesToWrite];
        Marshal.Copy(e.Buffer, data, 0, data.Length);
        image.Position = e.Offset;
        image.Write(data, 0, data.Length);
        Console.WriteLine("DiskWrite: {0} bytes at {1}", e.BytesToWrite, e.Offset);
      };
      disk.OnFlush += (sender, e) => {
        image.Flush();
        Console.WriteLine("Flush");
      };
      disk.OnEjected += (sender, e) => Console.WriteLine("Ejected");
      disk.OnError += (sender, e) => Console.WriteLine("Error {0}: {1}", e.ErrorCode, e.Description);

      try {
        disk.Install("cbfsdisk.cab", "", "", ModuleDriver, 0);
        disk.Initialize("");
        disk.CreateStorage();
        disk.AddMountingPoint(mountingPoint, 0, 0);
        disk.MountMedia(0);

        // The buffer is sized to the text, so the read covers exactly the bytes just written.
        byte[] back = new byte[text.Length];
        long bytesRead;
        // Each step runs only if the one before returned 0, so the first nonzero code is the one
        // reported; the early return skips unmount and uninstall, but the using blocks still
        // dispose the disk and the image.
        int code = cbfsdisk_os_write(mountingPoint, offset, text, text.Length);
        if (code == 0) code = cbfsdisk_os_read(mountingPoint, offset, back, back.Length, out bytesRead);
        if (code == 0) code = cbfsdisk_os_flush(mountingPoint);
        if (code != 0) {
          Console.Error.WriteLine("The OS request failed with code {0}", code);
          return 1;
        }
        Console.WriteLine("Read back: {0}", Encoding.UTF8.GetString(back));

        disk.UnmountMedia(false);
        disk.DeleteStorage(false);
        disk.Uninstall("cbfsdisk.cab", "", "", 0);
      } catch (CBFSDiskCbdiskException ex) {
        Console.Error.WriteLine("Error {0}: {1}", ex.Code, ex.Message);
        return 1;
      }
    }
    return 0;
  }
}
