/*
 * Stand-in for the native CBFSDisk library (cbfsdisk22) and the virtual disk driver
 * behind it, which can't be had here. It keeps the driver, the storage and the
 * mounting points in memory, fires the component's events through its callback, and
 * lets a caller act as the OS on a mounted disk through cbfsdisk_os_read,
 * cbfsdisk_os_write and cbfsdisk_os_flush. It holds no licence logic: the keys it is
 * given are stored and never checked.
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERR_INVALID_FUNCTION 1
#define ERR_FILE_NOT_FOUND 2
#define ERR_WRITE_PROTECT 19
#define ERR_NOT_READY 21
#define ERR_HANDLE_EOF 38
#define ERR_INVALID_PARAMETER 87
#define ERR_BUSY 170
#define ERR_ALREADY_EXISTS 183
#define ERR_SERVICE_DOES_NOT_EXIST 1060
#define ERR_NOT_FOUND 1168

#define MODULE_VERSION ((22LL << 48) | (0LL << 32) | (8442LL << 16) | 0LL)
#define STATUS_RUNNING 4

typedef int (*event_callback)(void *context, int eventId, int cparam, intptr_t *param, int *cbparam);

typedef struct item {
	char *name;
	char *value;
	int flags;
	int64_t number;
	struct item *next;
} item;

typedef struct disk {
	event_callback callback;
	void *context;
	int last_code;
	char last_error[512];
	int event_code;
	char *event_error;
	int initialized, storage, active, read_only, mounted_read_only;
	int characteristics, storage_type;
	int64_t tag, size;
	char *storage_guid, *runtime_license, *license_key, *icon;
	item *config, *points;
	struct disk *next;
} disk;

static disk *disks;
static item *products, *icons;

static const char *str(intptr_t value) {
	return value ? (const char *) value : "";
}

static void replace(char **slot, const char *value) {
	free(*slot);
	*slot = value ? strdup(value) : NULL;
}

static item **locate(item **list, const char *name) {
	while (*list && strcmp((*list)->name, name)) list = &(*list)->next;
	return list;
}

static item **nth(item **list, int index) {
	while (*list && index-- > 0) list = &(*list)->next;
	return (*list && index < 0) ? list : NULL;
}

static item *append(item **list, const char *name) {
	while (*list) list = &(*list)->next;
	*list = calloc(1, sizeof(item));
	(*list)->name = strdup(name);
	return *list;
}

static item *put(item **list, const char *name, const char *value) {
	item *it = *locate(list, name);
	if (!it) it = append(list, name);
	replace(&it->value, value);
	return it;
}

static void drop(item **at) {
	item *it = *at;
	*at = it->next;
	free(it->name);
	free(it->value);
	free(it);
}

static int count(item *list) {
	int n = 0;
	for (; list; list = list->next) n++;
	return n;
}

static int succeed(disk *d) {
	d->last_code = 0;
	d->last_error[0] = 0;
	return 0;
}

static int fail(disk *d, int code, const char *format, ...) {
	va_list args;
	va_start(args, format);
	vsnprintf(d->last_error, sizeof(d->last_error), format, args);
	va_end(args);
	d->last_code = code;
	return code;
}

static int fire(disk *d, int eventId, int cparam, intptr_t *param) {
	int cbparam[5] = { 0 };
	d->event_code = 0;
	replace(&d->event_error, NULL);
	return d->callback(d->context, eventId, cparam, param, cbparam);
}

/* The outcome of an OS request: a handler that threw fails it with the event error code,
   a ResultCode fails it with that code and is reported through the Error event. */
static int finish(disk *d, int eventCode, int resultCode, const char *event) {
	char text[128];
	intptr_t param[2];
	if (eventCode) return eventCode;
	if (!resultCode) return 0;
	snprintf(text, sizeof(text), "The %s event failed with code %d", event, resultCode);
	param[0] = resultCode;
	param[1] = (intptr_t) text;
	fire(d, 4, 2, param);
	return resultCode;
}

static disk *mounted(const char *mountingPoint) {
	disk *d;
	for (d = disks; d; d = d->next)
		if (d->active && *locate(&d->points, mountingPoint)) return d;
	return NULL;
}

static int mount_media(disk *d) {
	int64_t size = 0;
	intptr_t param[2] = { (intptr_t) &size, 0 };
	int code;
	if (!d->storage) return fail(d, ERR_NOT_READY, "No storage has been created");
	if (d->active) return fail(d, ERR_BUSY, "The media is already mounted");
	code = fire(d, 6, 2, param);
	if (code) return fail(d, code, "The GetDiskSize event failed: %s", str((intptr_t) d->event_error));
	if ((int) param[1]) return fail(d, (int) param[1], "The GetDiskSize event failed with code %d", (int) param[1]);
	if (size <= 0) return fail(d, ERR_INVALID_PARAMETER, "The disk size %lld is not valid", (long long) size);
	d->size = size;
	d->mounted_read_only = d->read_only;
	d->active = 1;
	return 0;
}

static int unmount_media(disk *d) {
	intptr_t param[1] = { 0 };
	if (!d->active) return fail(d, ERR_NOT_READY, "The media is not mounted");
	fire(d, 5, 1, param);
	param[0] = 0;
	fire(d, 3, 1, param);
	d->active = 0;
	return 0;
}

static int delete_storage(disk *d, int force) {
	if (!d->storage) return fail(d, ERR_NOT_READY, "No storage has been created");
	if (d->active && !force) return fail(d, ERR_BUSY, "The media is mounted");
	if (d->active) unmount_media(d);
	while (d->points) drop(&d->points);
	d->storage = 0;
	return 0;
}

static int remove_mounting_point(disk *d, int index, const char *name, int flags, int64_t authenticationId) {
	item **at = &d->points;
	if (index >= 0) at = nth(at, index);
	else
		while (*at && (strcmp((*at)->name, name) || (*at)->flags != flags || (*at)->number != authenticationId))
			at = &(*at)->next;
	if (!at || !*at) return fail(d, ERR_NOT_FOUND, "Mounting point %d '%s' not found", index, name);
	drop(at);
	return 0;
}

static int config(disk *d, const char *text, intptr_t *result) {
	const char *eq = strchr(text, '=');
	item *it;
	if (eq) {
		char *name = strndup(text, eq - text);
		put(&d->config, name, eq + 1);
		free(name);
		*result = (intptr_t) "";
		return 0;
	}
	it = *locate(&d->config, text);
	if (!it) return fail(d, ERR_INVALID_PARAMETER, "Unknown configuration setting '%s'", text);
	*result = (intptr_t) it->value;
	return 0;
}

static int register_icon(disk *d, const char *path, const char *id, intptr_t *result) {
	const char *c;
	if (!*path) return fail(d, ERR_INVALID_PARAMETER, "The icon path is empty");
	for (c = id; *c; c++)
		if (!isalnum((unsigned char) *c)) break;
	if (!*id || *c) return fail(d, ERR_INVALID_PARAMETER, "The icon id '%s' is not alphanumeric", id);
	put(&icons, id, path);
	*result = 1;
	return 0;
}

static int installed_module(const char *guid, int module) {
	item *product = *locate(&products, guid);
	return product && (product->flags & module);
}

static int method(disk *d, int methid, intptr_t *param, int64_t *lpResult) {
	item *it, **at;
	switch (methid) {
	case 2: /* AddMountingPoint */
		if (!d->storage) return fail(d, ERR_NOT_READY, "No storage has been created");
		if (!*str(param[0])) return fail(d, ERR_INVALID_PARAMETER, "The mounting point name is empty");
		it = append(&d->points, str(param[0]));
		it->flags = (int) param[1];
		it->number = *(int64_t *) param[2];
		return 0;
	case 3: /* Config */
		return config(d, str(param[0]), &param[1]);
	case 4: /* CreateStorage */
		if (!d->initialized) return fail(d, ERR_NOT_READY, "Initialize has not been called");
		if (d->storage) return fail(d, ERR_ALREADY_EXISTS, "The storage has already been created");
		d->storage = 1;
		return 0;
	case 5: /* DeleteStorage */
		return delete_storage(d, (int) param[0]);
	case 6: /* GetDriverStatus */
		param[2] = installed_module(str(param[0]), (int) param[1]) ? STATUS_RUNNING : 0;
		return 0;
	case 7: /* GetModuleVersion */
		*lpResult = installed_module(str(param[0]), (int) param[1]) ? MODULE_VERSION : 0;
		return 0;
	case 8: /* Initialize */
		if (!*locate(&products, str(param[0])))
			return fail(d, ERR_SERVICE_DOES_NOT_EXIST, "The driver of product '%s' is not installed", str(param[0]));
		d->initialized = 1;
		return 0;
	case 9: /* Install */
		if (!*str(param[0])) return fail(d, ERR_INVALID_PARAMETER, "The cab file name is empty");
		it = *locate(&products, str(param[1]));
		if (!it) it = append(&products, str(param[1]));
		it->flags |= (int) param[3];
		param[5] = 0;
		return 0;
	case 10: /* IsIconRegistered */
		param[1] = *locate(&icons, str(param[0])) != NULL;
		return 0;
	case 11: /* MountMedia */
		return mount_media(d);
	case 12: /* RegisterIcon */
		return register_icon(d, str(param[0]), str(param[2]), &param[3]);
	case 13: /* RemoveMountingPoint */
		return remove_mounting_point(d, (int) param[0], str(param[1]), (int) param[2], *(int64_t *) param[3]);
	case 14: /* ResetIcon */
		replace(&d->icon, "");
		return 0;
	case 15: /* SetIcon */
		if (*str(param[0]) && !*locate(&icons, str(param[0])))
			return fail(d, ERR_NOT_FOUND, "The icon '%s' is not registered", str(param[0]));
		replace(&d->icon, str(param[0]));
		return 0;
	case 16: /* ShutdownSystem: this machine is never stopped */
		param[4] = 0;
		return 0;
	case 17: /* Uninstall */
		at = locate(&products, str(param[1]));
		if (!*at) return fail(d, ERR_SERVICE_DOES_NOT_EXIST, "The driver of product '%s' is not installed", str(param[1]));
		drop(at);
		param[4] = 0;
		return 0;
	case 18: /* UnmountMedia */
		return unmount_media(d);
	case 19: /* UnregisterIcon */
		at = locate(&icons, str(param[1]));
		param[2] = *at != NULL;
		if (*at) drop(at);
		return 0;
	}
	return fail(d, ERR_INVALID_FUNCTION, "Unknown method %d", methid);
}

void *CBFSDisk_CBDisk_Create(event_callback callback, void *context, const char *options, int noFrameworks) {
	disk *d = calloc(1, sizeof(disk));
	d->callback = callback;
	d->context = context;
	d->storage_guid = strdup("");
	d->icon = strdup("");
	d->next = disks;
	disks = d;
	return d;
}

int CBFSDisk_CBDisk_Destroy(disk *d) {
	disk **at = &disks;
	while (*at && *at != d) at = &(*at)->next;
	if (*at) *at = d->next;
	while (d->config) drop(&d->config);
	while (d->points) drop(&d->points);
	free(d->event_error);
	free(d->storage_guid);
	free(d->runtime_license);
	free(d->license_key);
	free(d->icon);
	free(d);
	return 0;
}

intptr_t CBFSDisk_CBDisk_Get(disk *d, int propid, int arridx, int cbVal, int64_t *lpVal) {
	item **at;
	succeed(d);
	switch (propid) {
	case 1: return d->active;
	case 2: return count(d->points);
	case 3: case 4: case 5:
		at = nth(&d->points, arridx);
		if (!at) return fail(d, ERR_INVALID_PARAMETER, "Mounting point index %d is out of range", arridx), 0;
		if (propid == 3) *lpVal = (*at)->number;
		return propid == 4 ? (*at)->flags : propid == 5 ? (intptr_t) (*at)->name : 0;
	case 6: return d->read_only;
	case 7: return d->characteristics;
	case 8: return (intptr_t) d->storage_guid;
	case 9: return d->storage;
	case 10: return d->storage_type;
	case 11: *lpVal = d->tag; return 0;
	case 8000: at = locate(&d->config, "CodePage"); return *at ? atoi((*at)->value) : 0;
	case 8001: return (intptr_t) (d->runtime_license ? d->runtime_license : "");
	}
	return fail(d, ERR_INVALID_PARAMETER, "Unknown property %d", propid), 0;
}

int CBFSDisk_CBDisk_Set(disk *d, int propid, int arridx, intptr_t val, int cbVal) {
	succeed(d);
	switch (propid) {
	case 6: d->read_only = (int) val != 0; return 0;
	case 7: d->characteristics = (int) val; return 0;
	case 8: replace(&d->storage_guid, str(val)); return 0;
	case 10: d->storage_type = (int) val; return 0;
	case 11: d->tag = *(int64_t *) val; return 0;
	case 8001: replace(&d->runtime_license, (const char *) val); return 0;
	case 8007: replace(&d->license_key, (const char *) val); return 0;
	}
	return fail(d, ERR_INVALID_PARAMETER, "Property %d is read-only or unknown", propid);
}

int CBFSDisk_CBDisk_Do(disk *d, int methid, int cparam, intptr_t *param, int *cbparam, int64_t *lpResult) {
	succeed(d);
	return method(d, methid, param, lpResult);
}

int CBFSDisk_CBDisk_GetLastErrorCode(disk *d) {
	return d->last_code;
}

const char *CBFSDisk_CBDisk_GetLastError(disk *d) {
	return d->last_error;
}

int CBFSDisk_CBDisk_GetEventErrorCode(disk *d) {
	return d->event_code;
}

int CBFSDisk_CBDisk_SetEventErrorAndCode(disk *d, int errorCode, const char *description) {
	d->event_code = errorCode;
	replace(&d->event_error, description);
	return 0;
}

int cbfsdisk_os_read(const char *mountingPoint, int64_t offset, void *buffer, int64_t count, int64_t *bytesRead) {
	disk *d = mounted(mountingPoint);
	int64_t done = 0;
	intptr_t param[5] = { (intptr_t) &offset, (intptr_t) buffer, (intptr_t) &count, (intptr_t) &done, 0 };
	int code;
	if (!d) return ERR_FILE_NOT_FOUND;
	if (offset < 0 || count < 0 || offset + count > d->size) return ERR_HANDLE_EOF;
	code = fire(d, 1, 5, param);
	if (bytesRead) *bytesRead = done;
	return finish(d, code, (int) param[4], "DiskRead");
}

int cbfsdisk_os_write(const char *mountingPoint, int64_t offset, const void *buffer, int64_t count) {
	disk *d = mounted(mountingPoint);
	intptr_t param[4] = { (intptr_t) &offset, (intptr_t) buffer, (intptr_t) &count, 0 };
	if (!d) return ERR_FILE_NOT_FOUND;
	if (d->mounted_read_only) return ERR_WRITE_PROTECT;
	if (offset < 0 || count < 0 || offset + count > d->size) return ERR_HANDLE_EOF;
	return finish(d, fire(d, 2, 4, param), (int) param[3], "DiskWrite");
}

int cbfsdisk_os_flush(const char *mountingPoint) {
	disk *d = mounted(mountingPoint);
	intptr_t param[1] = { 0 };
	if (!d) return ERR_FILE_NOT_FOUND;
	return finish(d, fire(d, 5, 1, param), (int) param[0], "Flush");
}
