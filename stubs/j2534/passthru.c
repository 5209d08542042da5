/*
 * Stand-in for a Mongoose J2534 cable and its vendor DLL, which this machine lacks.
 * It exports the PassThru functions that ZalmeLia.J2534Probe and Core's MongooseVoltageReader import
 * and simulates one vehicle on the cable. As on a cable, a channel receives only what one of its pass or
 * flow-control filters lets through, and a read that gets fewer messages than asked for ends in ERR_TIMEOUT:
 *   J2534_STUB_VBATT_MV      battery millivolts returned by READ_VBATT (default 12600)
 *   J2534_STUB_VIN           the VIN that the vehicle answers Mode 09 PID 02 with (none when unset)
 *   J2534_STUB_ISO15765_FAIL when 1, connecting on ISO 15765 fails, so the raw CAN fallback runs
 *   J2534_STUB_OPEN_STATUS   when set, PassThruOpen returns this status (for example 14, device in use)
 * Build: gcc -shared -fPIC -o libzalmelia_j2534_stub.so passthru.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define STATUS_NOERROR 0
#define ERR_INVALID_CHANNEL_ID 2
#define ERR_INVALID_PROTOCOL_ID 3
#define ERR_NULL_PARAMETER 4
#define ERR_FAILED 7
#define ERR_TIMEOUT 9
#define ERR_INVALID_MSG 10
#define ERR_EXCEEDED_LIMIT 12
#define ERR_INVALID_IOCTL_ID 15
#define ERR_BUFFER_EMPTY 16
#define ERR_INVALID_DEVICE_ID 26

#define PROTOCOL_CAN 5
#define PROTOCOL_ISO15765 6
#define PASS_FILTER 1
#define FLOW_CONTROL_FILTER 3
#define IOCTL_READ_VBATT 3
#define IOCTL_CLEAR_TX_BUFFER 7
#define IOCTL_CLEAR_RX_BUFFER 8

#define DEVICE_ID 1
#define MAX_CHANNELS 4
#define QUEUE_SIZE 32
#define MAX_FILTERS 10

typedef struct {
    uint32_t ProtocolID;
    uint32_t RxStatus;
    uint32_t TxFlags;
    uint32_t Timestamp;
    uint32_t DataSize;
    uint32_t ExtraDataIndex;
    uint8_t Data[4128];
} PASSTHRU_MSG;

typedef struct {
    int open;
    uint32_t protocol;
    PASSTHRU_MSG queue[QUEUE_SIZE];
    int count;
    uint8_t pending[64]; /* raw CAN: consecutive frames held until the flow-control frame */
    int pendingFrames;
    uint8_t filterMask[MAX_FILTERS][4];
    uint8_t filterPattern[MAX_FILTERS][4];
    int filterCount;
} Channel;

static int deviceOpen;
static Channel channels[MAX_CHANNELS + 1];
static char lastError[256] = "";

static int fail(int status, const char *text)
{
    snprintf(lastError, sizeof lastError, "%s", text);
    return status;
}

static Channel *channelOf(uint32_t id)
{
    return id >= 1 && id <= MAX_CHANNELS && channels[id].open ? &channels[id] : NULL;
}

/* A received CAN ID gets through when it matches the pattern of one filter under that filter's mask. */
static int passesFilter(const Channel *channel, uint32_t canId)
{
    uint8_t id[4] = {(uint8_t)(canId >> 24), (uint8_t)(canId >> 16), (uint8_t)(canId >> 8), (uint8_t)canId};
    for (int f = 0; f < channel->filterCount; f++)
    {
        int i = 0;
        while (i < 4 && (id[i] & channel->filterMask[f][i]) == (channel->filterPattern[f][i] & channel->filterMask[f][i])) i++;
        if (i == 4) return 1;
    }
    return 0;
}

static void enqueue(Channel *channel, uint32_t canId, const uint8_t *payload, uint32_t length)
{
    if (channel->count >= QUEUE_SIZE || !passesFilter(channel, canId)) return;
    PASSTHRU_MSG *msg = &channel->queue[channel->count++];
    memset(msg, 0, sizeof *msg);
    msg->ProtocolID = channel->protocol;
    msg->Data[0] = (uint8_t)(canId >> 24);
    msg->Data[1] = (uint8_t)(canId >> 16);
    msg->Data[2] = (uint8_t)(canId >> 8);
    msg->Data[3] = (uint8_t)canId;
    memcpy(msg->Data + 4, payload, length);
    msg->DataSize = 4 + length;
}

/* The Mode 09 PID 02 reply: 49 02 01 and the VIN; 0 when the vehicle has no VIN set. */
static uint32_t vinReply(uint8_t *reply)
{
    const char *vin = getenv("J2534_STUB_VIN");
    if (vin == NULL || *vin == '\0') return 0;
    size_t length = strlen(vin) > 40 ? 40 : strlen(vin);
    reply[0] = 0x49;
    reply[1] = 0x02;
    reply[2] = 0x01;
    memcpy(reply + 3, vin, length);
    return (uint32_t)(3 + length);
}

static void handleIso15765(Channel *channel, const PASSTHRU_MSG *msg)
{
    uint8_t reply[64];
    uint32_t length;
    if (msg->DataSize >= 6 && msg->Data[4] == 0x09 && msg->Data[5] == 0x02 && (length = vinReply(reply)) > 0)
        enqueue(channel, 0x7E8, reply, length);
}

static void handleRawCan(Channel *channel, const PASSTHRU_MSG *msg)
{
    if (msg->DataSize < 12) return;
    uint32_t canId = ((uint32_t)msg->Data[0] << 24) | ((uint32_t)msg->Data[1] << 16) | ((uint32_t)msg->Data[2] << 8) | msg->Data[3];
    const uint8_t *frame = msg->Data + 4;
    uint8_t reply[64];
    uint32_t length;

    if (canId == 0x7DF && frame[0] == 0x02 && frame[1] == 0x09 && frame[2] == 0x02 && (length = vinReply(reply)) > 0)
    {
        uint8_t out[8] = {0};
        if (length <= 7)
        {
            out[0] = (uint8_t)length;
            memcpy(out + 1, reply, length);
            enqueue(channel, 0x7E8, out, 8);
            return;
        }

        out[0] = (uint8_t)(0x10 | ((length >> 8) & 0x0F));
        out[1] = (uint8_t)length;
        memcpy(out + 2, reply, 6);
        enqueue(channel, 0x7E8, out, 8);
        /* The rest waits in pending until the tester's flow control on 0x7E0 arrives. */
        memset(channel->pending, 0, sizeof channel->pending);
        memcpy(channel->pending, reply + 6, length - 6);
        channel->pendingFrames = (int)((length - 6 + 7 - 1) / 7);
        return;
    }

    if (canId == 0x7E0 && (frame[0] & 0xF0) == 0x30 && channel->pendingFrames > 0)
    {
        for (int i = 0; i < channel->pendingFrames; i++)
        {
            uint8_t out[8] = {0};
            out[0] = (uint8_t)(0x20 | ((i + 1) & 0x0F));
            memcpy(out + 1, channel->pending + i * 7, 7);
            enqueue(channel, 0x7E8, out, 8);
        }
        channel->pendingFrames = 0;
    }
}

int PassThruOpen(void *name, uint32_t *deviceId)
{
    (void)name;
    if (deviceId == NULL) return fail(ERR_NULL_PARAMETER, "Device id pointer is null.");
    const char *status = getenv("J2534_STUB_OPEN_STATUS");
    if (status != NULL && atoi(status) != 0) return fail(atoi(status), "The stand-in device refused the open.");
    deviceOpen = 1;
    *deviceId = DEVICE_ID;
    return STATUS_NOERROR;
}

int PassThruClose(uint32_t deviceId)
{
    if (!deviceOpen || deviceId != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "Device is not open.");
    deviceOpen = 0;
    memset(channels, 0, sizeof channels);
    return STATUS_NOERROR;
}

int PassThruReadVersion(uint32_t deviceId, char *firmware, char *dll, char *api)
{
    if (!deviceOpen || deviceId != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "Device is not open.");
    if (firmware == NULL || dll == NULL || api == NULL) return fail(ERR_NULL_PARAMETER, "Version buffer is null.");
    strcpy(firmware, "STUB 1.0");
    strcpy(dll, "stubs/j2534 1.0");
    strcpy(api, "04.04");
    return STATUS_NOERROR;
}

int PassThruIoctl(uint32_t id, uint32_t ioctlId, void *input, void *output)
{
    (void)input;
    if (ioctlId == IOCTL_READ_VBATT)
    {
        if (!deviceOpen || id != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "Device is not open.");
        if (output == NULL) return fail(ERR_NULL_PARAMETER, "READ_VBATT output is null.");
        const char *millivolts = getenv("J2534_STUB_VBATT_MV");
        *(uint32_t *)output = millivolts != NULL ? (uint32_t)strtoul(millivolts, NULL, 10) : 12600u;
        return STATUS_NOERROR;
    }

    Channel *channel = channelOf(id);
    if (ioctlId == IOCTL_CLEAR_TX_BUFFER || ioctlId == IOCTL_CLEAR_RX_BUFFER)
    {
        if (channel == NULL) return fail(ERR_INVALID_CHANNEL_ID, "Channel is not connected.");
        if (ioctlId == IOCTL_CLEAR_RX_BUFFER) channel->count = 0;
        return STATUS_NOERROR;
    }

    return fail(ERR_INVALID_IOCTL_ID, "Unsupported ioctl.");
}

int PassThruConnect(uint32_t deviceId, uint32_t protocolId, uint32_t flags, uint32_t baudRate, uint32_t *channelId)
{
    (void)flags;
    (void)baudRate;
    if (!deviceOpen || deviceId != DEVICE_ID) return fail(ERR_INVALID_DEVICE_ID, "Device is not open.");
    if (channelId == NULL) return fail(ERR_NULL_PARAMETER, "Channel id pointer is null.");
    if (protocolId != PROTOCOL_CAN && protocolId != PROTOCOL_ISO15765) return fail(ERR_INVALID_PROTOCOL_ID, "Unsupported protocol.");
    const char *isoFail = getenv("J2534_STUB_ISO15765_FAIL");
    if (protocolId == PROTOCOL_ISO15765 && isoFail != NULL && strcmp(isoFail, "1") == 0)
        return fail(ERR_FAILED, "ISO 15765 is not available on this vehicle.");

    for (uint32_t id = 1; id <= MAX_CHANNELS; id++)
    {
        if (channels[id].open) continue;
        memset(&channels[id], 0, sizeof channels[id]);
        channels[id].open = 1;
        channels[id].protocol = protocolId;
        *channelId = id;
        return STATUS_NOERROR;
    }

    return fail(ERR_FAILED, "No free channel.");
}

int PassThruDisconnect(uint32_t channelId)
{
    Channel *channel = channelOf(channelId);
    if (channel == NULL) return fail(ERR_INVALID_CHANNEL_ID, "Channel is not connected.");
    channel->open = 0;
    return STATUS_NOERROR;
}

int PassThruStartMsgFilter(uint32_t channelId, uint32_t filterType, const PASSTHRU_MSG *mask, const PASSTHRU_MSG *pattern,
    const PASSTHRU_MSG *flowControl, uint32_t *filterId)
{
    Channel *channel = channelOf(channelId);
    if (channel == NULL) return fail(ERR_INVALID_CHANNEL_ID, "Channel is not connected.");
    if (mask == NULL || pattern == NULL || filterId == NULL) return fail(ERR_NULL_PARAMETER, "Filter pointer is null.");
    if (filterType == FLOW_CONTROL_FILTER && (channel->protocol != PROTOCOL_ISO15765 || flowControl == NULL))
        return fail(ERR_INVALID_MSG, "A flow control filter needs an ISO 15765 channel and a flow control message.");
    if (filterType != PASS_FILTER && filterType != FLOW_CONTROL_FILTER) return fail(ERR_FAILED, "Unsupported filter type.");
    if (mask->DataSize < 4 || pattern->DataSize < 4) return fail(ERR_INVALID_MSG, "Filter messages need a 4-byte CAN ID.");
    if (channel->filterCount >= MAX_FILTERS) return fail(ERR_EXCEEDED_LIMIT, "No free filter.");
    memcpy(channel->filterMask[channel->filterCount], mask->Data, 4);
    memcpy(channel->filterPattern[channel->filterCount], pattern->Data, 4);
    *filterId = (uint32_t)++channel->filterCount;
    return STATUS_NOERROR;
}

int PassThruWriteMsgs(uint32_t channelId, PASSTHRU_MSG *messages, uint32_t *count, uint32_t timeout)
{
    (void)timeout;
    Channel *channel = channelOf(channelId);
    if (channel == NULL) return fail(ERR_INVALID_CHANNEL_ID, "Channel is not connected.");
    if (messages == NULL || count == NULL) return fail(ERR_NULL_PARAMETER, "Message pointer is null.");
    for (uint32_t i = 0; i < *count; i++)
    {
        if (messages[i].DataSize < 4 || messages[i].DataSize > sizeof messages[i].Data) return fail(ERR_INVALID_MSG, "Message size is invalid.");
        if (channel->protocol == PROTOCOL_ISO15765) handleIso15765(channel, &messages[i]);
        else handleRawCan(channel, &messages[i]);
    }

    return STATUS_NOERROR;
}

int PassThruReadMsgs(uint32_t channelId, PASSTHRU_MSG *messages, uint32_t *count, uint32_t timeout)
{
    Channel *channel = channelOf(channelId);
    if (channel == NULL) return fail(ERR_INVALID_CHANNEL_ID, "Channel is not connected.");
    if (messages == NULL || count == NULL) return fail(ERR_NULL_PARAMETER, "Message pointer is null.");
    if (channel->count == 0)
    {
        /* Nothing on the bus: the read waits out its timeout, as a cable does. */
        usleep(timeout * 1000u);
        *count = 0;
        return ERR_BUFFER_EMPTY;
    }

    uint32_t taken = (uint32_t)channel->count < *count ? (uint32_t)channel->count : *count;
    memcpy(messages, channel->queue, taken * sizeof(PASSTHRU_MSG));
    memmove(channel->queue, channel->queue + taken, (channel->count - taken) * sizeof(PASSTHRU_MSG));
    channel->count -= (int)taken;
    if (taken < *count && timeout > 0)
    {
        /* Fewer messages than asked for: the read waits out its timeout and says so. */
        usleep(timeout * 1000u);
        *count = taken;
        return ERR_TIMEOUT;
    }

    *count = taken;
    return STATUS_NOERROR;
}

int PassThruGetLastError(char *description)
{
    if (description == NULL) return ERR_NULL_PARAMETER;
    strcpy(description, lastError);
    return STATUS_NOERROR;
}
