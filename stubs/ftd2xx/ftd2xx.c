/*
 * Stand-in for FTDI's D2XX library (libftd2xx) and the ThumbKing board behind it.
 * Neither the driver nor the board can be had here; this exports the D2XX calls that
 * Wrappers/FtdiWrapper/FTDI2XX.cs imports and simulates the board's channels.
 * The connected channels are the serial numbers listed one a line in the file named by
 * FTD2XX_DEVICES (default: ftd2xx-devices.txt in the current directory), read at each
 * FT_CreateDeviceInfoList and FT_OpenEx.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned int DWORD;
typedef DWORD FT_STATUS;
enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2 };

typedef struct
{
    unsigned char latch[2], direction[2], mode;
    unsigned char queue[65536];
    DWORD queued;
} channel;

static char devices[64][16];
static DWORD deviceCount;

static void read_devices(void)
{
    const char *name = getenv("FTD2XX_DEVICES");
    FILE *file = fopen(name ? name : "ftd2xx-devices.txt", "r");
    char line[256];
    deviceCount = 0;
    while (file && deviceCount < 64 && fgets(line, sizeof line, file))
    {
        if (sscanf(line, "%15s", devices[deviceCount]) == 1)
        {
            deviceCount++;
        }
    }
    if (file)
    {
        fclose(file);
    }
}

/* A pin reads its latch when it is an output, and 1 (pulled up) when it is an input. */
static unsigned char pins(channel *c, int byte)
{
    return (c->latch[byte] & c->direction[byte]) | (unsigned char)~c->direction[byte];
}

static void queue(channel *c, unsigned char value)
{
    if (c->queued < sizeof c->queue)
    {
        c->queue[c->queued++] = value;
    }
}

FT_STATUS FT_CreateDeviceInfoList(DWORD *count)
{
    read_devices();
    *count = deviceCount;
    return FT_OK;
}

FT_STATUS FT_GetDeviceInfoDetail(DWORD index, DWORD *flags, DWORD *type, DWORD *id, DWORD *locId,
                                 char *serialNumber, char *description, void **handle)
{
    if (index >= deviceCount)
    {
        return FT_DEVICE_NOT_FOUND;
    }
    *flags = *type = *id = *locId = 0;
    *handle = NULL;
    strcpy(serialNumber, devices[index]);
    strcpy(description, "ThumbKing");
    return FT_OK;
}

FT_STATUS FT_OpenEx(void *serialNumber, DWORD flags, void **handle)
{
    read_devices();
    for (DWORD i = 0; i < deviceCount; i++)
    {
        if (strcmp(devices[i], (char *)serialNumber) == 0)
        {
            *handle = calloc(1, sizeof(channel));
            return FT_OK;
        }
    }
    return FT_DEVICE_NOT_FOUND;
}

FT_STATUS FT_Close(channel *c)
{
    if (!c)
    {
        return FT_INVALID_HANDLE;
    }
    free(c);
    return FT_OK;
}

FT_STATUS FT_SetBitMode(channel *c, unsigned char mask, unsigned char mode)
{
    if (!c)
    {
        return FT_INVALID_HANDLE;
    }
    if (mode == 0x00)
    {
        memset(c, 0, sizeof *c);
    }
    else if (mode == 0x01)
    {
        c->direction[0] = mask;
    }
    c->mode = mode;
    return FT_OK;
}

FT_STATUS FT_GetBitMode(channel *c, unsigned char *lowPins)
{
    if (!c)
    {
        return FT_INVALID_HANDLE;
    }
    *lowPins = pins(c, 0);
    return FT_OK;
}

FT_STATUS FT_Write(channel *c, unsigned char *buffer, DWORD length, DWORD *written)
{
    if (!c)
    {
        return FT_INVALID_HANDLE;
    }
    for (DWORD i = 0; i < length; i++)
    {
        unsigned char op = buffer[i];
        if (c->mode == 0x01)
        {
            c->latch[0] = op;
            queue(c, pins(c, 0));
        }
        else if (c->mode == 0x02)
        {
            if ((op == 0x80 || op == 0x82) && i + 2 < length)
            {
                c->latch[op == 0x82] = buffer[++i];
                c->direction[op == 0x82] = buffer[++i];
            }
            else if (op == 0x81 || op == 0x83)
            {
                queue(c, pins(c, op == 0x83));
            }
            else if (op != 0x87)
            {
                queue(c, 0xFA);
                queue(c, op);
            }
        }
    }
    *written = length;
    return FT_OK;
}

FT_STATUS FT_Read(channel *c, unsigned char *buffer, DWORD length, DWORD *read)
{
    if (!c)
    {
        return FT_INVALID_HANDLE;
    }
    *read = length < c->queued ? length : c->queued;
    memcpy(buffer, c->queue, *read);
    memmove(c->queue, c->queue + *read, c->queued - *read);
    c->queued -= *read;
    return FT_OK;
}

FT_STATUS FT_Purge(channel *c, DWORD mask)
{
    if (!c)
    {
        return FT_INVALID_HANDLE;
    }
    if (mask & 1)
    {
        c->queued = 0;
    }
    return FT_OK;
}
