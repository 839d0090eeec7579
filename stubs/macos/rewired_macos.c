// Stand-in for the native GameController bridge library that GameControllerNative.cs imports, plus control calls (RWStub_*) that plug in virtual pads.
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <pthread.h>

#define EXPORT __attribute__((visibility("default")))
#define NAME_LENGTH 256
#define SUPPORTED_ELEMENT_COUNT 30
#define MAX_PADS 4096
#define MAX_TOUCHPADS 8
#define TRIGGER_POSITION_COUNT 10 /* the callers pass arrays of 10 positions */

enum { TYPE_BUTTON = 0, TYPE_AXIS = 1, TYPE_STICK = 2, TYPE_DPAD = 3, TYPE_NONE = -1 };
enum { EVENT_BUTTON_VALUE = 1, EVENT_AXIS = 3, EVENT_MOTION = 4, EVENT_TOUCHPAD = 5 };
enum { CAP_HAPTICS = 1, CAP_MOTION = 2, CAP_LIGHTS = 4, CAP_BATTERY = 8 };

/* Element identifiers in the order that gives each element its index within its type: the axes and
   buttons in the order of AppleGameControllerDevice.UpdateLoopElementMap, then the d-pad axes, sticks and d-pad. */
static const uint32_t elementOrder[] = {
    16, 17, 18, 19,                                                   /* LeftStickX .. RightStickY */
    1, 2, 3, 4, 5, 6, 20, 21, 7, 8, 9, 10, 11, 12, 13, 14, 15, 24, 25, 26, 27, 28, /* A .. Paddle4 */
    22, 23,                                                           /* DPadVertical, DPadHorizontal */
    33, 34, 35                                                        /* LeftStick, RightStick, DPad */
};
#define ELEMENT_ORDER_COUNT (sizeof(elementOrder) / sizeof(elementOrder[0]))

static int ElementTypeOf(uint32_t identifier)
{
    if (identifier >= 16 && identifier <= 19) return TYPE_AXIS;
    if (identifier == 22 || identifier == 23) return TYPE_AXIS;
    if ((identifier >= 1 && identifier <= 21) || (identifier >= 24 && identifier <= 28)) return TYPE_BUTTON;
    if (identifier == 33 || identifier == 34) return TYPE_STICK;
    if (identifier == 35) return TYPE_DPAD;
    return TYPE_NONE;
}

typedef struct { double x, y, z; } MotionVector;
typedef struct { double x, y, z, w; } MotionQuaternion;
typedef struct { float r, g, b; } RgbColor;
typedef struct { uint8_t flags; } TouchPadStaticProperties;
typedef struct { uint32_t state; float level; } BatteryInfo;
typedef struct { int32_t gcControllerPlayerIndex; BatteryInfo battery; } ControllerStatus;

typedef struct {
    uint32_t controllerId;
    uint32_t primaryProfileType;
    uint32_t supportedProfileTypes;
    uint32_t profileSubType;
    uint32_t capabilities;
    uint32_t supportedMotors;
    uint32_t buttonCount;
    uint32_t axisCount;
    uint32_t stickCount;
    uint32_t dpadCount;
    uint32_t motionCount;
    uint32_t touchpadCount;
    uint32_t motorCount;
    int32_t hasDualSenseAdaptiveTriggers;
    uint32_t supportedElements[SUPPORTED_ELEMENT_COUNT];
    char productName[NAME_LENGTH];
    char productCategory[NAME_LENGTH];
} ControllerInfo;

typedef struct {
    uint32_t index;
    uint32_t elementType;
    uint32_t identifier;
    char unmappedLocalizedName[NAME_LENGTH];
    char unmappedSfSymbolsName[NAME_LENGTH];
} ElementInfo;

typedef struct {
    char localizedName[NAME_LENGTH];
    char sfSymbolsName[NAME_LENGTH];
} ElementNames;

typedef struct {
    float accelerationX, accelerationY, accelerationZ;
    float userAccelerationX, userAccelerationY, userAccelerationZ;
    float gravityX, gravityY, gravityZ;
    float attitudeX, attitudeY, attitudeZ, attitudeW;
    float rotationRateX, rotationRateY, rotationRateZ;
} MotionSample;

typedef struct {
    uint32_t controllerId;
    uint32_t eventType;
    uint32_t elementIndex;
    double timestamp;
    union {
        struct { float floatValue; int32_t boolValue; } button;
        struct { float value; } axis;
        MotionSample motion;
        struct { uint8_t touchId; float x; float y; } touchpad;
    } data;
} ControllerElementEvent;

_Static_assert(sizeof(ControllerInfo) == 688, "ControllerInfo");
_Static_assert(sizeof(ControllerElementEvent) == 88, "ControllerElementEvent");
_Static_assert(sizeof(ElementInfo) == 524, "ElementInfo");
_Static_assert(sizeof(ControllerStatus) == 12, "ControllerStatus");

/* What the control call RWStub_AddController is given (VirtualGameController.Descriptor). */
typedef struct {
    uint32_t primaryProfileType;
    uint32_t supportedProfileTypes;
    uint32_t profileSubType;
    uint32_t supportedMotors;
    uint32_t motorCount;
    int32_t hasLight;
    int32_t hasMotion;
    int32_t motionRequiresManualActivation;
    int32_t motionHasGravityAndUserAcceleration;
    int32_t motionHasAttitude;
    int32_t motionHasRotationRate;
    int32_t hasBattery;
    uint32_t touchpadCount;
    uint32_t touchpadMaxTouches;
    int32_t hasDualSenseAdaptiveTriggers;
    int32_t playerIndex;
    uintptr_t hidService; /* the virtual HID device (IOKit service) this pad also is, 0 for none */
    uint32_t supportedElements[SUPPORTED_ELEMENT_COUNT];
} PadDescriptor;

/* Everything the code set on an adaptive trigger (VirtualGameController.TriggerState). */
typedef struct {
    uint32_t mode;
    int32_t multiplePositions;
    float startPosition;
    float endPosition;
    float startStrength;
    float endStrength;
    float amplitude;
    float frequency;
    float positions[TRIGGER_POSITION_COUNT];
} TriggerState;

typedef struct { float level; float duration; } MotorState;

typedef struct Element {
    ElementInfo info;
    ElementNames names;
} Element;

typedef struct { RgbColor color; } Light;

typedef struct {
    int32_t requiresManualActivation, sensorsActive, hasGravityAndUserAcceleration, hasAttitude, hasRotationRate;
    MotionVector gravity, userAcceleration, acceleration, rotationRate;
    MotionQuaternion attitude;
} Motion;

typedef struct { TouchPadStaticProperties properties; } TouchPad;

typedef struct {
    TriggerState state;
    int32_t status;
    float armPosition;
} Trigger;

typedef struct Pad {
    ControllerInfo info;
    char gcController; /* its address is the pad's GC controller pointer */
    ControllerStatus status;
    uintptr_t hidService;
    int announced, removed, removalReported;
    Element elements[ELEMENT_ORDER_COUNT];
    uint32_t elementCount;
    MotorState motors[5]; /* LeftHandle, RightHandle, LeftTrigger, RightTrigger, Unknown (default) */
    Light light;
    Motion motion;
    TouchPad touchpads[MAX_TOUCHPADS];
    Trigger triggers[2];
} Pad;

typedef void (*ControllerCallback)(void *controller);
typedef void (*LogCallback)(const char *text, uint32_t byteLength);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Pad *pads[MAX_PADS];
static uint32_t padCount;
static ControllerCallback connectedCallback, disconnectedCallback;
static LogCallback logCallback;
static int initialized, initializeFails, motorsMuted;
static ControllerElementEvent *events;
static uint32_t eventCount, eventCapacity, eventHead;

static Pad *PadFromHandle(void *controller)
{
    for (uint32_t i = 0; i < padCount; i++)
        if (pads[i] == controller) return pads[i];
    return NULL;
}

static Pad *PadFromId(uint32_t id)
{
    return (id >= 1 && id <= padCount) ? pads[id - 1] : NULL;
}

static Pad *LivePadFromId(uint32_t id)
{
    Pad *pad = PadFromId(id);
    return (pad && !pad->removed) ? pad : NULL;
}

static Element *ElementOf(Pad *pad, uint32_t identifier)
{
    for (uint32_t i = 0; pad && i < pad->elementCount; i++)
        if (pad->elements[i].info.identifier == identifier) return &pad->elements[i];
    return NULL;
}

static void Log(const char *format, const char *name)
{
    char text[NAME_LENGTH + 64];
    int length = snprintf(text, sizeof(text), format, name);
    if (logCallback) logCallback(text, (uint32_t)length);
}

static void CopyName(char *target, const char *source)
{
    snprintf(target, NAME_LENGTH, "%s", source ? source : "");
}

static int QueueEvent(ControllerElementEvent *ev)
{
    if (eventHead + eventCount == eventCapacity) {
        if (eventHead > 0) {
            memmove(events, events + eventHead, eventCount * sizeof(ControllerElementEvent));
            eventHead = 0;
        } else {
            eventCapacity = eventCapacity ? eventCapacity * 2 : 256;
            events = realloc(events, eventCapacity * sizeof(ControllerElementEvent));
        }
    }
    events[eventHead + eventCount++] = *ev;
    return 1;
}

/* ---- the bridge, as GameControllerNative.cs declares it ---- */

EXPORT void SetLogCallback(LogCallback callback)
{
    logCallback = callback;
}

EXPORT int32_t Initialize(double currentTime, ControllerCallback connected, ControllerCallback disconnected)
{
    if (initializeFails) return 0;
    pthread_mutex_lock(&lock);
    (void)currentTime;
    connectedCallback = connected;
    disconnectedCallback = disconnected;
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT int32_t Dispose(void)
{
    pthread_mutex_lock(&lock);
    connectedCallback = NULL;
    disconnectedCallback = NULL;
    initialized = 0;
    // A later Initialize reports the pads still plugged in as new connections.
    for (uint32_t i = 0; i < padCount; i++) {
        if (pads[i]->removed) pads[i]->removalReported = 1;
        pads[i]->announced = 0;
    }
    eventCount = eventHead = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Reports the pads removed and added since the last call through the callbacks given to Initialize. */
EXPORT void Update(void)
{
    for (;;) {
        Pad *pad = NULL;
        int connected = 0;
        pthread_mutex_lock(&lock);
        if (!initialized) {
            pthread_mutex_unlock(&lock);
            return;
        }
        for (uint32_t i = 0; i < padCount && !pad; i++) {
            if (pads[i]->removed && pads[i]->announced && !pads[i]->removalReported) {
                pad = pads[i];
                pad->removalReported = 1;
            }
        }
        for (uint32_t i = 0; i < padCount && !pad; i++) {
            if (!pads[i]->removed && !pads[i]->announced) {
                pad = pads[i];
                pad->announced = 1;
                connected = 1;
            }
        }
        ControllerCallback callback = connected ? connectedCallback : disconnectedCallback;
        pthread_mutex_unlock(&lock);
        if (!pad) return;
        Log(connected ? "Controller connected: %s" : "Controller disconnected: %s", pad->info.productName);
        if (callback) callback(pad);
    }
}

EXPORT uint32_t RWController_GetCount(void)
{
    uint32_t count = 0;
    for (uint32_t i = 0; i < padCount; i++)
        if (pads[i]->announced && !pads[i]->removed) count++;
    return count;
}

EXPORT void *RWController_GetAtIndex(uint32_t index)
{
    for (uint32_t i = 0; i < padCount; i++)
        if (pads[i]->announced && !pads[i]->removed && index-- == 0) return pads[i];
    return NULL;
}

EXPORT void *RWController_GetAtId(uint32_t id)
{
    Pad *pad = LivePadFromId(id);
    return (pad && pad->announced) ? pad : NULL;
}

EXPORT ControllerInfo RWController_GetStaticProperties(void *controller)
{
    ControllerInfo info;
    Pad *pad = PadFromHandle(controller);
    if (pad) return pad->info;
    memset(&info, 0, sizeof(info));
    return info;
}

EXPORT ControllerStatus RWController_GetDynamicProperties(void *controller)
{
    ControllerStatus status = { -1, { 0, 0.0f } };
    Pad *pad = PadFromHandle(controller);
    return pad ? pad->status : status;
}

EXPORT int32_t RWController_SetPlayerIndex(void *controller, int32_t playerIndex)
{
    Pad *pad = PadFromHandle(controller);
    if (!pad) return 0;
    pad->status.gcControllerPlayerIndex = playerIndex;
    return 1;
}

EXPORT void *RWController_GetElement(void *controller, uint32_t elementType, uint32_t index)
{
    Pad *pad = PadFromHandle(controller);
    for (uint32_t i = 0; pad && i < pad->elementCount; i++)
        if (pad->elements[i].info.elementType == elementType && pad->elements[i].info.index == index) return &pad->elements[i];
    return NULL;
}

/* Named identifiers take index 0; IndexedButton/Axis/Stick/DPad (29-32) take the index within their type. */
EXPORT void *RWController_GetElementById(void *controller, uint32_t identifier, uint32_t index)
{
    if (identifier >= 29 && identifier <= 32) return RWController_GetElement(controller, identifier == 29 ? TYPE_BUTTON : identifier == 30 ? TYPE_AXIS : identifier == 31 ? TYPE_STICK : TYPE_DPAD, index);
    return index == 0 ? ElementOf(PadFromHandle(controller), identifier) : NULL;
}

EXPORT void *RWController_GetTouchPad(void *controller, uint32_t index)
{
    Pad *pad = PadFromHandle(controller);
    return (pad && index < pad->info.touchpadCount) ? &pad->touchpads[index] : NULL;
}

EXPORT void *RWController_GetLight(void *controller)
{
    Pad *pad = PadFromHandle(controller);
    return (pad && (pad->info.capabilities & CAP_LIGHTS)) ? &pad->light : NULL;
}

EXPORT void *RWController_GetMotion(void *controller)
{
    Pad *pad = PadFromHandle(controller);
    return (pad && (pad->info.capabilities & CAP_MOTION)) ? &pad->motion : NULL;
}

EXPORT void *RWController_GetDualSenseAdaptiveTrigger(void *controller, uint32_t triggerType)
{
    Pad *pad = PadFromHandle(controller);
    return (pad && pad->info.hasDualSenseAdaptiveTriggers && triggerType < 2) ? &pad->triggers[triggerType] : NULL;
}

static MotorState *MotorOf(Pad *pad, uint32_t motorLocation)
{
    if (!pad) return NULL;
    if (motorLocation < 4) return &pad->motors[motorLocation];
    return motorLocation == 0xFFFFFFFFu ? &pad->motors[4] : NULL;
}

EXPORT float RWController_GetVibration(void *controller, uint32_t motorLocation)
{
    MotorState *motor = MotorOf(PadFromHandle(controller), motorLocation);
    return motor ? motor->level : 0.0f;
}

EXPORT void RWController_SetVibration(void *controller, uint32_t motorLocation, float strength, float duration)
{
    MotorState *motor = MotorOf(PadFromHandle(controller), motorLocation);
    if (!motor) return;
    motor->level = strength;
    motor->duration = duration;
}

EXPORT void RWController_StopVibration(void *controller, uint32_t motorLocation)
{
    RWController_SetVibration(controller, motorLocation, 0.0f, 0.0f);
}

EXPORT void RWController_StopAllVibration(void *controller)
{
    Pad *pad = PadFromHandle(controller);
    if (pad) memset(pad->motors, 0, sizeof(pad->motors));
}

EXPORT void RWController_InitializeMotors(void *controller)
{
    RWController_StopAllVibration(controller);
}

EXPORT void *RWController_GetGCControllerPointer(void *controller)
{
    Pad *pad = PadFromHandle(controller);
    return pad ? &pad->gcController : NULL;
}

/* The service of an IOHIDDeviceRef, asked of the IOKit stand-in beside this library. */
static uintptr_t ServiceOf(void *hidDevice)
{
    static uint32_t (*getService)(void *);
    if (!getService)
    {
        Dl_info self;
        char path[4096];
        if (!dladdr((void *)ServiceOf, &self)) return 0;
        snprintf(path, sizeof path, "%s", self.dli_fname);
        char *slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "libmacos_system.so");
        void *lib = dlopen(path, RTLD_NOW | RTLD_NOLOAD);
        if (lib) getService = (uint32_t (*)(void *))dlsym(lib, "IOHIDDeviceGetService");
    }
    return getService ? getService(hidDevice) : 0;
}

EXPORT int32_t RWController_GetSupportsHidDevice(void *hidDevice)
{
    uintptr_t service = hidDevice ? ServiceOf(hidDevice) : 0;
    for (uint32_t i = 0; service && i < padCount; i++)
        if (!pads[i]->removed && pads[i]->hidService == service) return 1;
    return 0;
}

/* The stand-in does no element remapping: every element is its own alias. */
EXPORT int32_t RWController_GetHasRemappedElements(void)
{
    return 0;
}

EXPORT int32_t RWController_TryGetMappedElementAliasForPhysicalInputElementIdentifier(void **controller, uint32_t identifier, uint32_t *alias)
{
    if (!controller || !PadFromHandle(*controller)) return 0;
    *alias = identifier;
    return 1;
}

EXPORT uint32_t RWController_TryGetPhysicalInputElementIdentifiersForElementAlias(void **controller, uint32_t alias, uint32_t *identifiers, uint32_t maxCount)
{
    if (!controller || !PadFromHandle(*controller) || maxCount == 0) return 0;
    identifiers[0] = alias;
    return 1;
}

/* Moves up to maxCount queued events into the buffer, oldest first; returns how many. */
EXPORT uint32_t RWController_GetElementEvents(ControllerElementEvent *buffer, uint32_t maxCount)
{
    pthread_mutex_lock(&lock);
    uint32_t count = eventCount < maxCount ? eventCount : maxCount;
    memcpy(buffer, events + eventHead, count * sizeof(ControllerElementEvent));
    eventHead += count;
    eventCount -= count;
    if (eventCount == 0) eventHead = 0;
    pthread_mutex_unlock(&lock);
    return count;
}

EXPORT ElementInfo RWControllerElement_GetStaticProperties(void *element)
{
    ElementInfo info;
    if (element) return ((Element *)element)->info;
    memset(&info, 0, sizeof(info));
    return info;
}

EXPORT int32_t RWControllerElement_GetDynamicProperties(void *element, ElementNames *properties)
{
    if (!element) return 0;
    *properties = ((Element *)element)->names;
    return 1;
}

EXPORT void RWController_ReinitializeMotors(void)
{
    for (uint32_t i = 0; i < padCount; i++)
        if (!pads[i]->removed) RWController_InitializeMotors(pads[i]);
}

EXPORT int32_t RWController_GetMotorsMuted(void)
{
    return motorsMuted;
}

EXPORT void RWController_SetMotorsMuted(int32_t muted)
{
    motorsMuted = muted != 0;
}

EXPORT TouchPadStaticProperties RWTouchPad_GetStaticProperties(void *touchPad)
{
    TouchPadStaticProperties properties = { 0 };
    return touchPad ? ((TouchPad *)touchPad)->properties : properties;
}

EXPORT RgbColor RWDeviceLight_GetColor(void *deviceLight)
{
    RgbColor color = { 0, 0, 0 };
    return deviceLight ? ((Light *)deviceLight)->color : color;
}

EXPORT void RWDeviceLight_SetColor(void *deviceLight, RgbColor color)
{
    if (deviceLight) ((Light *)deviceLight)->color = color;
}

EXPORT int32_t RWMotion_GetSensorsRequireManualActivation(void *motion) { return motion ? ((Motion *)motion)->requiresManualActivation : 0; }
EXPORT int32_t RWMotion_GetSensorsActive(void *motion) { return motion ? ((Motion *)motion)->sensorsActive : 0; }
EXPORT void RWMotion_SetSensorsActive(void *motion, int32_t active) { if (motion) ((Motion *)motion)->sensorsActive = active != 0; }
EXPORT int32_t RWMotion_GetHasGravityAndUserAcceleration(void *motion) { return motion ? ((Motion *)motion)->hasGravityAndUserAcceleration : 0; }
EXPORT int32_t RWMotion_GetHasAttitude(void *motion) { return motion ? ((Motion *)motion)->hasAttitude : 0; }
EXPORT int32_t RWMotion_GetHasRotationRate(void *motion) { return motion ? ((Motion *)motion)->hasRotationRate : 0; }

static const Motion noMotion;
#define MOTION(m) ((m) ? (Motion *)(m) : (Motion *)&noMotion)
EXPORT MotionVector RWMotion_GetGravity(void *motion) { return MOTION(motion)->gravity; }
EXPORT MotionVector RWMotion_GetUserAcceleration(void *motion) { return MOTION(motion)->userAcceleration; }
EXPORT MotionVector RWMotion_GetAcceleration(void *motion) { return MOTION(motion)->acceleration; }
EXPORT MotionQuaternion RWMotion_GetAttitude(void *motion) { return MOTION(motion)->attitude; }
EXPORT MotionVector RWMotion_GetRotationRate(void *motion) { return MOTION(motion)->rotationRate; }

static TriggerState *ResetTrigger(void *trigger, uint32_t mode)
{
    if (!trigger) return NULL;
    TriggerState *state = &((Trigger *)trigger)->state;
    memset(state, 0, sizeof(*state));
    state->mode = mode;
    return state;
}

EXPORT float RWDualSenseAdaptiveTrigger_GetArmPosition(void *trigger) { return trigger ? ((Trigger *)trigger)->armPosition : 0.0f; }
EXPORT uint32_t RWDualSenseAdaptiveTrigger_GetPositionCount(void *trigger) { return trigger ? TRIGGER_POSITION_COUNT : 0; }
EXPORT int32_t RWDualSenseAdaptiveTrigger_GetStatus(void *trigger) { return trigger ? ((Trigger *)trigger)->status : -1; }
EXPORT uint32_t RWDualSenseAdaptiveTrigger_GetMode(void *trigger) { return trigger ? ((Trigger *)trigger)->state.mode : 0; }

EXPORT void RWDualSenseAdaptiveTrigger_SetModeOff(void *trigger)
{
    ResetTrigger(trigger, 0);
}

EXPORT void RWDualSenseAdaptiveTrigger_SetModeFeedback(void *trigger, float startPosition, float resistiveStrength)
{
    TriggerState *state = ResetTrigger(trigger, 1);
    if (!state) return;
    state->startPosition = startPosition;
    state->startStrength = resistiveStrength;
}

EXPORT void RWDualSenseAdaptiveTrigger_SetModeMultiplePositionFeedback(void *trigger, const float *resistiveStrengths)
{
    TriggerState *state = ResetTrigger(trigger, 1);
    if (!state) return;
    state->multiplePositions = 1;
    memcpy(state->positions, resistiveStrengths, sizeof(state->positions));
}

EXPORT void RWDualSenseAdaptiveTrigger_SetModeWeapon(void *trigger, float startPosition, float endPosition, float resistiveStrength)
{
    TriggerState *state = ResetTrigger(trigger, 2);
    if (!state) return;
    state->startPosition = startPosition;
    state->endPosition = endPosition;
    state->startStrength = resistiveStrength;
}

EXPORT void RWDualSenseAdaptiveTrigger_SetModeVibration(void *trigger, float startPosition, float amplitude, float frequency)
{
    TriggerState *state = ResetTrigger(trigger, 3);
    if (!state) return;
    state->startPosition = startPosition;
    state->amplitude = amplitude;
    state->frequency = frequency;
}

EXPORT void RWDualSenseAdaptiveTrigger_SetModeMultiplePositionVibration(void *trigger, const float *amplitudes, float frequency)
{
    TriggerState *state = ResetTrigger(trigger, 3);
    if (!state) return;
    state->multiplePositions = 1;
    memcpy(state->positions, amplitudes, sizeof(state->positions));
    state->frequency = frequency;
}

EXPORT void RWDualSenseAdaptiveTrigger_SetModeSlopeFeedback(void *trigger, float startPosition, float endPosition, float startStrength, float endStrength)
{
    TriggerState *state = ResetTrigger(trigger, 4);
    if (!state) return;
    state->startPosition = startPosition;
    state->endPosition = endPosition;
    state->startStrength = startStrength;
    state->endStrength = endStrength;
}

/* ---- control calls (wrapped in VirtualGameController.cs) ---- */

/* Plugs in a virtual pad; it is reported to the connect callback at the next Update. Returns its controller id (0 when full). */
EXPORT uint32_t RWStub_AddController(const PadDescriptor *d, const char *productName, const char *productCategory)
{
    pthread_mutex_lock(&lock);
    if (padCount == MAX_PADS || d->touchpadCount > MAX_TOUCHPADS) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    Pad *pad = calloc(1, sizeof(Pad));
    ControllerInfo *info = &pad->info;
    info->controllerId = padCount + 1;
    info->primaryProfileType = d->primaryProfileType;
    info->supportedProfileTypes = d->supportedProfileTypes;
    info->profileSubType = d->profileSubType;
    info->capabilities = (d->motorCount ? CAP_HAPTICS : 0) | (d->hasMotion ? CAP_MOTION : 0) | (d->hasLight ? CAP_LIGHTS : 0) | (d->hasBattery ? CAP_BATTERY : 0);
    info->supportedMotors = d->supportedMotors;
    info->motionCount = d->hasMotion ? 1 : 0;
    info->touchpadCount = d->touchpadCount;
    info->motorCount = d->motorCount;
    info->hasDualSenseAdaptiveTriggers = d->hasDualSenseAdaptiveTriggers != 0;
    memcpy(info->supportedElements, d->supportedElements, sizeof(info->supportedElements));
    CopyName(info->productName, productName);
    CopyName(info->productCategory, productCategory);
    uint32_t typeCounts[4] = { 0, 0, 0, 0 };
    for (uint32_t o = 0; o < ELEMENT_ORDER_COUNT; o++) {
        for (uint32_t s = 0; s < SUPPORTED_ELEMENT_COUNT; s++) {
            if (d->supportedElements[s] != elementOrder[o]) continue;
            Element *element = &pad->elements[pad->elementCount++];
            element->info.identifier = elementOrder[o];
            element->info.elementType = (uint32_t)ElementTypeOf(elementOrder[o]);
            element->info.index = typeCounts[element->info.elementType]++;
            break;
        }
    }
    info->buttonCount = typeCounts[TYPE_BUTTON];
    info->axisCount = typeCounts[TYPE_AXIS];
    info->stickCount = typeCounts[TYPE_STICK];
    info->dpadCount = typeCounts[TYPE_DPAD];
    pad->status.gcControllerPlayerIndex = d->playerIndex;
    pad->hidService = d->hidService;
    pad->motion.requiresManualActivation = d->motionRequiresManualActivation != 0;
    pad->motion.hasGravityAndUserAcceleration = d->motionHasGravityAndUserAcceleration != 0;
    pad->motion.hasAttitude = d->motionHasAttitude != 0;
    pad->motion.hasRotationRate = d->motionHasRotationRate != 0;
    for (uint32_t i = 0; i < d->touchpadCount; i++) pad->touchpads[i].properties.flags = (uint8_t)d->touchpadMaxTouches;
    pad->triggers[0].status = pad->triggers[1].status = -1;
    pads[padCount++] = pad;
    pthread_mutex_unlock(&lock);
    return info->controllerId;
}

/* Unplugs a pad; it is reported to the disconnect callback at the next Update. Its state stays readable. */
EXPORT int32_t RWStub_RemoveController(uint32_t id)
{
    pthread_mutex_lock(&lock);
    Pad *pad = LivePadFromId(id);
    if (pad) pad->removed = 1;
    pthread_mutex_unlock(&lock);
    return pad != NULL;
}

/* The handle the callbacks and the RWController_* calls use. */
EXPORT void *RWStub_GetControllerHandle(uint32_t id)
{
    return PadFromId(id);
}

EXPORT void *RWStub_GetGCControllerPointer(uint32_t id)
{
    Pad *pad = PadFromId(id);
    return pad ? &pad->gcController : NULL;
}

/* Queues a button event (ButtonValue) or, for LeftStickX..RightStickY, an axis event; ElementIndex is the
   element's index within its type. Returns 0 for an identifier the pad does not support. */
EXPORT int32_t RWStub_QueueElementEvent(uint32_t id, uint32_t identifier, float value, int32_t pressed, double timestamp)
{
    ControllerElementEvent ev;
    int queued = 0;
    pthread_mutex_lock(&lock);
    Element *element = ElementOf(LivePadFromId(id), identifier);
    if (element && (element->info.elementType == TYPE_BUTTON || (identifier >= 16 && identifier <= 19))) {
        memset(&ev, 0, sizeof(ev));
        ev.controllerId = id;
        ev.elementIndex = element->info.index;
        ev.timestamp = timestamp;
        if (element->info.elementType == TYPE_BUTTON) {
            ev.eventType = EVENT_BUTTON_VALUE;
            ev.data.button.floatValue = value;
            ev.data.button.boolValue = pressed != 0;
        } else {
            ev.eventType = EVENT_AXIS;
            ev.data.axis.value = value;
        }
        queued = QueueEvent(&ev);
    }
    pthread_mutex_unlock(&lock);
    return queued;
}

/* Queues a motion event (motion element 0) and makes its values the ones RWMotion_Get* return. */
EXPORT int32_t RWStub_QueueMotionEvent(uint32_t id, const MotionSample *sample, double timestamp)
{
    ControllerElementEvent ev;
    int queued = 0;
    pthread_mutex_lock(&lock);
    Pad *pad = LivePadFromId(id);
    if (pad && pad->info.motionCount > 0) {
        Motion *m = &pad->motion;
        m->acceleration = (MotionVector){ sample->accelerationX, sample->accelerationY, sample->accelerationZ };
        m->userAcceleration = (MotionVector){ sample->userAccelerationX, sample->userAccelerationY, sample->userAccelerationZ };
        m->gravity = (MotionVector){ sample->gravityX, sample->gravityY, sample->gravityZ };
        m->attitude = (MotionQuaternion){ sample->attitudeX, sample->attitudeY, sample->attitudeZ, sample->attitudeW };
        m->rotationRate = (MotionVector){ sample->rotationRateX, sample->rotationRateY, sample->rotationRateZ };
        memset(&ev, 0, sizeof(ev));
        ev.controllerId = id;
        ev.eventType = EVENT_MOTION;
        ev.elementIndex = 0;
        ev.timestamp = timestamp;
        ev.data.motion = *sample;
        queued = QueueEvent(&ev);
    }
    pthread_mutex_unlock(&lock);
    return queued;
}

/* Queues a touch event on touchpad touchpadIndex (x, y in -1..1; 0,0 is a lift). */
EXPORT int32_t RWStub_QueueTouchEvent(uint32_t id, uint32_t touchpadIndex, uint8_t touchId, float x, float y, double timestamp)
{
    ControllerElementEvent ev;
    int queued = 0;
    pthread_mutex_lock(&lock);
    Pad *pad = LivePadFromId(id);
    if (pad && touchpadIndex < pad->info.touchpadCount) {
        memset(&ev, 0, sizeof(ev));
        ev.controllerId = id;
        ev.eventType = EVENT_TOUCHPAD;
        ev.elementIndex = touchpadIndex;
        ev.timestamp = timestamp;
        ev.data.touchpad.touchId = touchId;
        ev.data.touchpad.x = x;
        ev.data.touchpad.y = y;
        queued = QueueEvent(&ev);
    }
    pthread_mutex_unlock(&lock);
    return queued;
}

/* Sets an element's names; a null unmapped name takes the mapped one. */
EXPORT int32_t RWStub_SetElementNames(uint32_t id, uint32_t identifier, const char *localizedName, const char *sfSymbolsName, const char *unmappedLocalizedName, const char *unmappedSfSymbolsName)
{
    Element *element = ElementOf(PadFromId(id), identifier);
    if (!element) return 0;
    CopyName(element->names.localizedName, localizedName);
    CopyName(element->names.sfSymbolsName, sfSymbolsName);
    CopyName(element->info.unmappedLocalizedName, unmappedLocalizedName ? unmappedLocalizedName : localizedName);
    CopyName(element->info.unmappedSfSymbolsName, unmappedSfSymbolsName ? unmappedSfSymbolsName : sfSymbolsName);
    return 1;
}

EXPORT void RWStub_SetPlayerIndex(uint32_t id, int32_t playerIndex)
{
    Pad *pad = PadFromId(id);
    if (pad) pad->status.gcControllerPlayerIndex = playerIndex;
}

EXPORT int32_t RWStub_GetPlayerIndex(uint32_t id)
{
    Pad *pad = PadFromId(id);
    return pad ? pad->status.gcControllerPlayerIndex : -1;
}

EXPORT void RWStub_SetBattery(uint32_t id, uint32_t state, float level)
{
    Pad *pad = PadFromId(id);
    if (!pad) return;
    pad->status.battery.state = state;
    pad->status.battery.level = level;
}

EXPORT float RWStub_GetVibration(uint32_t id, uint32_t motorLocation)
{
    MotorState *motor = MotorOf(PadFromId(id), motorLocation);
    return motor ? motor->level : 0.0f;
}

EXPORT float RWStub_GetVibrationDuration(uint32_t id, uint32_t motorLocation)
{
    MotorState *motor = MotorOf(PadFromId(id), motorLocation);
    return motor ? motor->duration : 0.0f;
}

EXPORT int32_t RWStub_GetMotorsMuted(void)
{
    return motorsMuted;
}

EXPORT RgbColor RWStub_GetLightColor(uint32_t id)
{
    Pad *pad = PadFromId(id);
    return RWDeviceLight_GetColor(pad ? &pad->light : NULL);
}

EXPORT int32_t RWStub_GetSensorsActive(uint32_t id)
{
    Pad *pad = PadFromId(id);
    return pad ? pad->motion.sensorsActive : 0;
}

EXPORT int32_t RWStub_GetTriggerState(uint32_t id, uint32_t triggerType, TriggerState *state)
{
    Pad *pad = PadFromId(id);
    if (!pad || triggerType > 1) return 0;
    *state = pad->triggers[triggerType].state;
    return 1;
}

/* What the pad reports back for a trigger (RWDualSenseAdaptiveTriggerStatus, arm position). */
EXPORT void RWStub_SetTriggerStatus(uint32_t id, uint32_t triggerType, int32_t status, float armPosition)
{
    Pad *pad = PadFromId(id);
    if (!pad || triggerType > 1) return;
    pad->triggers[triggerType].status = status;
    pad->triggers[triggerType].armPosition = armPosition;
}

/* Makes the next Initialize calls fail (the GameController back end cannot start). */
EXPORT void RWStub_SetInitializeFails(int32_t fails)
{
    initializeFails = fails != 0;
}

EXPORT int32_t RWStub_IsInitialized(void)
{
    return initialized;
}

EXPORT uint32_t RWStub_GetQueuedEventCount(void)
{
    return eventCount;
}
