/*
 * Stand-in for the device's native driver MDASK_Lib.dll and for the networked four-channel
 * data-acquisition device behind it, neither of which can be had here. Built with gcc into
 * libMDASK_Lib.so beside the assemblies that load it (Mono maps MDASK_Lib.dll to that name).
 *
 * Two simulated cards on this machine: "localhost" (127.0.0.1) and "sim-mcm204-2" (127.0.0.2).
 * Physical AI channel c carries v = 0.25*(c+1)*sin(2*pi*10*n/rate) volts, n counted from the
 * trigger; samples are paced by the clock at the sample rate. The four DIO lines hold what was
 * last written to them. Only the functions that the C# code calls are here.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define ErrorUnknownHostName (-1)
#define ErrorCardNotRegistered (-4)
#define ErrorInvalidAdRange (-7)
#define ErrorChanGainQueueTooLarge (-328)
#define ErrorAIChannelIdxOutofRange (-11004)
#define ErrorDILineIdxOutofRange (-11006)
#define ErrorDOLineIdxOutofRange (-11007)

#define AD_B_10_V 1
#define AD_B_1_25_V 4
#define NUM_CARDS 2
#define NO_TRIGGER (-1L)

#pragma pack(push, 1)
typedef struct
{
    uint16_t moduleType;
    uint16_t deviceID;
    uint16_t cardID;
    char ip[32];
    char mac[32];
    char hostName[32];
} McmDaqDevice;
#pragma pack(pop)

static const char *const hostNames[NUM_CARDS] = {"localhost", "sim-mcm204-2"};
static const char *const ips[NUM_CARDS] = {"127.0.0.1", "127.0.0.2"};
static const char *const macs[NUM_CARDS] = {"00:1c:cc:20:40:01", "00:1c:cc:20:40:02"};

typedef struct
{
    int registered;
    uint16_t chanCfg[4];
    int dblBuffer;
    uint16_t trigCtrl;
    double trigLevel;
    /* acquisition */
    int running;
    int stopped;
    uint16_t numChans;
    uint16_t chans[4];
    uint16_t ranges[4];
    int32_t *buffer;
    uint32_t readCount;
    double rate;
    double startTime;
    long trigger;   /* index of the first sample, NO_TRIGGER when the level is never crossed */
    long delivered; /* samples per channel handed to the caller */
    uint32_t dio[4];
} Card;

static Card cards[NUM_CARDS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static double voltage(int channel, long n, double rate)
{
    return 0.25 * (channel + 1) * sin(2 * M_PI * 10 * n / rate);
}

/* Samples per channel that the clock has produced since the trigger. */
static long produced(const Card *card)
{
    if (card->trigger == NO_TRIGGER)
    {
        return 0;
    }
    long n = (long)((now() - card->startTime) * card->rate) - card->trigger;
    return n < 0 ? 0 : n;
}

/* The first n >= 1 where the trigger channel crosses the level; one period is enough to look at. */
static long findTrigger(const Card *card)
{
    int source = card->trigCtrl & 0x0f;
    if (source < 1 || source > 4)
    {
        return 0;
    }
    int falling = card->trigCtrl & 0x10;
    double level = card->trigLevel;
    long period = (long)(card->rate / 10) + 1;
    for (long n = 1; n <= period; n++)
    {
        double before = voltage(source - 1, n - 1, card->rate);
        double v = voltage(source - 1, n, card->rate);
        if (falling ? (before > level && level >= v) : (before < level && level <= v))
        {
            return n;
        }
    }
    return NO_TRIGGER;
}

/* Writes count samples per channel from sample index first, interleaved in the order of chans. */
static void fill(const Card *card, int32_t *buffer, long first, uint32_t count)
{
    const double full = 16777216.0; /* 2^24 */
    for (uint32_t i = 0; i < count; i++)
    {
        for (int k = 0; k < card->numChans; k++)
        {
            double span = card->ranges[k] == AD_B_10_V ? 20.0 : 2.5;
            double code = round(voltage(card->chans[k], card->trigger + first + i, card->rate) / span * full);
            if (code > full / 2 - 1)
            {
                code = full / 2 - 1;
            }
            if (code < -full / 2)
            {
                code = -full / 2;
            }
            buffer[i * card->numChans + k] = (int32_t)code;
        }
    }
}

static Card *registered(uint16_t cardNumber)
{
    return cardNumber < NUM_CARDS && cards[cardNumber].registered ? &cards[cardNumber] : NULL;
}

/* Every exported call takes the lock, gets the registered card, or answers ErrorCardNotRegistered. */
#define WITH_CARD(cardNumber)                     \
    pthread_mutex_lock(&lock);                    \
    Card *card = registered(cardNumber);          \
    if (card == NULL)                             \
    {                                             \
        pthread_mutex_unlock(&lock);              \
        return ErrorCardNotRegistered;            \
    }

#define DONE(status)                 \
    pthread_mutex_unlock(&lock);     \
    return (status)

short MCM_Device_Scan(uint16_t *moduleNum, McmDaqDevice *availableModules)
{
    for (uint16_t i = 0; i < NUM_CARDS; i++)
    {
        McmDaqDevice *device = &availableModules[i];
        memset(device, 0, sizeof(*device));
        device->moduleType = 0xcc;
        device->deviceID = i;
        device->cardID = i;
        strncpy(device->ip, ips[i], sizeof(device->ip) - 1);
        strncpy(device->mac, macs[i], sizeof(device->mac) - 1);
        strncpy(device->hostName, hostNames[i], sizeof(device->hostName) - 1);
    }
    *moduleNum = NUM_CARDS;
    return 0;
}

short MCM_Register_Card(const char *hostName)
{
    for (short i = 0; i < NUM_CARDS; i++)
    {
        if (strcmp(hostName, hostNames[i]) == 0)
        {
            pthread_mutex_lock(&lock);
            cards[i].registered = 1;
            pthread_mutex_unlock(&lock);
            return i;
        }
    }
    return ErrorUnknownHostName;
}

short MCM_Release_Card(uint16_t cardNumber)
{
    WITH_CARD(cardNumber);
    memset(card, 0, sizeof(*card));
    DONE(0);
}

short MCM_AI_204_Chan_Config(uint16_t cardNumber, uint16_t cfg1, uint16_t cfg2, uint16_t cfg3, uint16_t cfg4)
{
    WITH_CARD(cardNumber);
    card->chanCfg[0] = cfg1;
    card->chanCfg[1] = cfg2;
    card->chanCfg[2] = cfg3;
    card->chanCfg[3] = cfg4;
    DONE(0);
}

short MCM_AI_Trig_Config(uint16_t cardNumber, uint16_t convSrc, uint16_t trigMode, uint16_t trigCtrl,
                         uint32_t reTrigCnt, uint32_t dly1Cnt, uint32_t dly2Cnt, double trgLevel)
{
    WITH_CARD(cardNumber);
    card->trigCtrl = trigCtrl;
    card->trigLevel = trgLevel;
    DONE(0);
}

short MCM_AI_AsyncDblBufferMode(uint16_t cardNumber, int enable)
{
    WITH_CARD(cardNumber);
    card->dblBuffer = enable != 0;
    DONE(0);
}

short MCM_AI_ContReadMultiChannels(uint16_t cardNumber, uint16_t numChans, const uint16_t *chans,
                                   const uint16_t *adRanges, int32_t *buffer, uint32_t readCount,
                                   double sampleRate, uint16_t syncMode)
{
    WITH_CARD(cardNumber);
    if (numChans < 1 || numChans > 4)
    {
        DONE(ErrorChanGainQueueTooLarge);
    }
    for (int k = 0; k < numChans; k++)
    {
        if (chans[k] > 3)
        {
            DONE(ErrorAIChannelIdxOutofRange);
        }
        if (adRanges[k] != AD_B_10_V && adRanges[k] != AD_B_1_25_V)
        {
            DONE(ErrorInvalidAdRange);
        }
        card->chans[k] = chans[k];
        card->ranges[k] = adRanges[k];
    }
    card->numChans = numChans;
    card->buffer = buffer;
    card->readCount = readCount;
    card->rate = sampleRate;
    card->trigger = findTrigger(card);
    card->delivered = 0;
    card->stopped = 0;
    card->running = 1;
    card->startTime = now();
    DONE(0);
}

short MCM_AI_AsyncDblBufferHalfReady(uint16_t cardNumber, int *halfReady, int *stopFlag)
{
    WITH_CARD(cardNumber);
    *halfReady = card->running && produced(card) - card->delivered >= (long)card->readCount;
    *stopFlag = 0;
    DONE(0);
}

short MCM_AI_AsyncDblBufferTransfer(uint16_t cardNumber, int32_t *buffer)
{
    WITH_CARD(cardNumber);
    if (card->running)
    {
        fill(card, buffer, card->delivered, card->readCount);
        card->delivered += card->readCount;
    }
    DONE(0);
}

short MCM_AI_AsyncCheck(uint16_t cardNumber, int *stopped, uint32_t *accessCnt)
{
    WITH_CARD(cardNumber);
    if (card->running && !card->stopped && produced(card) >= (long)card->readCount)
    {
        fill(card, card->buffer, 0, card->readCount);
        card->delivered = card->readCount;
        card->stopped = 1;
    }
    *stopped = card->stopped;
    *accessCnt = (uint32_t)(card->delivered * card->numChans);
    DONE(0);
}

short MCM_AI_AsyncClear(uint16_t cardNumber, uint32_t *accessCnt)
{
    WITH_CARD(cardNumber);
    *accessCnt = card->running ? (uint32_t)(card->delivered * card->numChans) : 0;
    card->running = 0;
    card->stopped = 0;
    card->delivered = 0;
    DONE(0);
}

short MCM_DI_ReadPort(uint16_t cardNumber, uint16_t port, uint32_t *value)
{
    WITH_CARD(cardNumber);
    if (port > 3)
    {
        DONE(ErrorDILineIdxOutofRange);
    }
    *value = card->dio[port];
    DONE(0);
}

short MCM_DO_WritePort(uint16_t cardNumber, uint16_t port, uint32_t value)
{
    WITH_CARD(cardNumber);
    if (port > 3)
    {
        DONE(ErrorDOLineIdxOutofRange);
    }
    card->dio[port] = value;
    DONE(0);
}
