// Stand-in for the macOS system libraries the plug-in calls (CoreFoundation, IOKit HID/registry/power, ForceFeedback, OSServices, libSystem's dl* calls), plus VHid_* control calls that plug in virtual HID devices.
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>
#include <errno.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_DEVICES 256
#define STATIC_REFS (1L << 40) /* objects that live for the whole process */
#define kIOReturnError ((int32_t)0xE00002BC)
#define kIOReturnNoDevice ((int32_t)0xE00002C0)
#define kIOReturnBadArgument ((int32_t)0xE00002C2)
#define FF_OK 0
#define FFERR_NOINTERFACE ((int32_t)0x80000004) /* E_NOINTERFACE as the program's ForceFeedbackResult numbers it */
#define FFERR_FAIL ((int32_t)0x80000008)

/* One lock guards every device, source and record; callbacks into the program run with it released. */
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
#define Lock() pthread_mutex_lock(&lock)
#define Unlock() pthread_mutex_unlock(&lock)

/* ---- CoreFoundation objects ---- */

enum { T_STRING = 1, T_NUMBER, T_ARRAY, T_DICTIONARY, T_RUNLOOP, T_DEVICE, T_ELEMENT, T_VALUE, T_MANAGER, T_QUEUE };

typedef struct { unsigned long type; long refs; } Obj;

typedef struct
{
    long version;
    const void *(*retain)(const void *allocator, const void *value);
    void (*release)(const void *allocator, const void *value);
    void *copyDescription;
    unsigned char (*equal)(const void *a, const void *b);
    unsigned long (*hash)(const void *value); /* key callbacks only */
} CallBacks;

typedef struct { Obj o; int length; uint16_t *chars; } String;
typedef struct { Obj o; int type, isFloat; int64_t i; double d; } Number;
typedef struct { Obj o; const CallBacks *cb; long count, capacity; void **items; } Array;
typedef struct { Obj o; const CallBacks *keyCb, *valueCb; long count, capacity; void **keys, **values; } Dictionary;
typedef struct { long location, length; } CFRange;

static void *New(unsigned long type, size_t size)
{
    Obj *o = calloc(1, size);
    o->type = type;
    o->refs = 1;
    return o;
}

EXPORT void *CFRetain(void *cf)
{
    if (cf) __atomic_add_fetch(&((Obj *)cf)->refs, 1, __ATOMIC_SEQ_CST);
    return cf;
}

static void Free(Obj *o);

EXPORT void CFRelease(void *cf)
{
    if (!cf || __atomic_sub_fetch(&((Obj *)cf)->refs, 1, __ATOMIC_SEQ_CST) > 0) return;
    Lock();
    Free(cf);
    Unlock();
}

EXPORT unsigned long CFGetTypeID(void *cf) { return ((Obj *)cf)->type; }

static int Equal(const void *a, const void *b)
{
    const Obj *x = a, *y = b;
    if (a == b) return 1;
    if (!a || !b || x->type != y->type) return 0;
    if (x->type == T_STRING) return ((String *)a)->length == ((String *)b)->length && memcmp(((String *)a)->chars, ((String *)b)->chars, ((String *)a)->length * 2) == 0;
    if (x->type == T_NUMBER) return ((Number *)a)->isFloat || ((Number *)b)->isFloat ? ((Number *)a)->d == ((Number *)b)->d : ((Number *)a)->i == ((Number *)b)->i;
    return 0;
}

static const void *RetainCallBack(const void *allocator, const void *value) { return CFRetain((void *)value); }
static void ReleaseCallBack(const void *allocator, const void *value) { CFRelease((void *)value); }
static unsigned char EqualCallBack(const void *a, const void *b) { return Equal(a, b); }

EXPORT const CallBacks kCFTypeArrayCallBacks = { 0, RetainCallBack, ReleaseCallBack, NULL, EqualCallBack, NULL };
EXPORT const CallBacks kCFTypeDictionaryKeyCallBacks = { 0, RetainCallBack, ReleaseCallBack, NULL, EqualCallBack, NULL };
EXPORT const CallBacks kCFTypeDictionaryValueCallBacks = { 0, RetainCallBack, ReleaseCallBack, NULL, EqualCallBack, NULL };

/* Strings (UTF-16) */

EXPORT int CFStringGetTypeID(void) { return T_STRING; }

EXPORT void *CFStringCreateWithCharacters(void *allocator, const uint16_t *chars, int length)
{
    String *s = New(T_STRING, sizeof(String) + length * 2);
    s->chars = (uint16_t *)(s + 1);
    s->length = length;
    if (chars && length > 0) memcpy(s->chars, chars, length * 2);
    return s;
}

EXPORT int CFStringGetLength(void *s) { return ((String *)s)->length; }
EXPORT void *CFStringGetCharactersPtr(void *s) { return ((String *)s)->chars; }

EXPORT void *CFStringGetCharacters(void *s, CFRange range, uint16_t *buffer)
{
    memcpy(buffer, ((String *)s)->chars + range.location, range.length * 2);
    return NULL;
}

static String *AsciiString(const char *text)
{
    String *s = CFStringCreateWithCharacters(NULL, NULL, (int)strlen(text));
    for (int i = 0; i < s->length; i++) s->chars[i] = (unsigned char)text[i];
    return s;
}

static int StringIs(const void *cf, const char *text)
{
    String *t = AsciiString(text);
    int same = Equal(cf, t);
    CFRelease(t);
    return same;
}

static char *AsciiOf(const void *cf, char *buffer, int capacity)
{
    const String *s = cf;
    int i = 0;
    for (; s && s->o.type == T_STRING && i < s->length && i < capacity - 1; i++) buffer[i] = (char)s->chars[i];
    buffer[i] = 0;
    return buffer;
}

/* Numbers */

static const int numberSize[17] = { 0, 1, 2, 4, 8, 4, 8, 1, 2, 4, 8, 8, 4, 8, 8, 8, 8 }; /* by CFNumberType */
static int IsFloatType(int type) { return type == 5 || type == 6 || type == 12 || type == 13 || type == 16; }

EXPORT unsigned long CFNumberGetTypeID(void) { return T_NUMBER; }

EXPORT void *CFNumberCreate(void *allocator, int type, const void *value)
{
    if (type < 1 || type > 16) return NULL;
    Number *n = New(T_NUMBER, sizeof(Number));
    n->type = type;
    n->isFloat = IsFloatType(type);
    if (n->isFloat) n->d = numberSize[type] == 4 ? *(const float *)value : *(const double *)value;
    else if (numberSize[type] == 1) n->i = *(const int8_t *)value;
    else if (numberSize[type] == 2) n->i = *(const int16_t *)value;
    else if (numberSize[type] == 4) n->i = *(const int32_t *)value;
    else n->i = *(const int64_t *)value;
    if (n->isFloat) n->i = (int64_t)n->d;
    else n->d = (double)n->i;
    return n;
}

/* Returns whether the value fits the asked type without loss. */
EXPORT int CFNumberGetValue(void *number, int type, void *value)
{
    Number *n = number;
    int exact = !n->isFloat || n->d == (double)n->i;
    if (IsFloatType(type))
    {
        if (numberSize[type] == 4) { *(float *)value = (float)n->d; return *(float *)value == n->d; }
        *(double *)value = n->d;
        return 1;
    }
    switch (numberSize[type])
    {
    case 1: *(int8_t *)value = (int8_t)n->i; return exact && *(int8_t *)value == n->i;
    case 2: *(int16_t *)value = (int16_t)n->i; return exact && *(int16_t *)value == n->i;
    case 4: *(int32_t *)value = (int32_t)n->i; return exact && *(int32_t *)value == n->i;
    default: *(int64_t *)value = n->i; return exact;
    }
}

EXPORT long CFNumberGetByteSize(void *number) { return numberSize[((Number *)number)->type]; }

/* Arrays */

EXPORT int CFArrayGetTypeID(void) { return T_ARRAY; }

EXPORT void *CFArrayCreateMutable(void *allocator, long capacity, const CallBacks *callBacks)
{
    Array *a = New(T_ARRAY, sizeof(Array));
    a->cb = callBacks;
    return a;
}

EXPORT void CFArrayAppendValue(void *array, const void *value)
{
    Array *a = array;
    if (a->count == a->capacity)
    {
        a->capacity = a->capacity ? a->capacity * 2 : 8;
        a->items = realloc(a->items, a->capacity * sizeof(void *));
    }
    a->items[a->count++] = (void *)(a->cb && a->cb->retain ? a->cb->retain(NULL, value) : value);
}

EXPORT long CFArrayGetCount(void *array) { return ((Array *)array)->count; }
EXPORT void *CFArrayGetValueAtIndex(void *array, long index) { return ((Array *)array)->items[index]; }

static Array *NewArray(void) { return CFArrayCreateMutable(NULL, 0, &kCFTypeArrayCallBacks); }

static long IndexOf(Array *a, const void *value)
{
    for (long i = 0; i < a->count; i++)
        if (a->items[i] == value) return i;
    return -1;
}

/* Takes the item out; an array with callbacks releases it, one without hands its reference to the caller. */
static void *RemoveAt(Array *a, long index)
{
    void *value = a->items[index];
    memmove(a->items + index, a->items + index + 1, (a->count - index - 1) * sizeof(void *));
    a->count--;
    if (a->cb && a->cb->release) a->cb->release(NULL, value);
    return value;
}

/* Dictionaries */

EXPORT void *CFDictionaryCreateMutable(void *allocator, long capacity, const CallBacks *keyCallBacks, const CallBacks *valueCallBacks)
{
    Dictionary *d = New(T_DICTIONARY, sizeof(Dictionary));
    d->keyCb = keyCallBacks;
    d->valueCb = valueCallBacks;
    return d;
}

static long KeyIndex(Dictionary *d, const void *key)
{
    for (long i = 0; i < d->count; i++)
        if (d->keys[i] == key || (d->keyCb && d->keyCb->equal && d->keyCb->equal(d->keys[i], key))) return i;
    return -1;
}

static void *DictionaryGet(Dictionary *d, const void *key)
{
    long i = KeyIndex(d, key);
    return i < 0 ? NULL : d->values[i];
}

EXPORT void CFDictionarySetValue(void *dictionary, const void *key, const void *value)
{
    Dictionary *d = dictionary;
    long i = KeyIndex(d, key);
    void *retained = (void *)(d->valueCb && d->valueCb->retain ? d->valueCb->retain(NULL, value) : value);
    if (i >= 0)
    {
        if (d->valueCb && d->valueCb->release) d->valueCb->release(NULL, d->values[i]);
        d->values[i] = retained;
        return;
    }
    if (d->count == d->capacity)
    {
        d->capacity = d->capacity ? d->capacity * 2 : 8;
        d->keys = realloc(d->keys, d->capacity * sizeof(void *));
        d->values = realloc(d->values, d->capacity * sizeof(void *));
    }
    d->keys[d->count] = (void *)(d->keyCb && d->keyCb->retain ? d->keyCb->retain(NULL, key) : key);
    d->values[d->count++] = retained;
}

static Dictionary *NewDictionary(void) { return CFDictionaryCreateMutable(NULL, 0, &kCFTypeDictionaryKeyCallBacks, &kCFTypeDictionaryValueCallBacks); }

static void *Property(Dictionary *d, const char *name)
{
    String *key = AsciiString(name);
    void *value = DictionaryGet(d, key);
    CFRelease(key);
    return value;
}

/* ---- Run loops and the sources scheduled on them ---- */

/* A run loop source: an IOHIDManager, IOHIDDevice or IOHIDQueue. */
typedef struct Source { Obj o; struct Source *next; void *runLoop; } Source;
static Source *sources;

/* A queued item: a pending input report or manager event, or a report/escape the program sent. */
typedef struct Record { struct Record *next; uint32_t kind, id; void *object; long length; uint8_t data[]; } Record;

static Record *NewRecord(uint32_t kind, uint32_t id, void *object, const void *data, long length)
{
    Record *r = calloc(1, sizeof(Record) + length);
    r->kind = kind;
    r->id = id;
    r->object = object;
    r->length = length;
    if (length > 0) memcpy(r->data, data, length);
    return r;
}

static void Append(Record **list, Record *r)
{
    while (*list) list = &(*list)->next;
    *list = r;
}

static Record *At(Record *list, int index)
{
    while (list && index-- > 0) list = list->next;
    return list;
}

static int Count(Record *list)
{
    int n = 0;
    for (; list; list = list->next) n++;
    return n;
}

static void FreeRecords(Record **list)
{
    while (*list)
    {
        Record *r = *list;
        *list = r->next;
        CFRelease(r->object);
        free(r);
    }
}

static __thread Obj *currentRunLoop;

EXPORT void *CFRunLoopGetCurrent(void)
{
    if (!currentRunLoop) currentRunLoop = New(T_RUNLOOP, sizeof(Obj));
    return currentRunLoop;
}

EXPORT void *const kCFRunLoopDefaultMode = &(String){ { T_STRING, STATIC_REFS }, 21, (uint16_t[]){ 'k', 'C', 'F', 'R', 'u', 'n', 'L', 'o', 'o', 'p', 'D', 'e', 'f', 'a', 'u', 'l', 't', 'M', 'o', 'd', 'e' } };

/* ---- IOKit HID ---- */

typedef void (*DeviceCallback)(void *context, int32_t result, void *sender, void *device);
typedef void (*ReportCallback)(void *context, int32_t result, void *sender, int32_t type, uint32_t reportId, uint8_t *report, long reportLength);
typedef void (*QueueCallback)(void *context, int32_t result, void *sender);

typedef struct Element Element;

/* A virtual device: one IOKit service. Never freed; unplugged ones stay unplugged until plugged again. */
typedef struct
{
    uint32_t service;
    int plugged, forceFeedback, ffDevices, serviceRefs;
    uint32_t motorCount;
    char className[128];
    Dictionary *properties;
    Array *elements; /* every element, in the order added */
    Record *reports; /* per type and id: what IOHIDDeviceGetReport reads */
    Record *outputReports, *escapes; /* what the program wrote */
} VDev;

static VDev *vdevs[MAX_DEVICES];
static int vdevCount;

static VDev *VDevOf(uint32_t service) { return service >= 1 && service <= (uint32_t)vdevCount ? vdevs[service - 1] : NULL; }

typedef struct { Obj o; Element *element; long value; } Value;

struct Element
{
    Obj o;
    uint32_t type, usagePage, usage, cookie, reportSize, reportCount, flags; /* flags: 1 null state, 2 array, 4 relative, 8 wrapping */
    long min, max;
    Element *parent;
    Array *children;
    Value *current;
};

typedef struct
{
    Source s;
    VDev *device;
    Dictionary *properties;
    int openCount;
    uint8_t *reportBuffer;
    long reportBufferLength;
    ReportCallback reportCallback;
    void *reportContext;
    Record *pendingReports;
} Device;

typedef struct
{
    Source s;
    Array *matching;
    DeviceCallback matchingCallback, removalCallback;
    void *matchingContext, *removalContext;
    int open;
    Array *devices; /* the devices matched so far */
    Record *events; /* kind 0 matched, 1 removed; object is the device */
} Manager;

typedef struct
{
    Source s;
    Device *device;
    long depth;
    Array *elements;
    Array *values; /* no callbacks: holds the values it owns */
    QueueCallback callback;
    void *context;
    int started, signalled;
} Queue;

static void Link(Source *s)
{
    s->next = sources;
    sources = s;
}

static void Unlink(Source *s)
{
    Source **p = &sources;
    while (*p && *p != s) p = &(*p)->next;
    if (*p) *p = s->next;
}

static void Free(Obj *o)
{
    if (o->type == T_ARRAY)
    {
        Array *a = (Array *)o;
        while (a->count) RemoveAt(a, a->count - 1);
        free(a->items);
    }
    else if (o->type == T_DICTIONARY)
    {
        Dictionary *d = (Dictionary *)o;
        for (long i = 0; i < d->count; i++)
        {
            if (d->keyCb && d->keyCb->release) d->keyCb->release(NULL, d->keys[i]);
            if (d->valueCb && d->valueCb->release) d->valueCb->release(NULL, d->values[i]);
        }
        free(d->keys);
        free(d->values);
    }
    else if (o->type == T_DEVICE)
    {
        Unlink((Source *)o);
        CFRelease(((Device *)o)->properties);
        FreeRecords(&((Device *)o)->pendingReports);
    }
    else if (o->type == T_MANAGER)
    {
        Manager *m = (Manager *)o;
        Unlink(&m->s);
        CFRelease(m->matching);
        CFRelease(m->devices);
        FreeRecords(&m->events);
    }
    else if (o->type == T_QUEUE)
    {
        Queue *q = (Queue *)o;
        Unlink(&q->s);
        CFRelease(q->device);
        CFRelease(q->elements);
        while (q->values->count) CFRelease(RemoveAt(q->values, 0));
        CFRelease(q->values);
    }
    free(o);
}

/* Fires one pending callback of a source scheduled on runLoop. Called with the lock held; the callback runs without it. */
static int FireOne(void *runLoop)
{
    for (Source *s = sources; s; s = s->next)
    {
        if (s->runLoop != runLoop) continue;
        if (s->o.type == T_MANAGER && ((Manager *)s)->events)
        {
            Manager *m = (Manager *)s;
            Record *e = m->events;
            DeviceCallback callback = e->kind ? m->removalCallback : m->matchingCallback;
            void *context = e->kind ? m->removalContext : m->matchingContext;
            m->events = e->next;
            CFRetain(m);
            Unlock();
            if (callback) callback(context, 0, m, e->object);
            Lock();
            CFRelease(e->object);
            free(e);
            CFRelease(m);
            return 1;
        }
        if (s->o.type == T_QUEUE && ((Queue *)s)->signalled && ((Queue *)s)->callback)
        {
            Queue *q = (Queue *)s;
            QueueCallback callback = q->callback;
            void *context = q->context;
            q->signalled = 0;
            CFRetain(q);
            Unlock();
            callback(context, 0, q);
            Lock();
            CFRelease(q);
            return 1;
        }
        if (s->o.type == T_DEVICE && ((Device *)s)->pendingReports)
        {
            Device *d = (Device *)s;
            Record *r = d->pendingReports;
            d->pendingReports = r->next;
            if (d->reportCallback)
            {
                ReportCallback callback = d->reportCallback;
                void *context = d->reportContext;
                uint8_t *buffer = d->reportBuffer;
                long length = r->length < d->reportBufferLength ? r->length : d->reportBufferLength;
                memcpy(buffer, r->data, length);
                CFRetain(d);
                Unlock();
                callback(context, 0, d, 0, r->id, buffer, length);
                Lock();
                CFRelease(d);
            }
            free(r);
            return 1;
        }
    }
    return 0;
}

static int HasSource(void *runLoop)
{
    for (Source *s = sources; s; s = s->next)
        if (s->runLoop == runLoop) return 1;
    return 0;
}

/* Runs the calling thread's run loop: fires the pending callbacks of the sources scheduled on it, waiting up to seconds for more.
   Modes are not told apart: every source scheduled on the run loop fires, whatever mode it was scheduled in. */
EXPORT int32_t CFRunLoopRunInMode(const void *mode, double seconds, unsigned char returnAfterSourceHandled)
{
    void *runLoop = CFRunLoopGetCurrent();
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += (time_t)seconds;
    deadline.tv_nsec += (long)((seconds - (time_t)seconds) * 1e9);
    if (deadline.tv_nsec >= 1000000000L) { deadline.tv_sec++; deadline.tv_nsec -= 1000000000L; }
    int32_t result;
    Lock();
    for (;;)
    {
        if (FireOne(runLoop))
        {
            if (returnAfterSourceHandled) { result = 4; break; } /* kCFRunLoopRunHandledSource */
            continue;
        }
        if (!HasSource(runLoop)) { result = 1; break; } /* kCFRunLoopRunFinished */
        if (pthread_cond_timedwait(&wake, &lock, &deadline) == ETIMEDOUT) { result = 3; break; } /* kCFRunLoopRunTimedOut */
    }
    Unlock();
    return result;
}

/* Matching */

static int Conforms(VDev *v, const char *className) { return v && (strcmp(className, v->className) == 0 || strcmp(className, "IOHIDDevice") == 0); }

/* Every key of the matching dictionary must agree with the device; DeviceUsagePage/DeviceUsage are its primary usage page/usage. */
static int Matches(VDev *v, Dictionary *matching)
{
    char name[128];
    for (long i = 0; i < matching->count; i++)
    {
        const void *key = matching->keys[i];
        if (StringIs(key, "IOProviderClass"))
        {
            if (!Conforms(v, AsciiOf(matching->values[i], name, sizeof name))) return 0;
            continue;
        }
        const void *have = StringIs(key, "DeviceUsagePage") ? Property(v->properties, "PrimaryUsagePage") : StringIs(key, "DeviceUsage") ? Property(v->properties, "PrimaryUsage") : DictionaryGet(v->properties, key);
        if (!Equal(have, matching->values[i])) return 0;
    }
    return 1;
}

static Device *CreateDevice(VDev *v)
{
    Device *d = New(T_DEVICE, sizeof(Device));
    d->device = v;
    d->properties = NewDictionary();
    for (long i = 0; i < v->properties->count; i++) CFDictionarySetValue(d->properties, v->properties->keys[i], v->properties->values[i]);
    Link(&d->s);
    return d;
}

static void MatchDevice(Manager *m, VDev *v)
{
    int matches = !m->matching;
    for (long i = 0; m->matching && i < m->matching->count; i++) matches |= Matches(v, m->matching->items[i]);
    for (long i = 0; i < m->devices->count; i++)
        if (((Device *)m->devices->items[i])->device == v) matches = 0;
    if (!m->open || !v->plugged || !matches) return;
    Device *d = CreateDevice(v);
    CFArrayAppendValue(m->devices, d);
    Append(&m->events, NewRecord(0, 0, d, NULL, 0));
    pthread_cond_broadcast(&wake);
}

/* Devices */

EXPORT unsigned long IOHIDDeviceGetTypeID(void) { return T_DEVICE; }

EXPORT void *IOHIDDeviceCreate(void *allocator, uintptr_t service)
{
    Lock();
    VDev *v = VDevOf((uint32_t)service);
    Device *d = v && v->plugged ? CreateDevice(v) : NULL;
    Unlock();
    return d;
}

/* The service a device object was created from (the bridge stand-in asks it which virtual pad a HID device is). */
EXPORT uint32_t IOHIDDeviceGetService(void *device)
{
    return device ? ((Device *)device)->device->service : 0;
}

EXPORT int32_t IOHIDDeviceOpen(void *device, uint32_t options)
{
    Device *d = device;
    Lock();
    int32_t result = d->device->plugged ? 0 : kIOReturnNoDevice;
    if (result == 0) d->openCount++;
    Unlock();
    return result;
}

EXPORT int32_t IOHIDDeviceClose(void *device, uint32_t options)
{
    Device *d = device;
    Lock();
    if (d->openCount > 0) d->openCount--;
    Unlock();
    return 0;
}

EXPORT void *IOHIDDeviceGetProperty(void *device, const void *key)
{
    Lock();
    void *value = DictionaryGet(((Device *)device)->properties, key);
    Unlock();
    return value;
}

EXPORT int IOHIDDeviceSetProperty(void *device, const void *key, const void *value)
{
    Lock();
    CFDictionarySetValue(((Device *)device)->properties, key, value);
    Unlock();
    return 1;
}

/* Every element of the device (the program passes no matching dictionary). */
EXPORT void *IOHIDDeviceCopyMatchingElements(void *device, void *matching, uint32_t options)
{
    Array *all = ((Device *)device)->device->elements, *copy = NewArray();
    Lock();
    for (long i = 0; i < all->count; i++) CFArrayAppendValue(copy, all->items[i]);
    Unlock();
    return copy;
}

EXPORT void IOHIDDeviceScheduleWithRunLoop(void *device, void *runLoop, const void *mode)
{
    Lock();
    ((Source *)device)->runLoop = runLoop;
    pthread_cond_broadcast(&wake);
    Unlock();
}

EXPORT void IOHIDDeviceUnscheduleFromRunLoop(void *device, void *runLoop, const void *mode)
{
    Lock();
    ((Source *)device)->runLoop = NULL;
    Unlock();
}

EXPORT void IOHIDDeviceRegisterInputReportCallback(void *device, uint8_t *report, long reportLength, ReportCallback callback, void *context)
{
    Device *d = device;
    Lock();
    d->reportBuffer = report;
    d->reportBufferLength = reportLength;
    d->reportCallback = callback;
    d->reportContext = context;
    if (!callback) FreeRecords(&d->pendingReports);
    Unlock();
}

/* The element's current value; the device keeps it (Get rule). */
EXPORT int32_t IOHIDDeviceGetValue(void *device, void *element, void **value)
{
    *value = ((Element *)element)->current;
    return 0;
}

EXPORT int32_t IOHIDDeviceSetReport(void *device, int32_t reportType, long reportId, const uint8_t *report, long reportLength)
{
    VDev *v = ((Device *)device)->device;
    Lock();
    int32_t result = v->plugged ? 0 : kIOReturnNoDevice;
    if (result == 0) Append(&v->outputReports, NewRecord(reportType, (uint32_t)reportId, NULL, report, reportLength));
    Unlock();
    return result;
}

static Record *FindReport(VDev *v, int32_t type, uint32_t id)
{
    Record *r = v->reports;
    while (r && (r->kind != (uint32_t)type || r->id != id)) r = r->next;
    return r;
}

EXPORT int32_t IOHIDDeviceGetReport(void *device, int32_t reportType, long reportId, uint8_t *report, long *reportLength)
{
    VDev *v = ((Device *)device)->device;
    Lock();
    Record *r = v->plugged ? FindReport(v, reportType, (uint32_t)reportId) : NULL;
    if (r)
    {
        *reportLength = r->length < *reportLength ? r->length : *reportLength;
        memcpy(report, r->data, *reportLength);
    }
    Unlock();
    return r ? 0 : kIOReturnError;
}

/* Elements */

EXPORT unsigned long IOHIDElementGetTypeID(void) { return T_ELEMENT; }
EXPORT void *IOHIDElementGetParent(void *element) { return ((Element *)element)->parent; }
EXPORT void *IOHIDElementGetChildren(void *element) { return ((Element *)element)->children; }
EXPORT uint32_t IOHIDElementGetCookie(void *element) { return ((Element *)element)->cookie; }
EXPORT int32_t IOHIDElementGetType(void *element) { return ((Element *)element)->type; }
EXPORT uint32_t IOHIDElementGetUsagePage(void *element) { return ((Element *)element)->usagePage; }
EXPORT uint32_t IOHIDElementGetUsage(void *element) { return ((Element *)element)->usage; }
EXPORT int IOHIDElementHasNullState(void *element) { return (((Element *)element)->flags & 1) != 0; }
EXPORT int IOHIDElementIsArray(void *element) { return (((Element *)element)->flags & 2) != 0; }
EXPORT int IOHIDElementIsRelative(void *element) { return (((Element *)element)->flags & 4) != 0; }
EXPORT int IOHIDElementIsWrapping(void *element) { return (((Element *)element)->flags & 8) != 0; }
EXPORT void *IOHIDElementGetName(void *element) { return NULL; } /* virtual elements carry no name */
EXPORT uint32_t IOHIDElementGetReportSize(void *element) { return ((Element *)element)->reportSize; }
EXPORT long IOHIDElementGetLogicalMin(void *element) { return ((Element *)element)->min; }
EXPORT long IOHIDElementGetLogicalMax(void *element) { return ((Element *)element)->max; }

/* Values */

EXPORT long IOHIDValueGetIntegerValue(void *value) { return value ? ((Value *)value)->value : 0; }
EXPORT void *IOHIDValueGetElement(void *value) { return ((Value *)value)->element; }

/* Managers */

EXPORT void *IOHIDManagerCreate(void *allocator, uint32_t options)
{
    Manager *m = New(T_MANAGER, sizeof(Manager));
    m->devices = NewArray();
    Lock();
    Link(&m->s);
    Unlock();
    return m;
}

EXPORT void IOHIDManagerSetDeviceMatchingMultiple(void *manager, void *multiple)
{
    Manager *m = manager;
    Lock();
    CFRelease(m->matching);
    m->matching = CFRetain(multiple);
    Unlock();
}

EXPORT void IOHIDManagerRegisterDeviceMatchingCallback(void *manager, DeviceCallback callback, void *context)
{
    Lock();
    ((Manager *)manager)->matchingCallback = callback;
    ((Manager *)manager)->matchingContext = context;
    Unlock();
}

EXPORT void IOHIDManagerRegisterDeviceRemovalCallback(void *manager, DeviceCallback callback, void *context)
{
    Lock();
    ((Manager *)manager)->removalCallback = callback;
    ((Manager *)manager)->removalContext = context;
    Unlock();
}

EXPORT void IOHIDManagerScheduleWithRunLoop(void *manager, void *runLoop, const void *mode) { IOHIDDeviceScheduleWithRunLoop(manager, runLoop, mode); }
EXPORT void IOHIDManagerUnscheduleFromRunLoop(void *manager, void *runLoop, const void *mode) { IOHIDDeviceUnscheduleFromRunLoop(manager, runLoop, mode); }

/* Opening matches the devices already plugged in; their matching callbacks fire when the run loop runs. */
EXPORT int32_t IOHIDManagerOpen(void *manager, uint32_t options)
{
    Manager *m = manager;
    Lock();
    m->open = 1;
    for (int i = 0; i < vdevCount; i++) MatchDevice(m, vdevs[i]);
    Unlock();
    return 0;
}

EXPORT int32_t IOHIDManagerClose(void *manager, uint32_t options)
{
    Manager *m = manager;
    Lock();
    m->open = 0;
    while (m->devices->count) RemoveAt(m->devices, m->devices->count - 1);
    Unlock();
    return 0;
}

/* Queues */

EXPORT void *IOHIDQueueCreate(void *allocator, void *device, long depth, uint32_t options)
{
    Queue *q = New(T_QUEUE, sizeof(Queue));
    q->device = CFRetain(device);
    q->depth = depth;
    q->elements = NewArray();
    q->values = CFArrayCreateMutable(NULL, 0, NULL);
    Lock();
    Link(&q->s);
    Unlock();
    return q;
}

EXPORT void IOHIDQueueAddElement(void *queue, void *element)
{
    Queue *q = queue;
    Lock();
    if (IndexOf(q->elements, element) < 0) CFArrayAppendValue(q->elements, element);
    Unlock();
}

EXPORT void IOHIDQueueRegisterValueAvailableCallback(void *queue, QueueCallback callback, void *context)
{
    Lock();
    ((Queue *)queue)->callback = callback;
    ((Queue *)queue)->context = context;
    Unlock();
}

EXPORT void IOHIDQueueStart(void *queue) { Lock(); ((Queue *)queue)->started = 1; Unlock(); }
EXPORT void IOHIDQueueStop(void *queue) { Lock(); ((Queue *)queue)->started = 0; Unlock(); }
EXPORT void IOHIDQueueScheduleWithRunLoop(void *queue, void *runLoop, const void *mode) { IOHIDDeviceScheduleWithRunLoop(queue, runLoop, mode); }
EXPORT void IOHIDQueueUnscheduleFromRunLoop(void *queue, void *runLoop, const void *mode) { IOHIDDeviceUnscheduleFromRunLoop(queue, runLoop, mode); }

/* The oldest queued value, owned by the caller, or NULL; it does not wait (the program passes a zero timeout). */
EXPORT void *IOHIDQueueCopyNextValueWithTimeout(void *queue, double timeout)
{
    Queue *q = queue;
    Lock();
    void *value = q->values->count ? RemoveAt(q->values, 0) : NULL;
    Unlock();
    return value;
}

/* ---- IOKit registry: services and iterators ---- */

typedef struct Iterator { struct Iterator *next; uint32_t id; int refs, count, position; uint32_t services[MAX_DEVICES]; } Iterator;
static Iterator *iterators;
static uint32_t nextIteratorId = 0x10000;

static Iterator *IteratorOf(uint32_t id)
{
    Iterator *it = iterators;
    while (it && it->id != id) it = it->next;
    return it;
}

EXPORT void *IOServiceMatching(const char *name)
{
    Dictionary *d = NewDictionary();
    String *key = AsciiString("IOProviderClass"), *value = AsciiString(name);
    CFDictionarySetValue(d, key, value);
    CFRelease(key);
    CFRelease(value);
    return d;
}

/* Consumes one reference to matching. */
EXPORT int32_t IOServiceGetMatchingServices(uint32_t masterPort, void *matching, uint32_t *existing)
{
    Iterator *it = calloc(1, sizeof(Iterator));
    Lock();
    it->id = nextIteratorId++;
    it->refs = 1;
    for (int i = 0; i < vdevCount; i++)
        if (vdevs[i]->plugged && Matches(vdevs[i], matching)) it->services[it->count++] = vdevs[i]->service;
    it->next = iterators;
    iterators = it;
    Unlock();
    CFRelease(matching);
    *existing = it->id;
    return 0;
}

/* The next service, retained for the caller, or 0. */
EXPORT uint32_t IOIteratorNext(uint32_t iterator)
{
    Lock();
    Iterator *it = IteratorOf(iterator);
    uint32_t service = it && it->position < it->count ? it->services[it->position++] : 0;
    if (service) VDevOf(service)->serviceRefs++;
    Unlock();
    return service;
}

EXPORT int32_t IOObjectRetain(uint32_t object)
{
    Lock();
    VDev *v = VDevOf(object);
    Iterator *it = IteratorOf(object);
    if (v) v->serviceRefs++;
    if (it) it->refs++;
    Unlock();
    return v || it ? 0 : kIOReturnBadArgument;
}

EXPORT int32_t IOObjectRelease(uint32_t object)
{
    Lock();
    VDev *v = VDevOf(object);
    Iterator *it = IteratorOf(object);
    if (v) v->serviceRefs--;
    if (it && --it->refs == 0)
    {
        Iterator **p = &iterators;
        while (*p != it) p = &(*p)->next;
        *p = it->next;
        free(it);
    }
    Unlock();
    return v || it ? 0 : kIOReturnBadArgument;
}

EXPORT int IOObjectConformsTo(uint32_t object, const char *className)
{
    Lock();
    int result = Conforms(VDevOf(object), className);
    Unlock();
    return result;
}

/* ---- IOKit power assertions, OSServices ---- */

typedef struct Assertion { struct Assertion *next; uint32_t id; void *type, *name; } Assertion;
static Assertion *assertions;
static uint32_t nextAssertionId = 1;
static int systemActivityCount;

EXPORT intptr_t IOPMAssertionCreateWithDescription(void *assertionType, void *name, void *details, void *humanReadableReason, void *localizationBundlePath, double timeout, void *timeoutAction, uint32_t *assertionId)
{
    Assertion *a = calloc(1, sizeof(Assertion));
    a->type = CFRetain(assertionType);
    a->name = CFRetain(name);
    Lock();
    a->id = nextAssertionId++;
    a->next = assertions;
    assertions = a;
    Unlock();
    *assertionId = a->id;
    return 0;
}

EXPORT intptr_t IOPMAssertionRelease(uint32_t assertionId)
{
    Lock();
    Assertion **p = &assertions;
    while (*p && (*p)->id != assertionId) p = &(*p)->next;
    Assertion *a = *p;
    if (a)
    {
        *p = a->next;
        CFRelease(a->type);
        CFRelease(a->name);
        free(a);
    }
    Unlock();
    return a ? 0 : kIOReturnBadArgument;
}

EXPORT int16_t UpdateSystemActivity(uint8_t activity)
{
    __atomic_add_fetch(&systemActivityCount, 1, __ATOMIC_SEQ_CST);
    return 0;
}

/* ---- ForceFeedback ---- */

typedef struct { VDev *device; } FFDevice;

typedef struct
{
    uint8_t ffSpecVer[4];
    uint32_t supportedEffects, emulatedEffects, subType, numFfAxes;
    uint8_t ffAxes[32];
    uint32_t storageCapacity, playbackCapacity;
    uint8_t firmwareVer[4], hardwareVer[4], driverVer[4];
} FFCAPABILITIES;

typedef struct
{
    uint32_t dwSize, dwCommand;
    void *lpvInBuffer;
    uint32_t cbInBuffer;
    void *lpvOutBuffer;
    uint32_t cbOutBuffer;
} FFEFFESCAPE;

EXPORT int32_t FFIsForceFeedback(uint32_t service)
{
    Lock();
    VDev *v = VDevOf(service);
    int32_t result = v && v->plugged && v->forceFeedback ? FF_OK : FFERR_NOINTERFACE;
    Unlock();
    return result;
}

EXPORT int32_t FFCreateDevice(uint32_t service, void **deviceReference)
{
    if (FFIsForceFeedback(service) != FF_OK) return FFERR_NOINTERFACE;
    FFDevice *f = calloc(1, sizeof(FFDevice));
    Lock();
    f->device = VDevOf(service);
    f->device->ffDevices++;
    Unlock();
    *deviceReference = f;
    return FF_OK;
}

EXPORT int32_t FFReleaseDevice(void *deviceReference)
{
    FFDevice *f = deviceReference;
    Lock();
    f->device->ffDevices--;
    Unlock();
    free(f);
    return FF_OK;
}

/* The motor count is the number of force-feedback axes. */
EXPORT int32_t FFDeviceGetForceFeedbackCapabilities(void *deviceReference, FFCAPABILITIES *capabilities)
{
    memset(capabilities, 0, sizeof *capabilities);
    capabilities->numFfAxes = ((FFDevice *)deviceReference)->device->motorCount;
    return FF_OK;
}

/* Records the command and a copy of its input bytes (escapes come from a worker thread). */
EXPORT int32_t FFDeviceEscape(void *deviceReference, FFEFFESCAPE *escape)
{
    VDev *v = ((FFDevice *)deviceReference)->device;
    Lock();
    int32_t result = v->plugged ? FF_OK : FFERR_FAIL;
    if (result == FF_OK) Append(&v->escapes, NewRecord(escape->dwCommand, 0, NULL, escape->lpvInBuffer, escape->cbInBuffer));
    Unlock();
    return result;
}

/* ---- libSystem: dlopen hands out this library for every framework path; dlsym finds its exported variables ---- */

static const char library = 0;
static const struct { const char *name; const void *address; } exportedVariables[] = {
    { "kCFRunLoopDefaultMode", &kCFRunLoopDefaultMode },
    { "kCFTypeArrayCallBacks", &kCFTypeArrayCallBacks },
    { "kCFTypeDictionaryKeyCallBacks", &kCFTypeDictionaryKeyCallBacks },
    { "kCFTypeDictionaryValueCallBacks", &kCFTypeDictionaryValueCallBacks },
};

EXPORT void *dlopen(const char *path, int mode)
{
    return path && strncmp(path, "/System/Library/Frameworks/", 27) == 0 ? (void *)&library : NULL;
}

EXPORT void *dlsym(void *handle, const char *name)
{
    for (size_t i = 0; handle == &library && i < sizeof exportedVariables / sizeof exportedVariables[0]; i++)
        if (strcmp(name, exportedVariables[i].name) == 0) return (void *)exportedVariables[i].address;
    return NULL;
}

EXPORT int dlclose(void *handle) { return handle == &library ? 0 : -1; }

/* ---- Control calls ---- */

/* A new, unplugged device; returns its service id, or 0 when no more fit. */
EXPORT uint32_t VHid_Create(const char *className, int forceFeedback, uint32_t motorCount)
{
    Lock();
    VDev *v = NULL;
    if (vdevCount < MAX_DEVICES)
    {
        v = calloc(1, sizeof(VDev));
        v->service = vdevCount + 1;
        strncpy(v->className, className, sizeof v->className - 1);
        v->forceFeedback = forceFeedback;
        v->motorCount = motorCount;
        v->properties = NewDictionary();
        v->elements = NewArray();
        vdevs[vdevCount++] = v;
    }
    Unlock();
    return v ? v->service : 0;
}

/* Stored as a 32-bit number when it fits, else 64-bit. */
EXPORT int VHid_SetNumberProperty(uint32_t service, const char *key, int64_t value)
{
    Lock();
    VDev *v = VDevOf(service);
    if (v)
    {
        int32_t small = (int32_t)value;
        String *k = AsciiString(key);
        Number *n = small == value ? CFNumberCreate(NULL, 3, &small) : CFNumberCreate(NULL, 4, &value);
        CFDictionarySetValue(v->properties, k, n);
        CFRelease(k);
        CFRelease(n);
    }
    Unlock();
    return v != NULL;
}

EXPORT int VHid_SetStringProperty(uint32_t service, const char *key, const uint16_t *value, int length)
{
    Lock();
    VDev *v = VDevOf(service);
    if (v)
    {
        String *k = AsciiString(key), *s = CFStringCreateWithCharacters(NULL, value, length);
        CFDictionarySetValue(v->properties, k, s);
        CFRelease(k);
        CFRelease(s);
    }
    Unlock();
    return v != NULL;
}

static Element *FindElement(VDev *v, uint32_t cookie)
{
    for (long i = 0; i < v->elements->count; i++)
        if (((Element *)v->elements->items[i])->cookie == cookie) return v->elements->items[i];
    return NULL;
}

/* parentCookie 0 puts the element at the top level. */
EXPORT int VHid_AddElement(uint32_t service, uint32_t parentCookie, uint32_t type, uint32_t usagePage, uint32_t usage, int64_t min, int64_t max, uint32_t cookie, uint32_t reportSize, uint32_t reportCount, uint32_t flags)
{
    Lock();
    VDev *v = VDevOf(service);
    Element *parent = v && parentCookie ? FindElement(v, parentCookie) : NULL;
    int added = v && (!parentCookie || parent);
    if (added)
    {
        Element *e = New(T_ELEMENT, sizeof(Element));
        e->type = type;
        e->usagePage = usagePage;
        e->usage = usage;
        e->min = min;
        e->max = max;
        e->cookie = cookie;
        e->reportSize = reportSize;
        e->reportCount = reportCount;
        e->flags = flags;
        e->parent = parent;
        e->children = NewArray();
        e->current = New(T_VALUE, sizeof(Value));
        e->current->element = e;
        if (parent) CFArrayAppendValue(parent->children, e);
        CFArrayAppendValue(v->elements, e);
        CFRelease(e);
    }
    Unlock();
    return added;
}

/* Open managers that match the device see it when their run loop runs. */
EXPORT int VHid_Plug(uint32_t service)
{
    Lock();
    VDev *v = VDevOf(service);
    if (v)
    {
        v->plugged = 1;
        for (Source *s = sources; s; s = s->next)
            if (s->o.type == T_MANAGER) MatchDevice((Manager *)s, v);
    }
    Unlock();
    return v != NULL;
}

EXPORT int VHid_Unplug(uint32_t service)
{
    Lock();
    VDev *v = VDevOf(service);
    if (v)
    {
        v->plugged = 0;
        for (Source *s = sources; s; s = s->next)
        {
            Manager *m = (Manager *)s;
            for (long i = s->o.type == T_MANAGER ? m->devices->count - 1 : -1; i >= 0; i--)
            {
                if (((Device *)m->devices->items[i])->device != v) continue;
                Append(&m->events, NewRecord(1, 0, CFRetain(m->devices->items[i]), NULL, 0));
                RemoveAt(m->devices, i);
            }
        }
        pthread_cond_broadcast(&wake);
    }
    Unlock();
    return v != NULL;
}

/* Sets the element's current value and queues it on every started queue of an open device that holds the element (a full queue drops it). */
EXPORT int VHid_SetValue(uint32_t service, uint32_t cookie, int64_t value)
{
    Lock();
    VDev *v = VDevOf(service);
    Element *e = v && v->plugged ? FindElement(v, cookie) : NULL;
    if (e)
    {
        e->current->value = value;
        for (Source *s = sources; s; s = s->next)
        {
            Queue *q = (Queue *)s;
            if (s->o.type != T_QUEUE || !q->started || q->device->device != v || !q->device->openCount || IndexOf(q->elements, e) < 0 || q->values->count >= q->depth) continue;
            Value *copy = New(T_VALUE, sizeof(Value));
            copy->element = e;
            copy->value = value;
            CFArrayAppendValue(q->values, copy);
            q->signalled = 1;
        }
        pthread_cond_broadcast(&wake);
    }
    Unlock();
    return e != NULL;
}

/* Sets the report that IOHIDDeviceGetReport reads for this type and id. */
EXPORT int VHid_SetReport(uint32_t service, int32_t type, uint32_t reportId, const uint8_t *report, int length)
{
    Lock();
    VDev *v = VDevOf(service);
    if (v)
    {
        Record **p = &v->reports;
        while (*p && ((*p)->kind != (uint32_t)type || (*p)->id != reportId)) p = &(*p)->next;
        Record *r = NewRecord(type, reportId, NULL, report, length);
        if (*p) { r->next = (*p)->next; free(*p); }
        *p = r;
    }
    Unlock();
    return v != NULL;
}

/* Delivers an input report to every open device with an input-report callback (when its run loop runs); it is also the input report IOHIDDeviceGetReport reads. */
EXPORT int VHid_SendInputReport(uint32_t service, uint32_t reportId, const uint8_t *report, int length)
{
    Lock();
    VDev *v = VDevOf(service);
    int sent = v && v->plugged;
    if (sent)
    {
        VHid_SetReport(service, 0, reportId, report, length);
        for (Source *s = sources; s; s = s->next)
        {
            Device *d = (Device *)s;
            if (s->o.type == T_DEVICE && d->device == v && d->openCount && d->reportCallback) Append(&d->pendingReports, NewRecord(0, reportId, NULL, report, length));
        }
        pthread_cond_broadcast(&wake);
    }
    Unlock();
    return sent;
}

/* Read-back: each returns the full length and copies up to capacity bytes; -1 when there is no such record. */
static int CopyRecord(Record *r, uint32_t *kind, uint32_t *id, uint8_t *buffer, int capacity)
{
    if (!r) return -1;
    if (kind) *kind = r->kind;
    if (id) *id = r->id;
    if (buffer) memcpy(buffer, r->data, r->length < capacity ? r->length : capacity);
    return (int)r->length;
}

EXPORT int VHid_GetOutputReportCount(uint32_t service)
{
    Lock();
    VDev *v = VDevOf(service);
    int n = v ? Count(v->outputReports) : 0;
    Unlock();
    return n;
}

EXPORT int VHid_GetOutputReport(uint32_t service, int index, uint32_t *type, uint32_t *reportId, uint8_t *buffer, int capacity)
{
    Lock();
    VDev *v = VDevOf(service);
    int n = CopyRecord(v ? At(v->outputReports, index) : NULL, type, reportId, buffer, capacity);
    Unlock();
    return n;
}

EXPORT int VHid_GetEscapeCount(uint32_t service)
{
    Lock();
    VDev *v = VDevOf(service);
    int n = v ? Count(v->escapes) : 0;
    Unlock();
    return n;
}

EXPORT int VHid_GetEscape(uint32_t service, int index, uint32_t *command, uint8_t *buffer, int capacity)
{
    Lock();
    VDev *v = VDevOf(service);
    int n = CopyRecord(v ? At(v->escapes, index) : NULL, command, NULL, buffer, capacity);
    Unlock();
    return n;
}

/* Force-feedback devices created for the service and not yet released. */
EXPORT int VHid_GetForceFeedbackDeviceCount(uint32_t service)
{
    Lock();
    VDev *v = VDevOf(service);
    int n = v ? v->ffDevices : 0;
    Unlock();
    return n;
}

EXPORT int VHid_GetPowerAssertionCount(void)
{
    Lock();
    int n = 0;
    for (Assertion *a = assertions; a; a = a->next) n++;
    Unlock();
    return n;
}

/* Copies the assertion's type and name as zero-terminated UTF-16 (at most capacity units each). */
EXPORT int VHid_GetPowerAssertion(int index, uint32_t *id, uint16_t *type, uint16_t *name, int capacity)
{
    Lock();
    Assertion *a = assertions;
    while (a && index-- > 0) a = a->next;
    if (a)
    {
        String *t = a->type, *n = a->name;
        int tl = t && t->length < capacity ? t->length : capacity - 1, nl = n && n->length < capacity ? n->length : capacity - 1;
        *id = a->id;
        if (t) memcpy(type, t->chars, tl * 2);
        if (n) memcpy(name, n->chars, nl * 2);
        type[t ? tl : 0] = 0;
        name[n ? nl : 0] = 0;
    }
    Unlock();
    return a != NULL;
}

EXPORT int VHid_GetSystemActivityCount(void) { return __atomic_load_n(&systemActivityCount, __ATOMIC_SEQ_CST); }
