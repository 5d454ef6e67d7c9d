/*
 * Declares the interop contracts: a pointer-based callback signature, a delegate mapping one
 * object to another, a disk-event interface sharing the callback's argument shape, and a
 * descriptive-properties interface.
 */
namespace CbfsDiskInterop {
using System;
using callback.CBFSDisk;

internal unsafe delegate int DiskIoCallback(
	nint pObj,
	int eventId,
	int cparam,
	nint* param,
	int* cbparam
);
/// <summary>
/// MountingPointList passes its static Wrap through this delegate so each enumerated item becomes a
/// MountingPoint.
/// </summary>
internal delegate object ObjectWrapper(object o);
internal unsafe interface IDiskEvents {
	void FireDiskRead(int cparam, nint* param, int* cbparam);
	void FireDiskWrite(int cparam, nint* param, int* cbparam);
	void FireEjected(int cparam, nint* param, int* cbparam);
	void FireError(int cparam, nint* param, int* cbparam);
	void FireFlush(int cparam, nint* param, int* cbparam);
	void FireGetDiskSize(int cparam, nint* param, int* cbparam);
}
internal interface IDescriptiveProperties {
	string[] GetDescriptiveProps();
	bool GetShouldSerialize();
}
}
