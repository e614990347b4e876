/*
 * terradfu stand-in: libterradfu.so, which Mono loads for [DllImport("terradfu.dll")] from the
 * folder of BioUpdate.exe. It replaces TI's USB DFU library (terradfu.dll / lmdfu) and the
 * Texas incubator's boot loader behind it, with the nine LMDFU functions TexasDFU imports.
 * A device in DFU mode is a file <state>/<name>.dfu holding "VID PID" (decimal); the Texas
 * incubator stand-in (incubator.py) writes it after FIRMWARE DOWNLOAD (or at start with --dfu)
 * and leaves DFU when a close with reset removes it. <state> is $TEXAS_STATE, else
 * /tmp/texas-state. The device's flash is <state>/<name>.flash: the bytes from the application
 * start address up to the last programmed byte (flash past its end reads as erased, 0xFF), so
 * after an erase and a download it equals the firmware file.
 * Build: make -C stubs  ->  stubs/build/libterradfu.so (copy it beside BioUpdate.exe).
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* Field for field the marshaled layout of TexasDFU.cs (C# bool = 4-byte Win32 BOOL) */
typedef struct
{
    unsigned short usVID;
    unsigned short usPID;
    unsigned short usDevice;
    unsigned short usDetachTimeOut;
    unsigned short usTransferSize;
    unsigned char ucDFUAttributes;
    unsigned char ucManufacturerString;
    unsigned char ucProductString;
    unsigned char ucSerialString;
    unsigned char ucDFUInterfaceString;
    int bSupportsStellarisExtensions;
    int bDFUMode;
    unsigned int ulPartNumber;
    char cRevisionMajor;
    char cRevisionMinor;
    char pcPartNumber[10];
} tLMDFUDeviceInfo;

typedef struct
{
    unsigned short usFlashBlockSize;
    unsigned short usNumFlashBlocks;
    unsigned int ulFlashTop;
    unsigned int ulAppStartAddr;
} tLMDFUParams;

typedef struct
{
    char dfu[600];
    char flash[600];
} tDevice;

/* The codes of GlobalError.DFU_* */
#define DFU_OK 0
#define DFU_ERR_HANDLE (-1)
#define DFU_ERR_MEMORY (-2)
#define DFU_ERR_NOT_FOUND (-3)
#define DFU_ERR_INVALID_FORMAT (-6)
#define DFU_ERR_INVALID_ADDR (-7)
#define DFU_ERR_INVALID_SIZE (-8)
#define DFU_ERR_DISCONNECTED (-9)
#define DFU_ERR_DNLOAD_FAIL (-12)
#define DFU_ERR_VERIFY_FAIL (-14)

/* A 256 KB part: 256 blocks of 1 KB, the application above the 4 KB boot loader */
#define BLOCK_SIZE 1024u
#define NUM_BLOCKS 256u
#define FLASH_TOP (BLOCK_SIZE * NUM_BLOCKS)
#define APP_START 0x1000u
#define TI_VID 0x1CBE
#define TI_DFU_PID 0x00FF

static const char *StateDir(void)
{
    const char *dir = getenv("TEXAS_STATE");
    return (dir && *dir) ? dir : "/tmp/texas-state";
}

static int IsDfuFile(const struct dirent *e)
{
    size_t n = strlen(e->d_name);
    return n > 4 && strcmp(e->d_name + n - 4, ".dfu") == 0;
}

static int StillInDfu(tDevice *dev)
{
    struct stat st;
    return dev && stat(dev->dfu, &st) == 0;
}

/* Opens the iDeviceIndex-th device in DFU mode with this VID and PID (in name order) */
static int OpenDevice(int iDeviceIndex, tLMDFUDeviceInfo *psDevInfo, void **phHandle, unsigned short vid, unsigned short pid)
{
    struct dirent **list;
    int n = scandir(StateDir(), &list, IsDfuFile, alphasort);
    int found = 0, seen = 0;
    char path[600];
    for (int i = 0; i < n; i++)
    {
        unsigned int v = 0, p = 0;
        snprintf(path, sizeof(path), "%s/%s", StateDir(), list[i]->d_name);
        FILE *f = fopen(path, "r");
        if (!found && f && fscanf(f, "%u %u", &v, &p) == 2 && v == vid && p == pid && seen++ == iDeviceIndex)
        {
            tDevice *dev = calloc(1, sizeof(tDevice));
            if (!dev)
            {
                fclose(f);
                break;
            }
            strcpy(dev->dfu, path);
            snprintf(dev->flash, sizeof(dev->flash), "%.*s.flash", (int)(strlen(path) - 4), path);
            memset(psDevInfo, 0, sizeof(*psDevInfo));
            psDevInfo->usVID = vid;
            psDevInfo->usPID = pid;
            psDevInfo->usTransferSize = BLOCK_SIZE;
            psDevInfo->bSupportsStellarisExtensions = 1;
            psDevInfo->bDFUMode = 1;
            *phHandle = dev;
            found = 1;
        }
        if (f)
        {
            fclose(f);
        }
        free(list[i]);
    }
    if (n >= 0)
    {
        free(list);
    }
    return found ? DFU_OK : DFU_ERR_NOT_FOUND;
}

int LMDFUInit(void)
{
    return DFU_OK;
}

int LMDFUDeviceOpen(int iDeviceIndex, tLMDFUDeviceInfo *psDevInfo, void **phHandle)
{
    return OpenDevice(iDeviceIndex, psDevInfo, phHandle, TI_VID, TI_DFU_PID);
}

int LMDFUDeviceOpenCustomized(int iDeviceIndex, tLMDFUDeviceInfo *psDevInfo, void **phHandle, unsigned short dfu_vid, unsigned short dfu_pid, const void *dfu_guid)
{
    (void)dfu_guid; /* names the Windows driver interface; no meaning here */
    return OpenDevice(iDeviceIndex, psDevInfo, phHandle, dfu_vid, dfu_pid);
}

/* A close with reset makes the device leave its boot loader and start the application */
int LMDFUDeviceClose(void *hHandle, int bReset)
{
    tDevice *dev = hHandle;
    if (!dev)
    {
        return DFU_ERR_HANDLE;
    }
    int result = StillInDfu(dev) ? DFU_OK : DFU_ERR_DISCONNECTED;
    if (result == DFU_OK && bReset)
    {
        unlink(dev->dfu);
    }
    free(dev);
    return result;
}

int LMDFUParamsGet(void *hHandle, tLMDFUParams *psParams)
{
    if (!hHandle)
    {
        return DFU_ERR_HANDLE;
    }
    if (!StillInDfu(hHandle))
    {
        return DFU_ERR_DISCONNECTED;
    }
    psParams->usFlashBlockSize = BLOCK_SIZE;
    psParams->usNumFlashBlocks = NUM_BLOCKS;
    psParams->ulFlashTop = FLASH_TOP;
    psParams->ulAppStartAddr = APP_START;
    return DFU_OK;
}

/* The devices found are already in their boot loader */
int LMDFUModeSwitch(void *hHandle)
{
    if (!hHandle)
    {
        return DFU_ERR_HANDLE;
    }
    return StillInDfu(hHandle) ? DFU_OK : DFU_ERR_DISCONNECTED;
}

/* Reads flash [addr, addr+len) into buf: bytes past the end of the image file are erased */
static long ReadFlash(tDevice *dev, unsigned int addr, unsigned char *buf, unsigned int len)
{
    long size = 0;
    memset(buf, 0xFF, len);
    FILE *f = fopen(dev->flash, "rb");
    if (f)
    {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        if (fseek(f, addr - APP_START, SEEK_SET) == 0 && fread(buf, 1, len, f) < len)
        {
            /* a short read leaves the rest of buf erased */
        }
        fclose(f);
    }
    return size;
}

static int WriteFlash(tDevice *dev, unsigned int addr, const unsigned char *buf, unsigned int len)
{
    FILE *f = fopen(dev->flash, "r+b");
    if (!f)
    {
        f = fopen(dev->flash, "w+b");
    }
    if (!f)
    {
        return -1;
    }
    long size;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    /* a hole before addr is erased flash */
    for (; size < (long)(addr - APP_START); size++)
    {
        fputc(0xFF, f);
    }
    int ok = fseek(f, addr - APP_START, SEEK_SET) == 0 && fwrite(buf, 1, len, f) == len;
    return (fclose(f) == 0 && ok) ? 0 : -1;
}

static int CheckRange(void *hHandle, unsigned int addr, unsigned int len)
{
    if (!hHandle)
    {
        return DFU_ERR_HANDLE;
    }
    if (!StillInDfu(hHandle))
    {
        return DFU_ERR_DISCONNECTED;
    }
    if (addr < APP_START || addr >= FLASH_TOP)
    {
        return DFU_ERR_INVALID_ADDR;
    }
    if (len > FLASH_TOP - addr)
    {
        return DFU_ERR_INVALID_SIZE;
    }
    return DFU_OK;
}

int LMDFUErase(void *hHandle, unsigned int ulStartAddr, unsigned int ulEraseLen, int bVerify, int hwndNotify)
{
    (void)hwndNotify;
    int result = CheckRange(hHandle, ulStartAddr, ulEraseLen);
    if (result != DFU_OK)
    {
        return result;
    }
    if (ulStartAddr % BLOCK_SIZE || ulEraseLen % BLOCK_SIZE)
    {
        return DFU_ERR_INVALID_ADDR;
    }
    tDevice *dev = hHandle;
    unsigned char *buf = malloc(ulEraseLen);
    if (!buf)
    {
        return DFU_ERR_MEMORY;
    }
    long size = ReadFlash(dev, ulStartAddr, buf, ulEraseLen);
    if (size <= (long)(ulStartAddr - APP_START + ulEraseLen))
    {
        /* the erase reaches past the programmed end: the image ends where the erase begins */
        if (size > (long)(ulStartAddr - APP_START) && truncate(dev->flash, ulStartAddr - APP_START) != 0)
        {
            result = DFU_ERR_DNLOAD_FAIL;
        }
    }
    else
    {
        memset(buf, 0xFF, ulEraseLen);
        if (WriteFlash(dev, ulStartAddr, buf, ulEraseLen) != 0)
        {
            result = DFU_ERR_DNLOAD_FAIL;
        }
    }
    if (result == DFU_OK && bVerify)
    {
        ReadFlash(dev, ulStartAddr, buf, ulEraseLen);
        for (unsigned int i = 0; i < ulEraseLen; i++)
        {
            if (buf[i] != 0xFF)
            {
                result = DFU_ERR_VERIFY_FAIL;
                break;
            }
        }
    }
    free(buf);
    return result;
}

/* Programming flash can only clear bits: an unerased area keeps old zeros (and fails verify) */
int LMDFUDownloadBin(void *hHandle, const unsigned char *pcBinaryImage, unsigned int ulImageLen, unsigned int ulStartAddr, int bVerify, int hwndNotify)
{
    (void)hwndNotify;
    int result = CheckRange(hHandle, ulStartAddr, ulImageLen);
    if (result != DFU_OK)
    {
        return result;
    }
    unsigned char *buf = malloc(ulImageLen ? ulImageLen : 1);
    if (!buf)
    {
        return DFU_ERR_MEMORY;
    }
    ReadFlash(hHandle, ulStartAddr, buf, ulImageLen);
    for (unsigned int i = 0; i < ulImageLen; i++)
    {
        buf[i] &= pcBinaryImage[i];
    }
    if (WriteFlash(hHandle, ulStartAddr, buf, ulImageLen) != 0)
    {
        result = DFU_ERR_DNLOAD_FAIL;
    }
    else if (bVerify)
    {
        ReadFlash(hHandle, ulStartAddr, buf, ulImageLen);
        if (memcmp(buf, pcBinaryImage, ulImageLen) != 0)
        {
            result = DFU_ERR_VERIFY_FAIL;
        }
    }
    free(buf);
    return result;
}

/* A DFU image ends in the 16-byte DFU suffix ("UFD", length 16, CRC-32 of all before the CRC) */
int LMDFUIsValidImage(void *hHandle, unsigned char **ppcDFUImage, unsigned int ulImageLen, int pbTivaFormat)
{
    (void)pbTivaFormat;
    if (!hHandle)
    {
        return DFU_ERR_HANDLE;
    }
    const unsigned char *img = ppcDFUImage ? *ppcDFUImage : NULL;
    if (!img || ulImageLen < 16)
    {
        return DFU_ERR_INVALID_FORMAT;
    }
    const unsigned char *suffix = img + ulImageLen - 16;
    unsigned int crc = 0xFFFFFFFFu;
    for (unsigned int i = 0; i < ulImageLen - 4; i++)
    {
        crc ^= img[i];
        for (int b = 0; b < 8; b++)
        {
            crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
        }
    }
    unsigned int stored = suffix[12] | (suffix[13] << 8) | (suffix[14] << 16) | ((unsigned int)suffix[15] << 24);
    if (memcmp(suffix + 8, "UFD", 3) != 0 || suffix[11] != 16 || crc != stored)
    {
        return DFU_ERR_INVALID_FORMAT;
    }
    return DFU_OK;
}
