/*
 * Presents a disk's mounting points as a read-only, non-generic IList whose items are handles
 * created on demand. A handle from the list stores only the disk and an index, and it asks the
 * disk for the authentication ID, flags and name each time they are read, so its values follow
 * later changes to the disk. Clone copies the current values into a handle with no disk, which
 * keeps those values fixed.
 */
namespace CbfsDiskInterop {
using System;
using System.Collections;

internal sealed class MountingPointHandleList : IList {
	private CbDisk disk;

	public MountingPointHandleList(CbDisk disk) {
		this.disk = disk;
	}

	public int Count {
		get { return disk.GetMountingPointCount(); }
	}

	public object this[int index] {
		get {
			if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
			return new MountingPointHandle(disk, index);
		}
		set { throw new NotSupportedException("Operation prohibited: list is read-only."); }
	}

	public bool IsReadOnly {
		get { return true; }
	}

	public bool IsFixedSize {
		get { return false; }
	}

	public bool IsSynchronized {
		get { return false; }
	}

	public object SyncRoot {
		get { return this; }
	}

	public int IndexOf(object value) {
		MountingPointHandle handle = value as MountingPointHandle;
		// Two handles count as the same item when they share the disk and the index, because each
		// access creates a new handle object; a handle whose index is now past Count is not found.
		return (handle != null && handle.Disk == disk && handle.Index < Count) ? handle.Index : -1;
	}

	public bool Contains(object value) {
		return IndexOf(value) >= 0;
	}

	public void CopyTo(Array array, int index) {
		foreach (object item in this) array.SetValue(item, index++);
	}

	public IEnumerator GetEnumerator() {
		// Count is read again on each step, so enumeration follows the disk's current number of
		// points.
		for (int i = 0; i < Count; i++) yield return new MountingPointHandle(disk, i);
	}

	public int Add(object value) {
		throw new NotSupportedException("Operation prohibited: list is read-only.");
	}

	public void Insert(int index, object value) {
		throw new NotSupportedException("Operation prohibited: list is read-only.");
	}

	public void Remove(object value) {
		throw new NotSupportedException("Operation prohibited: list is read-only.");
	}

	public void RemoveAt(int index) {
		throw new NotSupportedException("Operation prohibited: list is read-only.");
	}

	public void Clear() {
		throw new NotSupportedException("Operation prohibited: list is read-only.");
	}
}

internal class MountingPointHandle {
	internal readonly CbDisk Disk;
	internal readonly int Index;
	private long authenticationId;
	private int flags;
	private string name;

	public MountingPointHandle(CbDisk disk, int index) {
		Disk = disk;
		Index = index;
	}

	/// <summary>
	/// Detached snapshot: Disk stays null, so the getters return these stored fields.
	/// </summary>
	private MountingPointHandle(long authenticationId, int flags, string name) {
		this.authenticationId = authenticationId;
		this.flags = flags;
		this.name = name;
	}

	public long GetAuthenticationId() {
		return Disk == null ? authenticationId : Disk.GetMountingPointAuthenticationId(Index);
	}

	public int GetFlags() {
		return Disk == null ? flags : Disk.GetMountingPointFlags(Index);
	}

	public string GetName() {
		return Disk == null ? name : Disk.GetMountingPointName(Index);
	}

	public object Clone() {
		return new MountingPointHandle(GetAuthenticationId(), GetFlags(), GetName());
	}
}
}
