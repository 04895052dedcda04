/*
 * Stand-in for the camera's native library LorvedorTofApi.dll, which JalveTia/src/LorvedorTofApi.cs
 * imports. It simulates one camera in memory: a register map with a non-volatile copy, frames made
 * from a counter at the configured frame rate, device info, flash memory, lens parameters,
 * serialized frames, grabbing to a bltstream file and playing such a file back. It opens no socket
 * and calls no address. Written from the callers in JalveTia; structs are laid out as
 * LorvedorTofApi.cs declares them. Built by LorvedorTofApi.targets into libLorvedorTofApi.so.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>

/* Status values (ApiTypes.cs) */
enum { OK = 0, INFORMATION = 1, INVALID_PARAMETER = -0x8000, ILLEGAL_OPERATION = -0x7fff, TIMEOUT = -0x7ffe,
       DEVICE_UNREACHABLE = -0x7ffd, INVALID_VERSION = -0x7ffb, OUT_OF_MEMORY = -0x7ff9, NOT_SUPPORTED = -0x7ff8,
       OUT_OF_RANGE = -0x7ff3 };
/* ChannelId, DataFormat and Unit values (ApiTypes.cs) */
enum { CH_DIST = 1, CH_AMP = 2, CH_X = 4, CH_Y = 8, CH_Z = 16, CH_FLAGS = 64, CH_P0 = 128, CH_P90 = 256,
       CH_P180 = 512, CH_P270 = 1024, CH_COLOR = 4096, CH_BALANCE = 1 << 16, CH_INTENSITY = 1 << 17 };
enum { DF_UINT16 = 18, DF_UINT32 = 20, DF_SINT16 = 34, DF_RGB24 = 67 };
enum { UNITLESS = 0, MILLIMETER = 3 };
/* the simulated camera: an Argos3dP320 */
#define CAM_TYPE 0xB320
#define CAM_PON "150-2032-1"
#define CAM_SERIAL 20345u
#define BLTSTREAM_TYPE 15
#define XRES 160
#define YRES 120
#define FX 140.0f
#define REG_COUNT 0x1000
/* register addresses (CommonRegister.cs) */
enum { R_MODE0 = 0x01, R_STATUS = 0x03, R_INTTIME = 0x05, R_DEVTYPE = 0x06, R_FWINFO = 0x08, R_MODFREQ = 0x09,
       R_FRAMERATE = 0x0A, R_SERIAL_LO = 0x0C, R_SERIAL_HI = 0x0D, R_FRAMECOUNTER = 0x0E, R_LEDTEMP = 0x1B,
       R_MAINTEMP = 0x1C, R_MAC = 0x35, R_UPTIME_LO = 0x40, R_UPTIME_HI = 0x41, R_ETH_MAC = 0x241, R_ETH_IP = 0x244,
       R_ETH_SNM = 0x246, R_ETH_GW = 0x248, R_TCP_DATA_PORT = 0x24A, R_TCP_CTRL_PORT = 0x24B, R_UDP_IP = 0x24C,
       R_UDP_PORT = 0x24E };
/* FlashTarget values of the files that the update calls write */
enum { FT_APPLICATION = 1, FT_WIGGLING = 7, FT_FPN = 12, FT_FPPN = 13, FT_COUNT = 64 };

typedef struct { uint32_t id; uint8_t *data; uint32_t dataLen; } MetadataC;
typedef struct {
    int32_t id; uint16_t xRes, yRes; int32_t dataFormat, unit; uint32_t integrationTime, modulationFrequency;
    uint8_t *data; uint32_t dataLen; MetadataC **metadata; uint32_t metadataLen;
} ChannelC;
typedef struct {
    uint8_t fwMaj, fwMin, fwNonFunc; float mainTemp, ledTemp, genericTemp; uint32_t frameCounter, timeStamp;
    ChannelC **channels; uint8_t channelsLen, sequenceCounter;
} FrameC;
typedef struct {
    int32_t deviceType; char *pon; uint32_t serialNumber, fwMaj, fwMin, fwNonFunc, mode0, status, upTime;
    uint8_t *mac; uint32_t macLen; uint8_t *ip; uint32_t ipLen; uint8_t *subnet; uint32_t subnetLen;
    uint8_t *gateway; uint32_t gatewayLen; uint16_t tcpControlPort, tcpDataPort; uint8_t *udpDataIp;
    uint32_t udpDataIpLen; uint16_t udpDataPort, udpControlPort;
} DeviceInfoC;
typedef struct {
    int32_t deviceType; uint8_t *broadcastIpAddr; uint8_t broadcastIpAddrLen; uint16_t broadcastPort;
    uint8_t *callbackIpAddr; uint8_t callbackIpAddrLen; uint16_t callbackPort; char *uartPortName;
    uint32_t uartBaudRate; uint8_t uartDataBits, uartStopBits, uartParity, uartTransmitterAddress;
} DiscoveryConfigC;
typedef struct { int32_t target, flashId; uint32_t address; uint8_t *data; uint32_t dataLen; } FlashUpdateConfigC;
typedef struct { char *filename; } GrabbingConfigC;
typedef struct {
    uint16_t xRes, yRes; float fx, fy, cx, cy, k1, k2, k3, k4, k5, k6, p1, p2; uint16_t lensId;
} IntrinsicDataC;
typedef struct { float rot[9]; float trl[3]; } ExtrinsicDataC;
typedef struct { const char *variableName; uint8_t pointer; } ConfigStructOrg;

typedef void (*FrameArrivedEx)(void *handle, FrameC *frame);
typedef void (*InfoEventEx)(void *handle, int32_t eventId, const char *msg);
typedef void (*InfoEvent)(int32_t eventId, const char *msg);
typedef void (*DeviceFound)(void *handle, DeviceInfoC *deviceInfo);
typedef void (*ProgressReport)(int32_t status, uint8_t percentage);

/* The config is a block of 8-byte slots in this order; the table names each slot and says whether
   it holds a pointer that the caller allocated. */
#define CONFIG_FIELDS(X) \
    X(udpDataIpAddr, 1) X(udpDataIpAddrLen, 0) X(udpDataPort, 0) X(udpControlOutIpAddr, 1) \
    X(udpControlOutIpAddrLen, 0) X(udpControlOutPort, 0) X(udpControlInIpAddr, 1) X(udpControlInIpAddrLen, 0) \
    X(udpControlInPort, 0) X(tcpDeviceIpAddr, 1) X(tcpDeviceIpAddrLen, 0) X(tcpDataPort, 0) X(tcpControlPort, 0) \
    X(uartPortName, 1) X(uartBaudRate, 0) X(uartDataBits, 0) X(uartStopBits, 0) X(uartParity, 0) \
    X(uartTransmitterAddress, 0) X(uartReceiverAddress, 0) X(deviceType, 0) X(pon, 1) X(serialNumber, 0) \
    X(calibFileName, 1) X(zFactorsFileName, 1) X(frameMode, 0) X(infoEvent, 0) X(infoEventEx, 0) \
    X(verbosity, 0) X(frameArrived, 0) X(frameArrivedEx, 0) X(frameQueueLength, 0) X(frameQueueMode, 0) \
    X(averageWindowLength, 0) X(bltstreamFilename, 1) X(infoEventFilename, 1)
#define X_ENUM(n, p) CF_##n,
#define X_TABLE(n, p) { #n, p },
enum { CONFIG_FIELDS(X_ENUM) CF_COUNT };
static const ConfigStructOrg configTable[] = { CONFIG_FIELDS(X_TABLE) };

/* the camera: registers, their non-volatile copy, flash and settings outlive a connection */
static struct {
    int init; uint32_t regs[REG_COUNT], nvm[REG_COUNT], defaults[REG_COUNT]; float globalOffset; int frameMode;
    uint32_t frameCounter; time_t bootTime; uint8_t *flash[FT_COUNT]; uint32_t flashLen[FT_COUNT];
} cam;
static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;

/* channels per FrameMode (CurrentConfig .. XYZColor), zero-terminated */
static const int32_t modeChannels[13][6] = {
    { 0 }, { CH_DIST, CH_AMP }, { CH_Z, CH_AMP }, { CH_DIST, CH_AMP, CH_FLAGS }, { CH_X, CH_Y, CH_Z },
    { CH_X, CH_Y, CH_Z, CH_AMP }, { CH_DIST, CH_AMP, CH_COLOR }, { CH_X, CH_Y, CH_Z, CH_AMP, CH_FLAGS },
    { CH_P0, CH_P90, CH_P180, CH_P270 }, { CH_INTENSITY }, { CH_DIST, CH_COLOR }, { CH_DIST, CH_AMP, CH_BALANCE },
    { CH_X, CH_Y, CH_Z, CH_COLOR } };

typedef struct {
    pthread_t thread; pthread_cond_t cond; int stop, paused, verbosity;
    FrameArrivedEx frameArrivedEx; InfoEventEx infoEventEx; char *eventFile;
    FrameC **queue; int queueLen, queueMode, queueCount;
    FILE *grab; long grabCountPos; uint32_t grabCount;
    uint8_t *stream; uint32_t *streamOffsets, streamFrames, streamPos;
    int32_t streamType; char streamPon[64]; uint32_t streamSerial;
    struct timespec start; double framesProduced, bytesProduced; float libParams[15];
} Dev;

static void camInit(void) {
    if (cam.init) return;
    static const uint32_t d[][2] = { { R_INTTIME, 1000 }, { R_DEVTYPE, CAM_TYPE }, { 0x07, 0x0101 },
        { R_FWINFO, (2 << 11) | (5 << 6) | 3 }, { R_MODFREQ, 2000 }, { R_FRAMERATE, 20 },
        { R_SERIAL_LO, CAM_SERIAL & 0xFFFF }, { R_SERIAL_HI, CAM_SERIAL >> 16 }, { R_LEDTEMP, 3550 }, { R_MAINTEMP, 4025 },
        { R_MAC, 0x0200 }, { R_MAC + 1, 0x0012 }, { R_MAC + 2, 0x3456 }, { R_ETH_MAC, 0x0200 }, { R_ETH_MAC + 1, 0x0012 },
        { R_ETH_MAC + 2, 0x3456 }, { R_ETH_IP, 0xC0A8 }, { R_ETH_IP + 1, 0x000A }, { R_ETH_SNM, 0xFFFF },
        { R_ETH_SNM + 1, 0xFF00 }, { R_ETH_GW, 0xC0A8 }, { R_ETH_GW + 1, 0x0001 }, { R_TCP_DATA_PORT, 10002 },
        { R_TCP_CTRL_PORT, 10001 }, { R_UDP_IP, 0xE000 }, { R_UDP_IP + 1, 0x0001 }, { R_UDP_PORT, 10002 } };
    for (size_t i = 0; i < sizeof d / sizeof d[0]; i++) cam.defaults[d[i][0]] = d[i][1];
    memcpy(cam.regs, cam.defaults, sizeof cam.regs);
    memcpy(cam.nvm, cam.defaults, sizeof cam.nvm);
    cam.frameMode = 1;
    cam.bootTime = time(NULL);
    cam.init = 1;
}

static void infoEvent(Dev *d, int32_t id, const char *msg) {
    if (d->verbosity > 0 && d->infoEventEx) d->infoEventEx(d, id, msg);
    FILE *f = d->eventFile ? fopen(d->eventFile, "a") : NULL;
    if (f) { fprintf(f, "%d %s\n", id, msg); fclose(f); }
}

/* ---- frames: one serialized layout serves serialize, deserialize and clone ---- */
typedef struct { uint8_t *p; size_t len; } Wr;
typedef struct { const uint8_t *p; size_t left; int bad; } Rd;
static void wr(Wr *w, const void *src, size_t n) { if (w->p && n) memcpy(w->p + w->len, src, n); w->len += n; }
static void rd(Rd *r, void *dst, size_t n) {
    if (r->bad || r->left < n) { r->bad = 1; memset(dst, 0, n); return; }
    memcpy(dst, r->p, n); r->p += n; r->left -= n;
}
static uint8_t *rdAlloc(Rd *r, uint32_t n) {
    if (n == 0 || r->bad || r->left < n) { if (n) r->bad = 1; return NULL; }
    uint8_t *p = malloc(n); rd(r, p, n); return p;
}

static void writeFrame(Wr *w, const FrameC *f) {
    uint8_t version = 1;
    wr(w, &version, 1); wr(w, &f->fwMaj, 1); wr(w, &f->fwMin, 1); wr(w, &f->fwNonFunc, 1);
    wr(w, &f->mainTemp, 4); wr(w, &f->ledTemp, 4); wr(w, &f->genericTemp, 4);
    wr(w, &f->frameCounter, 4); wr(w, &f->timeStamp, 4); wr(w, &f->sequenceCounter, 1); wr(w, &f->channelsLen, 1);
    for (int i = 0; i < f->channelsLen; i++) {
        const ChannelC *c = f->channels[i];
        wr(w, &c->id, 4); wr(w, &c->xRes, 2); wr(w, &c->yRes, 2); wr(w, &c->dataFormat, 4); wr(w, &c->unit, 4);
        wr(w, &c->integrationTime, 4); wr(w, &c->modulationFrequency, 4);
        wr(w, &c->dataLen, 4); wr(w, c->data, c->dataLen); wr(w, &c->metadataLen, 4);
        for (uint32_t j = 0; j < c->metadataLen; j++) {
            wr(w, &c->metadata[j]->id, 4); wr(w, &c->metadata[j]->dataLen, 4);
            wr(w, c->metadata[j]->data, c->metadata[j]->dataLen);
        }
    }
}

static void freeFrameDeep(FrameC *f) {
    if (!f) return;
    for (int i = 0; i < f->channelsLen && f->channels; i++) {
        ChannelC *c = f->channels[i];
        if (!c) continue;
        for (uint32_t j = 0; j < c->metadataLen && c->metadata; j++)
            if (c->metadata[j]) { free(c->metadata[j]->data); free(c->metadata[j]); }
        free(c->metadata); free(c->data); free(c);
    }
    free(f->channels); free(f);
}

static FrameC *readFrame(Rd *r, int32_t *status) {
    uint8_t version;
    rd(r, &version, 1);
    if (!r->bad && version != 1) { *status = INVALID_VERSION; return NULL; }
    FrameC *f = calloc(1, sizeof *f);
    rd(r, &f->fwMaj, 1); rd(r, &f->fwMin, 1); rd(r, &f->fwNonFunc, 1);
    rd(r, &f->mainTemp, 4); rd(r, &f->ledTemp, 4); rd(r, &f->genericTemp, 4);
    rd(r, &f->frameCounter, 4); rd(r, &f->timeStamp, 4); rd(r, &f->sequenceCounter, 1); rd(r, &f->channelsLen, 1);
    if (!r->bad) f->channels = calloc(f->channelsLen + 1, sizeof *f->channels);
    for (int i = 0; i < f->channelsLen && !r->bad; i++) {
        ChannelC *c = f->channels[i] = calloc(1, sizeof *c);
        rd(r, &c->id, 4); rd(r, &c->xRes, 2); rd(r, &c->yRes, 2); rd(r, &c->dataFormat, 4); rd(r, &c->unit, 4);
        rd(r, &c->integrationTime, 4); rd(r, &c->modulationFrequency, 4);
        rd(r, &c->dataLen, 4); c->data = rdAlloc(r, c->dataLen);
        uint32_t n;
        rd(r, &n, 4);
        if (r->bad || n > r->left / 8) { r->bad = 1; break; }
        if (n) c->metadata = calloc(n, sizeof *c->metadata);
        for (c->metadataLen = 0; c->metadataLen < n && !r->bad; c->metadataLen++) {
            MetadataC *m = c->metadata[c->metadataLen] = calloc(1, sizeof *m);
            rd(r, &m->id, 4); rd(r, &m->dataLen, 4); m->data = rdAlloc(r, m->dataLen);
        }
    }
    if (r->bad) { freeFrameDeep(f); *status = INVALID_PARAMETER; return NULL; }
    *status = OK;
    return f;
}

static FrameC *cloneFrame(const FrameC *src) {
    Wr w = { NULL, 0 };
    writeFrame(&w, src);
    w.p = malloc(w.len); w.len = 0;
    writeFrame(&w, src);
    Rd r = { w.p, w.len, 0 };
    int32_t s;
    FrameC *f = readFrame(&r, &s);
    free(w.p);
    return f;
}

static ChannelC *newChannel(int32_t id) {
    ChannelC *c = calloc(1, sizeof *c);
    int bytes = id == CH_COLOR ? 3 : id == CH_FLAGS ? 4 : 2;
    c->id = id; c->xRes = XRES; c->yRes = YRES;
    c->dataFormat = id == CH_COLOR ? DF_RGB24 : id == CH_FLAGS ? DF_UINT32
        : (id == CH_X || id == CH_Y || id == CH_Z || id == CH_BALANCE) ? DF_SINT16 : DF_UINT16;
    c->unit = (id == CH_DIST || id == CH_X || id == CH_Y || id == CH_Z) ? MILLIMETER : UNITLESS;
    c->integrationTime = cam.regs[R_INTTIME];
    c->modulationFrequency = cam.regs[R_MODFREQ] * 10000;
    c->dataLen = XRES * YRES * bytes;
    c->data = calloc(1, c->dataLen);
    return c;
}

/* A frame of the current frame mode; every pixel follows from the frame counter n and its place. */
static FrameC *makeFrame(Dev *d) {
    const int32_t *ids = modeChannels[cam.frameMode];
    FrameC *f = calloc(1, sizeof *f);
    uint32_t n = ++cam.frameCounter;
    cam.regs[R_FRAMECOUNTER] = n & 0xFFFF;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    f->fwMaj = cam.regs[R_FWINFO] >> 11; f->fwMin = (cam.regs[R_FWINFO] >> 6) & 0x1F; f->fwNonFunc = cam.regs[R_FWINFO] & 0x3F;
    f->mainTemp = f->genericTemp = cam.regs[R_MAINTEMP] / 100.0f; f->ledTemp = cam.regs[R_LEDTEMP] / 100.0f;
    f->frameCounter = n;
    f->timeStamp = (uint32_t)((now.tv_sec - d->start.tv_sec) * 1000000LL + (now.tv_nsec - d->start.tv_nsec) / 1000);
    while (ids[f->channelsLen]) f->channelsLen++;
    f->channels = calloc(f->channelsLen, sizeof *f->channels);
    for (int c = 0; c < f->channelsLen; c++) {
        ChannelC *ch = f->channels[c] = newChannel(ids[c]);
        for (int y = 0, i = 0; y < YRES; y++) for (int x = 0; x < XRES; x++, i++) {
            int dist = 1000 + (x + y + n) % 2000, amp = 100 + (x * y + n) % 1000;
            int v = ids[c] == CH_DIST || ids[c] == CH_Z ? dist : ids[c] == CH_AMP || ids[c] == CH_INTENSITY ? amp
                : ids[c] == CH_X ? (int)((x - (XRES - 1) / 2.0f) * dist / FX)
                : ids[c] == CH_Y ? (int)((y - (YRES - 1) / 2.0f) * dist / FX)
                : ids[c] == CH_BALANCE ? (x - y + (int)n) % 100
                : ids[c] == CH_FLAGS ? 0 : (int)((n * 4 + i + c * 1024) % 4096);
            if (ids[c] == CH_COLOR) {
                ch->data[3 * i] = n & 0xFF; ch->data[3 * i + 1] = x & 0xFF; ch->data[3 * i + 2] = y & 0xFF;
            } else if (ids[c] == CH_FLAGS) ((uint32_t *)ch->data)[i] = v;
            else ((uint16_t *)ch->data)[i] = (uint16_t)v;
        }
    }
    return f;
}

/* ---- grabbing: a bltstream file, the same layout as LorvedorFrame.saveToBltstream ---- */
static void grabFrame(Dev *d, const FrameC *f) {
    Wr w = { NULL, 0 };
    writeFrame(&w, f);
    w.p = malloc(w.len); w.len = 0;
    writeFrame(&w, f);
    uint32_t len = (uint32_t)w.len;
    fwrite(&len, 4, 1, d->grab); fwrite(w.p, 1, len, d->grab); fwrite(&len, 4, 1, d->grab);
    d->grabCount++;
    free(w.p);
}

static void stopGrab(Dev *d) {
    fseek(d->grab, d->grabCountPos, SEEK_SET);
    fprintf(d->grab, "Total frame count: %012u\n", d->grabCount);
    fclose(d->grab);
    d->grab = NULL;
}

/* ---- playback of a bltstream file ---- */
static int32_t loadStream(Dev *d, const char *filename) {
    FILE *f = fopen(filename, "rb");
    if (!f) return DEVICE_UNREACHABLE;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    d->stream = malloc(len + 1);
    len = (long)fread(d->stream, 1, len, f);
    fclose(f);
    d->stream[len] = 0;
    char *line = (char *)d->stream, *end;
    for (;; line = end + 1) {
        if (!(end = strchr(line, '\n'))) return INVALID_PARAMETER;
        sscanf(line, "PON: %63s", d->streamPon);
        sscanf(line, "Serial number: %u", &d->streamSerial);
        sscanf(line, "Device type: 0x%x", (unsigned *)&d->streamType);
        if (strncmp(line, "---", 3) == 0) break;
    }
    long pos = end + 1 - (char *)d->stream;
    d->streamOffsets = malloc(sizeof(uint32_t) * (len / 8 + 1));
    for (uint32_t n; pos + 8 <= len; pos += 8 + n) {
        memcpy(&n, d->stream + pos, 4);
        if (pos + 8 + (long)n > len) break;
        d->streamOffsets[d->streamFrames++] = (uint32_t)pos + 4;
    }
    return OK;
}

static FrameC *streamFrame(Dev *d) {
    if (d->streamFrames == 0) return NULL;
    uint32_t off = d->streamOffsets[d->streamPos], n;
    d->streamPos = (d->streamPos + 1) % d->streamFrames;
    memcpy(&n, d->stream + off - 4, 4);
    Rd r = { d->stream + off, n, 0 };
    int32_t s;
    return readFrame(&r, &s);
}

/* ---- the capture thread ---- */
static void *captureRun(void *arg) {
    Dev *d = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (1) {
        pthread_mutex_lock(&mx);
        if (d->stop) { pthread_mutex_unlock(&mx); break; }
        uint32_t fps = cam.regs[R_FRAMERATE] ? cam.regs[R_FRAMERATE] : 1;
        pthread_mutex_unlock(&mx);
        long long ns = 1000000000LL / fps;
        next.tv_sec += (next.tv_nsec + ns) / 1000000000LL;
        next.tv_nsec = (next.tv_nsec + ns) % 1000000000LL;
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL) != 0) {}

        pthread_mutex_lock(&mx);
        FrameC *f = d->stop || d->paused ? NULL : d->stream ? streamFrame(d) : makeFrame(d);
        if (f && d->grab) grabFrame(d, f);
        pthread_mutex_unlock(&mx);
        if (!f) continue;
        if (d->frameArrivedEx) d->frameArrivedEx(d, f);

        pthread_mutex_lock(&mx);
        d->framesProduced++;
        for (int i = 0; i < f->channelsLen; i++) d->bytesProduced += f->channels[i]->dataLen;
        if (d->queueMode != 0 && d->queueLen > 0 && (d->queueCount < d->queueLen || d->queueMode == 1)) {
            if (d->queueCount == d->queueLen) {
                freeFrameDeep(d->queue[0]);
                memmove(d->queue, d->queue + 1, sizeof *d->queue * --d->queueCount);
            }
            d->queue[d->queueCount++] = f;
            pthread_cond_broadcast(&d->cond);
        } else freeFrameDeep(f);
        pthread_mutex_unlock(&mx);
    }
    return NULL;
}

/* ---- config, version, discovery ---- */
void *BTAgetConfigStructOrg(uint32_t *fieldCount, uint8_t *bytesPerField) {
    if (fieldCount) *fieldCount = CF_COUNT;
    if (bytesPerField) *bytesPerField = 8;
    return (void *)configTable;
}

int32_t BTAinitConfig(void *config) {
    if (!config) return INVALID_PARAMETER;
    memset(config, 0, CF_COUNT * 8);
    return OK;
}

int32_t BTAgetVersion(uint32_t *verMaj, uint32_t *verMin, uint32_t *verNonFun, char *buildDateTime,
                          uint32_t *buildDateTimeLen, uint16_t *supportedDeviceTypes, uint32_t *supportedDeviceTypesLen) {
    const char *built = __DATE__ " " __TIME__;
    if (verMaj) *verMaj = 3;
    if (verMin) *verMin = 1;
    if (verNonFun) *verNonFun = 0;
    if (buildDateTime && buildDateTimeLen && *buildDateTimeLen > strlen(built)) strcpy(buildDateTime, built);
    if (supportedDeviceTypesLen) {
        if (supportedDeviceTypes && *supportedDeviceTypesLen >= 1) supportedDeviceTypes[0] = CAM_TYPE;
        *supportedDeviceTypesLen = 1;
    }
    return OK;
}

static int camTypeAccepted(int32_t type) { return (type >= 0 && type <= 3) || type == CAM_TYPE; }

static DeviceInfoC *newDeviceInfo(Dev *d) {
    DeviceInfoC *i = calloc(1, sizeof *i);
    if (d && d->stream) {
        i->deviceType = d->streamType; i->pon = strdup(d->streamPon); i->serialNumber = d->streamSerial;
        return i;
    }
    uint32_t *r = cam.regs;
    i->deviceType = (int32_t)r[R_DEVTYPE]; i->pon = strdup(CAM_PON);
    i->serialNumber = r[R_SERIAL_LO] | r[R_SERIAL_HI] << 16;
    i->fwMaj = r[R_FWINFO] >> 11; i->fwMin = (r[R_FWINFO] >> 6) & 0x1F; i->fwNonFunc = r[R_FWINFO] & 0x3F;
    i->mode0 = r[R_MODE0]; i->status = r[R_STATUS]; i->upTime = (uint32_t)(time(NULL) - cam.bootTime);
    uint8_t **bytes[] = { &i->mac, &i->ip, &i->subnet, &i->gateway, &i->udpDataIp };
    uint32_t *lens[] = { &i->macLen, &i->ipLen, &i->subnetLen, &i->gatewayLen, &i->udpDataIpLen };
    int regs[] = { R_ETH_MAC, R_ETH_IP, R_ETH_SNM, R_ETH_GW, R_UDP_IP };
    for (int k = 0; k < 5; k++) {
        *lens[k] = k == 0 ? 6 : 4;
        *bytes[k] = malloc(*lens[k]);
        for (uint32_t b = 0; b < *lens[k]; b++) (*bytes[k])[b] = (r[regs[k] + b / 2] >> (b % 2 ? 0 : 8)) & 0xFF;
    }
    i->tcpDataPort = r[R_TCP_DATA_PORT]; i->tcpControlPort = r[R_TCP_CTRL_PORT]; i->udpDataPort = r[R_UDP_PORT];
    i->udpControlPort = r[R_TCP_CTRL_PORT];
    return i;
}

int32_t BTAfreeDeviceInfo(DeviceInfoC *i) {
    if (!i) return INVALID_PARAMETER;
    free(i->pon); free(i->mac); free(i->ip); free(i->subnet); free(i->gateway); free(i->udpDataIp); free(i);
    return OK;
}

int32_t BTAinitDiscoveryConfig(DiscoveryConfigC *config) {
    if (!config) return INVALID_PARAMETER;
    memset(config, 0, sizeof *config);
    return OK;
}

/* Discovery finds the one simulated camera when the asked device type can be it. */
int32_t BTAstartDiscovery(DiscoveryConfigC *config, DeviceFound deviceFound, InfoEvent infoEventCb, void **handle) {
    if (!config || !handle) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    camInit();
    DeviceInfoC *i = camTypeAccepted(config->deviceType) ? newDeviceInfo(NULL) : NULL;
    pthread_mutex_unlock(&mx);
    *handle = malloc(1);
    if (infoEventCb) infoEventCb(INFORMATION, i ? "Discovery: 1 device found" : "Discovery: no device found");
    if (i && deviceFound) deviceFound(*handle, i);
    if (i) BTAfreeDeviceInfo(i);
    return OK;
}

int32_t BTAstopDiscovery(void **handle) {
    if (!handle || !*handle) return INVALID_PARAMETER;
    free(*handle);
    *handle = NULL;
    return OK;
}

/* ---- connection ---- */
int32_t BTAopen(void *config, void **handle) {
    if (!config || !handle) return INVALID_PARAMETER;
    uintptr_t *c = config;
    int32_t type = (int32_t)c[CF_deviceType];
    pthread_mutex_lock(&mx);
    camInit();
    pthread_mutex_unlock(&mx);
    Dev *d = calloc(1, sizeof *d);
    int32_t s = OK;
    if (type == BLTSTREAM_TYPE)
        s = c[CF_bltstreamFilename] ? loadStream(d, (const char *)c[CF_bltstreamFilename]) : INVALID_PARAMETER;
    else if (!camTypeAccepted(type))
        s = DEVICE_UNREACHABLE;
    if (s != OK) {
        free(d->stream); free(d->streamOffsets); free(d);
        return s;
    }
    d->frameArrivedEx = (FrameArrivedEx)c[CF_frameArrivedEx];
    d->infoEventEx = (InfoEventEx)c[CF_infoEventEx];
    d->verbosity = (int)c[CF_verbosity];
    d->libParams[10] = (float)d->verbosity;
    if (c[CF_infoEventFilename]) d->eventFile = strdup((const char *)c[CF_infoEventFilename]);
    d->queueLen = (int)c[CF_frameQueueLength];
    d->queueMode = (int)c[CF_frameQueueMode];
    d->queue = calloc(d->queueLen + 1, sizeof *d->queue);
    if (c[CF_frameMode] > 0 && c[CF_frameMode] <= 12) cam.frameMode = (int)c[CF_frameMode];
    clock_gettime(CLOCK_MONOTONIC, &d->start);
    pthread_cond_init(&d->cond, NULL);
    pthread_create(&d->thread, NULL, captureRun, d);
    *handle = d;
    infoEvent(d, INFORMATION, d->stream ? "Connected to bltstream" : "Connected to simulated camera");
    return OK;
}

int32_t BTAclose(void **handle) {
    if (!handle || !*handle) return INVALID_PARAMETER;
    Dev *d = *handle;
    pthread_mutex_lock(&mx);
    d->stop = 1;
    pthread_mutex_unlock(&mx);
    pthread_join(d->thread, NULL);
    if (d->grab) stopGrab(d);
    infoEvent(d, INFORMATION, "Disconnected");
    for (int i = 0; i < d->queueCount; i++) freeFrameDeep(d->queue[i]);
    pthread_cond_destroy(&d->cond);
    free(d->queue); free(d->stream); free(d->streamOffsets); free(d->eventFile); free(d);
    *handle = NULL;
    return OK;
}

uint8_t BTAisConnected(void *handle) { return handle != NULL; }

uint8_t BTAisRunning(void *handle) {
    pthread_mutex_lock(&mx);
    uint8_t r = handle && !((Dev *)handle)->paused;
    pthread_mutex_unlock(&mx);
    return r;
}

int32_t BTAgetDeviceInfo(void *handle, DeviceInfoC **deviceInfo) {
    if (!handle || !deviceInfo) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    *deviceInfo = newDeviceInfo(handle);
    pthread_mutex_unlock(&mx);
    return OK;
}

/* ---- settings ---- */
int32_t BTAsetFrameMode(void *handle, int32_t frameMode) {
    if (!handle || frameMode < 0 || frameMode > 12) return INVALID_PARAMETER;
    if (frameMode > 0) cam.frameMode = frameMode;
    return OK;
}

static int32_t getReg(void *handle, int addr, uint32_t *value, uint32_t factor) {
    if (!handle || !value) return INVALID_PARAMETER;
    *value = cam.regs[addr] * factor;
    return OK;
}

static int32_t setReg(void *handle, int addr, uint32_t value) {
    if (!handle) return INVALID_PARAMETER;
    cam.regs[addr] = value;
    return OK;
}

int32_t BTAgetIntegrationTime(void *handle, uint32_t *t) { return getReg(handle, R_INTTIME, t, 1); }
int32_t BTAsetIntegrationTime(void *handle, uint32_t t) { return setReg(handle, R_INTTIME, t); }
int32_t BTAgetModulationFrequency(void *handle, uint32_t *f) { return getReg(handle, R_MODFREQ, f, 10000); }
int32_t BTAsetModulationFrequency(void *handle, uint32_t f) { return setReg(handle, R_MODFREQ, (f + 5000) / 10000); }

int32_t BTAgetFrameRate(void *handle, float *frameRate) {
    if (!handle || !frameRate) return INVALID_PARAMETER;
    *frameRate = (float)cam.regs[R_FRAMERATE];
    return OK;
}

int32_t BTAsetFrameRate(void *handle, float frameRate) {
    if (frameRate < 1 || frameRate > 1000) return INVALID_PARAMETER;
    return setReg(handle, R_FRAMERATE, (uint32_t)(frameRate + 0.5f));
}

int32_t BTAgetGlobalOffset(void *handle, float *offset) {
    if (!handle || !offset) return INVALID_PARAMETER;
    *offset = cam.globalOffset;
    return OK;
}

int32_t BTAsetGlobalOffset(void *handle, float offset) {
    if (!handle) return INVALID_PARAMETER;
    cam.globalOffset = offset;
    return OK;
}

/* ---- registers: reading or writing from past the last one gives OUT_OF_RANGE ---- */
static int32_t accessRegisters(void *handle, uint32_t address, uint32_t *data, uint32_t *length, int write) {
    if (!handle || !data || !length) return INVALID_PARAMETER;
    if (address >= REG_COUNT) { *length = 0; return OUT_OF_RANGE; }
    if (*length > REG_COUNT - address) *length = REG_COUNT - address;
    pthread_mutex_lock(&mx);
    uint32_t up = (uint32_t)(time(NULL) - cam.bootTime);
    cam.regs[R_UPTIME_LO] = up & 0xFFFF;
    cam.regs[R_UPTIME_HI] = up >> 16;
    if (write) memcpy(cam.regs + address, data, *length * 4);
    else memcpy(data, cam.regs + address, *length * 4);
    pthread_mutex_unlock(&mx);
    return OK;
}

int32_t BTAreadRegister(void *handle, uint32_t address, uint32_t *data, uint32_t *length) {
    return accessRegisters(handle, address, data, length, 0);
}

int32_t BTAwriteRegister(void *handle, uint32_t address, uint32_t *data, uint32_t *length) {
    return accessRegisters(handle, address, data, length, 1);
}

/* Library parameters are LorvedorRegisterName 0..14; some are counts that the library keeps. */
int32_t BTAsetLibParam(void *handle, intptr_t libParam, float value) {
    Dev *d = handle;
    if (!d || libParam < 0 || libParam >= 15) return INVALID_PARAMETER;
    if (libParam == 2 || libParam >= 12) return ILLEGAL_OPERATION;
    pthread_mutex_lock(&mx);
    d->libParams[libParam] = value;
    if (libParam == 4 && d->streamFrames) d->streamPos = (uint32_t)value % d->streamFrames;
    if (libParam == 7) d->paused = value != 0;
    if (libParam == 10) d->verbosity = (int)value;
    pthread_mutex_unlock(&mx);
    return OK;
}

int32_t BTAgetLibParam(void *handle, intptr_t libParam, float *value) {
    Dev *d = handle;
    if (!d || !value || libParam < 0 || libParam >= 15) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    *value = libParam == 2 ? d->streamFrames : libParam == 4 ? d->streamPos : libParam == 12 ? d->bytesProduced
        : libParam == 13 ? d->framesProduced : libParam == 14 ? (d->paused ? 0 : cam.regs[R_FRAMERATE]) : d->libParams[libParam];
    pthread_mutex_unlock(&mx);
    return OK;
}

/* A reset reboots the camera from its non-volatile register map. */
int32_t BTAsendReset(void *handle) {
    if (!handle) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    memcpy(cam.regs, cam.nvm, sizeof cam.regs);
    cam.frameCounter = 0;
    cam.bootTime = time(NULL);
    pthread_mutex_unlock(&mx);
    infoEvent(handle, INFORMATION, "Device reset");
    return OK;
}

int32_t BTAwriteCurrentConfigToNvm(void *handle) {
    if (!handle) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    memcpy(cam.nvm, cam.regs, sizeof cam.nvm);
    pthread_mutex_unlock(&mx);
    return OK;
}

int32_t BTArestoreDefaultConfig(void *handle) {
    if (!handle) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    memcpy(cam.regs, cam.defaults, sizeof cam.regs);
    memcpy(cam.nvm, cam.defaults, sizeof cam.nvm);
    pthread_mutex_unlock(&mx);
    return OK;
}

/* ---- flash: one image per FlashTarget, which an update writes from its address to its end, in reported steps ---- */
static void copyReported(uint8_t *dst, const uint8_t *src, uint32_t len, ProgressReport progress) {
    uint32_t step = len / 10 ? len / 10 : 1;
    for (uint32_t off = 0; off < len; off += step) {
        uint32_t n = len - off < step ? len - off : step;
        memcpy(dst + off, src + off, n);
        if (progress) progress(OK, (uint8_t)((off + n) * 100ULL / len));
    }
    if (progress && len == 0) progress(OK, 100);
}

static int32_t flashWrite(int32_t target, uint32_t address, const uint8_t *data, uint32_t len, ProgressReport progress) {
    if (target < 0 || target >= FT_COUNT || (!data && len)) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    uint32_t had = cam.flashLen[target];
    cam.flash[target] = realloc(cam.flash[target], address + len + 1);
    if (address > had) memset(cam.flash[target] + had, 0xFF, address - had);
    cam.flashLen[target] = address + len;
    copyReported(cam.flash[target] + address, data, len, progress);
    pthread_mutex_unlock(&mx);
    return OK;
}

int32_t BTAflashUpdate(void *handle, FlashUpdateConfigC *config, ProgressReport progress) {
    if (!handle || !config) return INVALID_PARAMETER;
    return flashWrite(config->target, config->address, config->data, config->dataLen, progress);
}

int32_t BTAflashRead(void *handle, FlashUpdateConfigC *config, ProgressReport progress) {
    if (!handle || !config || config->target < 0 || config->target >= FT_COUNT) return INVALID_PARAMETER;
    pthread_mutex_lock(&mx);
    uint32_t have = cam.flashLen[config->target], len = config->address < have ? have - config->address : 0;
    int32_t s = OK;
    if (len > config->dataLen || (len && !config->data)) s = OUT_OF_MEMORY;
    else {
        copyReported(config->data, cam.flash[config->target] + config->address, len, progress);
        config->dataLen = len;
    }
    pthread_mutex_unlock(&mx);
    return s;
}

static int32_t fileToFlash(void *handle, const char *filename, int32_t target, ProgressReport progress) {
    if (!handle || !filename) return INVALID_PARAMETER;
    FILE *f = fopen(filename, "rb");
    if (!f) return INVALID_PARAMETER;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(len + 1);
    len = (long)fread(data, 1, len, f);
    fclose(f);
    int32_t s = flashWrite(target, 0, data, (uint32_t)len, progress);
    free(data);
    return s;
}

int32_t BTAfirmwareUpdate(void *handle, const char *filename, ProgressReport progress) {
    return fileToFlash(handle, filename, FT_APPLICATION, progress);
}
int32_t BTAfpnUpdate(void *handle, const char *filename) { return fileToFlash(handle, filename, FT_FPN, NULL); }
int32_t BTAfppnUpdate(void *handle, const char *filename) { return fileToFlash(handle, filename, FT_FPPN, NULL); }
int32_t BTAwigglingUpdate(void *handle, const char *filename) { return fileToFlash(handle, filename, FT_WIGGLING, NULL); }

/* ---- frames ---- */
int32_t BTAgetFrame(void *handle, FrameC **frame, uint32_t millisecondsTimeout) {
    Dev *d = handle;
    if (!d || !frame) return INVALID_PARAMETER;
    if (d->queueMode == 0 || d->queueLen == 0) return ILLEGAL_OPERATION;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += millisecondsTimeout / 1000 + (until.tv_nsec + (millisecondsTimeout % 1000) * 1000000L) / 1000000000L;
    until.tv_nsec = (until.tv_nsec + (millisecondsTimeout % 1000) * 1000000L) % 1000000000L;
    pthread_mutex_lock(&mx);
    while (d->queueCount == 0)
        if (pthread_cond_timedwait(&d->cond, &mx, &until) != 0 && d->queueCount == 0) {
            pthread_mutex_unlock(&mx);
            return TIMEOUT;
        }
    *frame = d->queue[0];
    memmove(d->queue, d->queue + 1, sizeof *d->queue * --d->queueCount);
    pthread_mutex_unlock(&mx);
    return OK;
}

int32_t BTAfreeFrame(FrameC **frame) {
    if (!frame || !*frame) return INVALID_PARAMETER;
    freeFrameDeep(*frame);
    *frame = NULL;
    return OK;
}

int32_t BTAcloneFrame(FrameC *frameSrc, FrameC **frameDst) {
    if (!frameSrc || !frameDst) return INVALID_PARAMETER;
    *frameDst = cloneFrame(frameSrc);
    return *frameDst ? OK : INVALID_PARAMETER;
}

int32_t BTAgetSerializedLength(FrameC *frame, uint32_t *frameSerializedLen) {
    if (!frame || !frameSerializedLen) return INVALID_PARAMETER;
    Wr w = { NULL, 0 };
    writeFrame(&w, frame);
    *frameSerializedLen = (uint32_t)w.len;
    return OK;
}

int32_t BTAserializeFrame(FrameC *frame, uint8_t *frameSerialized, uint32_t *frameSerializedLen) {
    uint32_t need;
    if (!frameSerialized || !frameSerializedLen || BTAgetSerializedLength(frame, &need) != OK) return INVALID_PARAMETER;
    if (*frameSerializedLen < need) return OUT_OF_MEMORY;
    Wr w = { frameSerialized, 0 };
    writeFrame(&w, frame);
    *frameSerializedLen = need;
    return OK;
}

int32_t BTAdeserializeFrame(FrameC **frame, const uint8_t *frameSerialized, uint32_t *frameSerializedLen) {
    if (!frame || !frameSerialized || !frameSerializedLen) return INVALID_PARAMETER;
    Rd r = { frameSerialized, *frameSerializedLen, 0 };
    int32_t s;
    *frame = readFrame(&r, &s);
    if (*frame) *frameSerializedLen -= (uint32_t)r.left;
    return s;
}

/* ---- grabbing ---- */
int32_t BTAinitGrabbingConfig(GrabbingConfigC *config) {
    if (!config) return INVALID_PARAMETER;
    config->filename = NULL;
    return OK;
}

/* A null config stops the running grab. */
int32_t BTAstartGrabbing(void *handle, GrabbingConfigC *config) {
    Dev *d = handle;
    if (!d || (config && !config->filename)) return INVALID_PARAMETER;
    int32_t s = OK;
    pthread_mutex_lock(&mx);
    if (!config) {
        if (d->grab) stopGrab(d);
        else s = ILLEGAL_OPERATION;
    } else if (d->grab) s = ILLEGAL_OPERATION;
    else if (!(d->grab = fopen(config->filename, "wb"))) s = INVALID_PARAMETER;
    else {
        DeviceInfoC *i = newDeviceInfo(d);
        char date[32];
        time_t t = time(NULL);
        strftime(date, sizeof date, "%Y-%m-%d %H:%M:%S", localtime(&t));
        fprintf(d->grab, "%s\nFile format: v2\nGrabbed with LorvedorTofApi stand-in\nOriginal filename: %s\n"
                "PON: %s\nSerial number: %u\nDevice type: 0x%04x\nFirmware: %u.%u.%u\n", date, config->filename,
                i->pon, i->serialNumber, (unsigned)i->deviceType, i->fwMaj, i->fwMin, i->fwNonFunc);
        d->grabCountPos = ftell(d->grab);
        d->grabCount = 0;
        fprintf(d->grab, "Total frame count: %012u\n%s\n", 0u,
                "----------------------------------------------------------------------------------------------");
        BTAfreeDeviceInfo(i);
    }
    pthread_mutex_unlock(&mx);
    return s;
}

/* ---- lens: one ToF lens, pinhole model with a little distortion; the X and Y channels use its focal length ---- */
int32_t BTAgetLensParameters(void *handle, IntrinsicDataC *intData, uint32_t *intDataLen,
                                 ExtrinsicDataC *extData, uint32_t *extDataLen) {
    if (!handle || !intDataLen || !extDataLen) return INVALID_PARAMETER;
    uint32_t haveInt = *intDataLen, haveExt = *extDataLen;
    *intDataLen = *extDataLen = 1;
    if (haveInt < 1 || haveExt < 1 || !intData || !extData) return OUT_OF_MEMORY;
    memset(intData, 0, sizeof *intData);
    intData->xRes = XRES; intData->yRes = YRES; intData->fx = intData->fy = FX;
    intData->cx = (XRES - 1) / 2.0f; intData->cy = (YRES - 1) / 2.0f; intData->lensId = 1;
    intData->k1 = -0.2f; intData->k2 = 0.05f; intData->k3 = -0.001f; intData->p1 = 0.0005f; intData->p2 = -0.0003f;
    memset(extData, 0, sizeof *extData);
    extData->rot[0] = extData->rot[4] = extData->rot[8] = 1;
    return OK;
}
