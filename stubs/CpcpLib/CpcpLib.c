/*
 * Stand-in for the native CpcpLib.dll, built as libCpcpLib.so and loaded by Mono for
 * [DllImport("CpcpLib.dll")]. It is not the real library and speaks no network protocol:
 * the device and the applications registered in this process through CamInitializeCs are
 * the whole network it sees, so they find, query and message themselves. It exports the
 * functions that 003_CpcpAPI/src/Cpcp.cs imports, with the layouts that file declares.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

enum {
    CPCP_SUCCESS, CPCP_FAILURE, CPCP_NOT_INITIALIZED, CPCP_ALREADY_INITIALIZED,
    CPCP_REMOTE_DEVICE_NOT_FOUND, CPCP_REMOTE_APPLICATION_NOT_FOUND, CPCP_NOT_SUPPORTED,
    CPCP_BAD_FILE, CPCP_BAD_HANDLE, CPCP_BAD_PARAMETER, CPCP_NO_RESOURCES, CPCP_SOAP_ERROR,
    CPCP_BAD_COMM_CHANNEL, CPCP_FIND_DEVICE_NOT_MATCHED, CPCP_FILE_REJECTED, CPCP_FILE_CANCELLED,
    CPCP_SEND_FILE_NOT_SUPPORTED_BY_DESTINATION, CPCP_SEND_DATA_NOT_SUPPORTED_BY_DESTINATION,
    CPCP_INTERNAL_EXCEPTION
};

enum {
    CPCP_FILE_COMPLETED, CPCP_FILE_FAILURE, CPCP_FILE_IN_PROGRESS, CPCP_FILE_CANCELLED_STATUS,
    CPCP_FILE_CONNECTION_ABORTED, CPCP_FILE_REJECTED_BY_RECEIVER, CPCP_FILE_SAVE_FAILED
};

#define DISCOVERY_PORT 3702
#define METADATA_VERSION 1
#define CHUNK_SIZE 1024

typedef struct { char *addr, *fqdn; } Cpcp_EnetProperties_t;
typedef struct { char *ssid, *addr, *fqdn; } Cpcp_WifiProperties_t;
typedef struct { int type; struct { Cpcp_EnetProperties_t enet; Cpcp_WifiProperties_t wifi; } properties; } Cpcp_CommChannel_t;
typedef struct {
    char *manufacturer, *manufacturerUrl, *modelName, *modelNumber, *modelUrl, *presentationUrl;
} Cpcp_DeviceModel_t;
typedef struct {
    char *deviceName, *deviceType, *osName, *osVersion, *cpcpVersion;
    Cpcp_DeviceModel_t deviceModel;
    char *firmwareVersion, *serialNumber, *location, *geoLocation;
    int metadataVersion;
    Cpcp_CommChannel_t commChannel;
} Cpcp_DeviceMetadata_t;
typedef struct { char *deviceType, *deviceHandle; int metadataVersion; } Cpcp_DeviceEntity_t;
typedef struct { char *name, *type, *handle; } Cpcp_Application_Description_t;
typedef struct { char *filename; unsigned filesize, identifier, kBytesTransferred; int status; } Cpcp_FileStatusInfo_t;
typedef struct { int save; char *absolutePath; } Cpcp_SaveFileInfo_t;

typedef int (*RetrieveDeviceMetadata_f)(Cpcp_DeviceMetadata_t *);
typedef int (*FoundDevice_f)(const char *, int, const char *, unsigned);
typedef int (*ReceiveData_f)(const char *, const void *, int, const char *, void **, int *);
typedef int (*ReceiveFile_f)(const char *, const char *, unsigned, const char *, unsigned, Cpcp_SaveFileInfo_t *);
typedef void (*FileStatus_f)(const char *, unsigned, unsigned, unsigned, int);

typedef struct {
    const char *applicationName, *applicationType, *ipAddress;
    int port;
    RetrieveDeviceMetadata_f retrieveDeviceMetadataCB;
    FoundDevice_f foundDeviceCB;
    ReceiveData_f receiveDataCB;
    ReceiveFile_f receiveFileCB;
    FileStatus_f receiveFileStatusCB;
    FileStatus_f sendFileAsyncStatusCB;
} Cpcp_Init_t;

typedef struct application {
    char *name, *type, *handle;
    FoundDevice_f found;
    ReceiveData_f receiveData;
    ReceiveFile_f receiveFile;
    FileStatus_f receiveFileStatus, sendFileAsyncStatus;
    struct application *next;
} application;

typedef struct transfer {
    Cpcp_FileStatusInfo_t status; /* the record handed out; updated under the lock */
    char *source, *metadata, *sender;
    ReceiveFile_f receiveFile;
    FileStatus_f receiveFileStatus, sendFileAsyncStatus;
    int cancel, threaded, running;
    pthread_t thread;
    struct transfer *next;
} transfer;

static struct {
    char *handle; /* NULL while no device is registered */
    char *address;
    int port;
    RetrieveDeviceMetadata_f metadata;
    application *apps;
} device;

static transfer *transfers;
static unsigned next_identifier = 1;
static int debug_log;
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

#define TRACE() do { if (debug_log) fprintf(stderr, "CpcpLib: %s\n", __func__); } while (0)

static char *copy(const char *s)
{
    return s == NULL ? NULL : strdup(s);
}

static char *new_guid(void)
{
    unsigned char b[16];
    char *s = malloc(37);
    FILE *f = fopen("/dev/urandom", "rb");
    size_t i, n = f ? fread(b, 1, sizeof b, f) : 0;
    if (f)
        fclose(f);
    for (i = n; i < sizeof b; i++)
        b[i] = (unsigned char)rand();
    snprintf(s, 37, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    return s;
}

static int is_device(const char *handle)
{
    return device.handle != NULL && handle != NULL && strcasecmp(handle, device.handle) == 0;
}

static application *find_app(const char *handle)
{
    application *a;
    for (a = device.apps; a != NULL && handle != NULL; a = a->next)
        if (strcasecmp(a->handle, handle) == 0)
            return a;
    return NULL;
}

/* The application named by dest, or the first one of the device named by dest, that has the
   callback at offset; a known destination without one gives not_supported. */
static int find_receiver(const char *dest, size_t offset, int not_supported, application **out)
{
    application *a = find_app(dest);
    if (a == NULL && is_device(dest)) {
        for (a = device.apps; a != NULL; a = a->next)
            if (*(void **)((char *)a + offset) != NULL)
                break;
        if (a == NULL)
            return not_supported;
    }
    if (a == NULL)
        return CPCP_REMOTE_APPLICATION_NOT_FOUND;
    if (*(void **)((char *)a + offset) == NULL)
        return not_supported;
    *out = a;
    return CPCP_SUCCESS;
}

static void free_metadata(Cpcp_DeviceMetadata_t *m)
{
    Cpcp_DeviceModel_t *d = &m->deviceModel;
    char *fields[] = { m->deviceName, m->deviceType, m->osName, m->osVersion, m->cpcpVersion,
                       d->manufacturer, d->manufacturerUrl, d->modelName, d->modelNumber, d->modelUrl,
                       d->presentationUrl, m->firmwareVersion, m->serialNumber, m->location, m->geoLocation,
                       m->commChannel.properties.enet.addr, m->commChannel.properties.enet.fqdn,
                       m->commChannel.properties.wifi.ssid, m->commChannel.properties.wifi.addr,
                       m->commChannel.properties.wifi.fqdn };
    size_t i;
    for (i = 0; i < sizeof fields / sizeof fields[0]; i++)
        free(fields[i]);
    free(m);
}

/* Asks the device's metadata callback for a record that the library owns. */
static int get_metadata(Cpcp_DeviceMetadata_t **out)
{
    Cpcp_DeviceMetadata_t *m;
    int result;
    if (device.metadata == NULL)
        return CPCP_NOT_SUPPORTED;
    m = calloc(1, sizeof *m);
    result = device.metadata(m);
    if (result != CPCP_SUCCESS) {
        free_metadata(m);
        return result;
    }
    *out = m;
    return CPCP_SUCCESS;
}

int CamGetCpcpConstantsCs(intptr_t *discoveryPort, intptr_t *deviceMetadataVersion)
{
    TRACE();
    *discoveryPort = DISCOVERY_PORT;
    *deviceMetadataVersion = METADATA_VERSION;
    return CPCP_SUCCESS;
}

int CamInitializeCs(Cpcp_Init_t init, const char *handle, char **returnedHandle)
{
    int result = CPCP_SUCCESS;
    TRACE();
    pthread_mutex_lock(&lock);
    if (init.applicationName == NULL) {
        if (device.handle != NULL) {
            result = CPCP_ALREADY_INITIALIZED;
        } else {
            device.handle = handle != NULL ? strdup(handle) : new_guid();
            device.address = copy(init.ipAddress);
            device.port = init.port;
            device.metadata = init.retrieveDeviceMetadataCB;
            *returnedHandle = device.handle;
        }
    } else if (!is_device(handle)) {
        result = CPCP_BAD_HANDLE;
    } else {
        application *a = calloc(1, sizeof *a), **last = &device.apps;
        a->name = strdup(init.applicationName);
        a->type = copy(init.applicationType);
        a->handle = new_guid();
        a->found = init.foundDeviceCB;
        a->receiveData = init.receiveDataCB;
        a->receiveFile = init.receiveFileCB;
        a->receiveFileStatus = init.receiveFileStatusCB;
        a->sendFileAsyncStatus = init.sendFileAsyncStatusCB;
        while (*last != NULL)
            last = &(*last)->next;
        *last = a;
        *returnedHandle = a->handle;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

void CamDeinitialize(const char *handle)
{
    transfer *t, *list;
    application *a;
    TRACE();
    pthread_mutex_lock(&lock);
    if (!is_device(handle)) {
        pthread_mutex_unlock(&lock);
        return;
    }
    list = transfers;
    transfers = NULL;
    for (t = list; t != NULL; t = t->next)
        t->cancel = 1;
    pthread_mutex_unlock(&lock);

    /* Running transfers stop before their next chunk; none may call back after this. */
    for (t = list; t != NULL; t = t->next)
        if (t->threaded)
            pthread_join(t->thread, NULL);

    pthread_mutex_lock(&lock);
    while (list != NULL) {
        t = list;
        list = t->next;
        free(t->status.filename);
        free(t->source);
        free(t->metadata);
        free(t->sender);
        free(t);
    }
    while (device.apps != NULL) {
        a = device.apps;
        device.apps = a->next;
        free(a->name);
        free(a->type);
        free(a->handle);
        free(a);
    }
    free(device.handle);
    free(device.address);
    memset(&device, 0, sizeof device);
    pthread_mutex_unlock(&lock);
}

int CamFindDevice(const char *handle, const char *deviceType, const char *applicationType,
                  const char *destinationURL, int timeout, uint64_t *identifier)
{
    Cpcp_DeviceMetadata_t *m;
    application *caller;
    (void)applicationType;
    (void)destinationURL;
    (void)timeout; /* the whole network answers at once */
    TRACE();
    pthread_mutex_lock(&lock);
    caller = find_app(handle);
    if (caller == NULL && !is_device(handle)) {
        pthread_mutex_unlock(&lock);
        return CPCP_NOT_INITIALIZED;
    }
    *identifier = next_identifier++;
    if (caller != NULL && caller->found != NULL && get_metadata(&m) == CPCP_SUCCESS) {
        if (deviceType == NULL || (m->deviceType != NULL && strcmp(deviceType, m->deviceType) == 0))
            caller->found(m->deviceType, m->metadataVersion, device.handle, (unsigned)*identifier);
        free_metadata(m);
    }
    pthread_mutex_unlock(&lock);
    return CPCP_SUCCESS;
}

/* Accepts http://host:port where host is this machine and port the discovery or device port. */
static int is_local_url(const char *url)
{
    char host[256];
    const char *p = url, *end;
    long port = 80;
    size_t n;
    if (strncasecmp(p, "http://", 7) != 0)
        return 0;
    p += 7;
    if (*p == '[') {
        end = strchr(++p, ']');
        if (end == NULL)
            return 0;
        n = (size_t)(end++ - p);
    } else {
        end = p + strcspn(p, ":/");
        n = (size_t)(end - p);
    }
    if (n == 0 || n >= sizeof host)
        return 0;
    memcpy(host, p, n);
    host[n] = '\0';
    if (*end == ':')
        port = strtol(end + 1, NULL, 10);
    if (strcasecmp(host, "localhost") != 0 && strcmp(host, "127.0.0.1") != 0 && strcmp(host, "::1") != 0 &&
        (device.address == NULL || strcmp(host, device.address) != 0))
        return 0;
    return port == DISCOVERY_PORT || (device.port != 0 && port == device.port);
}

int CamFindDeviceByUrlCs(const char *handle, const char *destinationURL, const char *deviceType,
                         Cpcp_DeviceEntity_t **deviceEntity)
{
    Cpcp_DeviceMetadata_t *m;
    int result;
    (void)handle;
    TRACE();
    pthread_mutex_lock(&lock);
    if (device.handle == NULL || destinationURL == NULL || !is_local_url(destinationURL)) {
        result = CPCP_REMOTE_DEVICE_NOT_FOUND;
    } else if ((result = get_metadata(&m)) == CPCP_SUCCESS) {
        if (deviceType != NULL && (m->deviceType == NULL || strcmp(deviceType, m->deviceType) != 0)) {
            result = CPCP_FIND_DEVICE_NOT_MATCHED;
        } else {
            Cpcp_DeviceEntity_t *e = calloc(1, sizeof *e);
            e->deviceType = copy(m->deviceType);
            e->deviceHandle = strdup(device.handle);
            e->metadataVersion = m->metadataVersion;
            *deviceEntity = e;
        }
        free_metadata(m);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

void CamFreeDeviceEntityCs(Cpcp_DeviceEntity_t **deviceEntity)
{
    TRACE();
    if (*deviceEntity != NULL) {
        free((*deviceEntity)->deviceType);
        free((*deviceEntity)->deviceHandle);
        free(*deviceEntity);
        *deviceEntity = NULL;
    }
}

int CamGetDeviceMetadataCs(const char *handle, const char *destinationHandle, Cpcp_DeviceMetadata_t **deviceMetadata)
{
    int result;
    (void)handle;
    TRACE();
    pthread_mutex_lock(&lock);
    if (!is_device(destinationHandle) && find_app(destinationHandle) == NULL)
        result = CPCP_REMOTE_DEVICE_NOT_FOUND;
    else
        result = get_metadata(deviceMetadata);
    pthread_mutex_unlock(&lock);
    return result;
}

int CamAllocAndCopyDeviceMetadataFieldsCs(Cpcp_DeviceMetadata_t *dest, Cpcp_DeviceMetadata_t src)
{
    TRACE();
    dest->deviceName = copy(src.deviceName);
    dest->deviceType = copy(src.deviceType);
    dest->osName = copy(src.osName);
    dest->osVersion = copy(src.osVersion);
    dest->cpcpVersion = copy(src.cpcpVersion);
    dest->deviceModel.manufacturer = copy(src.deviceModel.manufacturer);
    dest->deviceModel.manufacturerUrl = copy(src.deviceModel.manufacturerUrl);
    dest->deviceModel.modelName = copy(src.deviceModel.modelName);
    dest->deviceModel.modelNumber = copy(src.deviceModel.modelNumber);
    dest->deviceModel.modelUrl = copy(src.deviceModel.modelUrl);
    dest->deviceModel.presentationUrl = copy(src.deviceModel.presentationUrl);
    dest->firmwareVersion = copy(src.firmwareVersion);
    dest->serialNumber = copy(src.serialNumber);
    dest->location = copy(src.location);
    dest->geoLocation = copy(src.geoLocation);
    dest->metadataVersion = src.metadataVersion;
    dest->commChannel.type = src.commChannel.type;
    dest->commChannel.properties.enet.addr = copy(src.commChannel.properties.enet.addr);
    dest->commChannel.properties.enet.fqdn = copy(src.commChannel.properties.enet.fqdn);
    dest->commChannel.properties.wifi.ssid = copy(src.commChannel.properties.wifi.ssid);
    dest->commChannel.properties.wifi.addr = copy(src.commChannel.properties.wifi.addr);
    dest->commChannel.properties.wifi.fqdn = copy(src.commChannel.properties.wifi.fqdn);
    return CPCP_SUCCESS;
}

void CamFreeDeviceMetadataCs(Cpcp_DeviceMetadata_t **deviceMetadata)
{
    TRACE();
    if (*deviceMetadata != NULL) {
        free_metadata(*deviceMetadata);
        *deviceMetadata = NULL;
    }
}

int CamSendDataCs(const char *handle, const char *destinationHandle, const char *metadata,
                  const void *sendBuffer, int sendBufferLength, void **responseBuffer, int *responseBufferLength)
{
    application *receiver = NULL;
    int result;
    TRACE();
    pthread_mutex_lock(&lock);
    *responseBuffer = NULL;
    *responseBufferLength = 0;
    result = find_receiver(destinationHandle, offsetof(application, receiveData),
                           CPCP_SEND_DATA_NOT_SUPPORTED_BY_DESTINATION, &receiver);
    if (result == CPCP_SUCCESS)
        result = receiver->receiveData(metadata, sendBuffer, sendBufferLength, handle,
                                       responseBuffer, responseBufferLength);
    pthread_mutex_unlock(&lock);
    return result;
}

int CamAllocAndCopyBufferCs(void **dest, const void *src, int size)
{
    TRACE();
    *dest = malloc(size > 0 ? (size_t)size : 1);
    if (*dest == NULL)
        return CPCP_NO_RESOURCES;
    if (size > 0)
        memcpy(*dest, src, (size_t)size);
    return CPCP_SUCCESS;
}

void CamFreeSendDataCs(void *responseBuffer)
{
    TRACE();
    free(responseBuffer);
}

/* Records the status and tells the receiver, and the sender of an asynchronous transfer. */
static void set_status(transfer *t, int status)
{
    Cpcp_FileStatusInfo_t s;
    pthread_mutex_lock(&lock);
    t->status.status = status;
    s = t->status;
    pthread_mutex_unlock(&lock);
    if (t->receiveFileStatus != NULL)
        t->receiveFileStatus(s.filename, s.filesize, s.identifier, s.kBytesTransferred, s.status);
    if (t->sendFileAsyncStatus != NULL)
        t->sendFileAsyncStatus(s.filename, s.filesize, s.identifier, s.kBytesTransferred, s.status);
}

static int copy_file(transfer *t, const char *path)
{
    char buffer[CHUNK_SIZE];
    unsigned long long total = 0;
    FILE *in = fopen(t->source, "rb"), *out = (in != NULL && path != NULL) ? fopen(path, "wb") : NULL;
    size_t n;
    int cancelled = 0, failed = 0;
    if (out == NULL) {
        if (in != NULL)
            fclose(in);
        set_status(t, CPCP_FILE_SAVE_FAILED);
        return CPCP_BAD_FILE;
    }
    set_status(t, CPCP_FILE_IN_PROGRESS);
    while (1) {
        pthread_mutex_lock(&lock);
        cancelled = t->cancel;
        pthread_mutex_unlock(&lock);
        if (cancelled || (n = fread(buffer, 1, sizeof buffer, in)) == 0)
            break;
        if (fwrite(buffer, 1, n, out) != n) {
            failed = 1;
            break;
        }
        total += n;
        pthread_mutex_lock(&lock);
        t->status.kBytesTransferred = (unsigned)(total / 1024);
        pthread_mutex_unlock(&lock);
    }
    fclose(in);
    if (fclose(out) != 0)
        failed = 1;
    if (cancelled || failed)
        remove(path);
    if (cancelled) {
        set_status(t, CPCP_FILE_CANCELLED_STATUS);
        return CPCP_FILE_CANCELLED;
    }
    if (failed) {
        set_status(t, CPCP_FILE_SAVE_FAILED);
        return CPCP_BAD_FILE;
    }
    set_status(t, CPCP_FILE_COMPLETED);
    return CPCP_SUCCESS;
}

static int run_transfer(transfer *t)
{
    Cpcp_SaveFileInfo_t save = { 0, NULL };
    int result = t->receiveFile(t->sender, t->metadata, t->status.identifier, t->status.filename,
                                t->status.filesize, &save);
    if (result != CPCP_SUCCESS) {
        set_status(t, CPCP_FILE_SAVE_FAILED);
    } else if (!save.save) {
        set_status(t, CPCP_FILE_REJECTED_BY_RECEIVER);
        result = CPCP_FILE_REJECTED;
    } else {
        result = copy_file(t, save.absolutePath);
    }
    free(save.absolutePath);
    return result;
}

int CamAllocAndCopySaveFileInfoFieldsCs(Cpcp_SaveFileInfo_t *dest, Cpcp_SaveFileInfo_t src)
{
    TRACE();
    dest->save = src.save;
    dest->absolutePath = copy(src.absolutePath);
    return CPCP_SUCCESS;
}

static void *transfer_thread(void *arg)
{
    transfer *t = arg;
    run_transfer(t);
    pthread_mutex_lock(&lock);
    t->running = 0;
    pthread_mutex_unlock(&lock);
    return NULL;
}

int CamSendFile(const char *handle, const char *destinationHandle, const char *metadata,
                const char *filename, unsigned filesize, int blocking, unsigned *identifier)
{
    application *receiver = NULL, *sender;
    const char *name;
    transfer *t;
    int result;
    TRACE();
    if (filename == NULL)
        return CPCP_BAD_PARAMETER;
    pthread_mutex_lock(&lock);
    result = find_receiver(destinationHandle, offsetof(application, receiveFile),
                           CPCP_SEND_FILE_NOT_SUPPORTED_BY_DESTINATION, &receiver);
    if (result != CPCP_SUCCESS) {
        pthread_mutex_unlock(&lock);
        return result;
    }
    sender = find_app(handle);
    name = strrchr(filename, '/');
    t = calloc(1, sizeof *t);
    t->status.filename = strdup(name != NULL ? name + 1 : filename);
    t->status.filesize = filesize;
    t->status.identifier = next_identifier++;
    t->status.status = CPCP_FILE_IN_PROGRESS;
    t->source = strdup(filename);
    t->metadata = copy(metadata);
    t->sender = copy(handle);
    t->receiveFile = receiver->receiveFile;
    t->receiveFileStatus = receiver->receiveFileStatus;
    t->sendFileAsyncStatus = (!blocking && sender != NULL) ? sender->sendFileAsyncStatus : NULL;
    t->next = transfers;
    transfers = t;
    *identifier = t->status.identifier;
    if (!blocking) {
        t->threaded = t->running = 1;
        if (pthread_create(&t->thread, NULL, transfer_thread, t) != 0)
            t->threaded = t->running = 0;
    }
    pthread_mutex_unlock(&lock);
    return blocking ? run_transfer(t) : CPCP_SUCCESS;
}

static transfer *find_transfer(unsigned identifier)
{
    transfer *t;
    for (t = transfers; t != NULL; t = t->next)
        if (t->status.identifier == identifier)
            return t;
    return NULL;
}

int CamGetFileStatusCs(const char *handle, unsigned identifier, Cpcp_FileStatusInfo_t **statusInfo)
{
    transfer *t;
    (void)handle;
    TRACE();
    pthread_mutex_lock(&lock);
    t = find_transfer(identifier);
    if (t != NULL)
        *statusInfo = &t->status;
    pthread_mutex_unlock(&lock);
    return t != NULL ? CPCP_SUCCESS : CPCP_BAD_PARAMETER;
}

/* A running transfer stops before its next chunk; the record is returned once it has. */
int CamCancelSendFileCs(const char *handle, unsigned identifier, Cpcp_FileStatusInfo_t **statusInfo)
{
    transfer *t;
    (void)handle;
    TRACE();
    pthread_mutex_lock(&lock);
    t = find_transfer(identifier);
    if (t == NULL) {
        pthread_mutex_unlock(&lock);
        return CPCP_BAD_PARAMETER;
    }
    t->cancel = 1;
    while (t->running && t->status.status == CPCP_FILE_IN_PROGRESS && !pthread_equal(t->thread, pthread_self())) {
        pthread_mutex_unlock(&lock);
        usleep(1000);
        pthread_mutex_lock(&lock);
    }
    *statusInfo = &t->status;
    pthread_mutex_unlock(&lock);
    return CPCP_SUCCESS;
}

int CamGetApplicationListCs(const char *handle, const char *destinationHandle, const char *applicationType,
                            Cpcp_Application_Description_t **applicationList, int *applicationListSize)
{
    Cpcp_Application_Description_t *list;
    application *a;
    int n = 0;
    (void)handle;
    TRACE();
    pthread_mutex_lock(&lock);
    if (!is_device(destinationHandle)) {
        pthread_mutex_unlock(&lock);
        return CPCP_REMOTE_DEVICE_NOT_FOUND;
    }
    for (a = device.apps; a != NULL; a = a->next)
        n++;
    list = calloc((size_t)n + 1, sizeof *list);
    n = 0;
    for (a = device.apps; a != NULL; a = a->next) {
        if (applicationType != NULL && (a->type == NULL || strcmp(applicationType, a->type) != 0))
            continue;
        list[n].name = strdup(a->name);
        list[n].type = copy(a->type);
        list[n].handle = strdup(a->handle);
        n++;
    }
    *applicationList = list;
    *applicationListSize = n;
    pthread_mutex_unlock(&lock);
    return CPCP_SUCCESS;
}

void CamFreeApplicationListCs(Cpcp_Application_Description_t *applicationList, int applicationListSize)
{
    int i;
    TRACE();
    for (i = 0; applicationList != NULL && i < applicationListSize; i++) {
        free(applicationList[i].name);
        free(applicationList[i].type);
        free(applicationList[i].handle);
    }
    free(applicationList);
}

int CamEnableDebugLog(int yesNo)
{
    debug_log = yesNo;
    TRACE();
    return CPCP_SUCCESS;
}

int CamGetStringLength(const char *pString)
{
    TRACE();
    return pString == NULL ? 0 : (int)strlen(pString);
}
