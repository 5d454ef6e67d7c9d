namespace CbfsDiskInterop {
using System;
using callback.CBFSDisk;

internal unsafe delegate int DiskIoCallback(
	nint lpObject,
	int lConnectionId,
	int lPosition,
	nint* lpBuffer,
	int* lBufferLength
);
internal delegate object ObjectWrapper(object o);
internal unsafe interface IDiskEvents {
	void FireDiskRead(int lConnectionId, nint* lpBuffer, int* lBufferLength);
	void FireDiskWrite(int lConnectionId, nint* lpBuffer, int* lBufferLength);
	void FireEjected(int lOperationFlags, nint* lpMountingPointName, int* lContinue);
	void FireError(int lErrorCode, nint* lpFileName, int* lClose);
	void FireFlush(int lConnectionId, nint* lpMountingPointName, int* lDone);
	void FireGetDiskSize(int lConnectionId, nint* lpDiskId, int* lDone);
}
internal interface IDescriptiveProperties {
	string[] GetDescriptiveProps();
	bool GetShouldSerialize();
}
}
