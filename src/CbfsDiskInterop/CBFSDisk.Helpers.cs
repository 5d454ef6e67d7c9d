/*
 * Helpers for the interop layer: an exception that carries a numeric error code, a thread-safe
 * reuse pool for event-argument objects, a machine node ID built from a hash, and a license whose
 * key is read from a zero-terminated byte buffer.
 */
namespace CbfsDiskInterop {
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

internal class CbDiskException : Exception {
	private int code;

	public CbDiskException(int code, string message) : this(null, code, message) {
	}

	public CbDiskException(Exception inner, int code, string message) : base(message, inner) {
		this.code = code;
	}

	public int Code {
		get { return code; }
	}
}

internal class CbDiskEventArgsPool<T> where T : new() {
	private ConcurrentBag<T> items = new ConcurrentBag<T>();

	public T Take() {
		T item;
		return items.TryTake(out item) ? item : new T();
	}

	public void Return(T item) {
		items.Add(item);
	}
}

internal static class MachineId {
	public static string GetNodeId() {
		using (SHA256 sha = SHA256.Create()) {
			// Hashes the uppercased machine name with SHA-256 and keeps the first 8 bytes as 16
			// hex digits, so the letter case of the name does not change the ID.
			byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
			return BitConverter.ToString(hash, 0, 8).Replace("-", "");
		}
	}
}

internal abstract class KeyedLicense : License {
	protected string key;

	public override string LicenseKey {
		get { return key; }
	}

	public override void Dispose() {
	}
}

internal sealed class LicenseKey : KeyedLicense {
	public LicenseKey(byte[] data) {
		if (data == null) return;
		// The key ends at the first zero byte, or takes the whole array if there is none; null
		// data leaves the key null.
		int end = Array.IndexOf(data, (byte) 0);
		key = Encoding.Default.GetString(data, 0, end < 0 ? data.Length : end);
	}
}
}
