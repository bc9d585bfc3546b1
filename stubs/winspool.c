/*
 * 替身：Windows 打印后台 winspool.drv（Mono 上没有），只有 PrinterStatusProbe 调用的
 * OpenPrinter、GetPrinter（级别 2）和 ClosePrinter，打印机与状态来自 libcups（本机的打印后台）。
 * 由 host-setup.sh 编译为 /usr/local/lib/libwinspool.drv.so，Mono 按 [DllImport("winspool.drv")] 找到它。
 */
#include <cups/cups.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801

#define PRINTER_STATUS_PAUSED 0x00000001
#define PRINTER_STATUS_ERROR 0x00000002
#define PRINTER_STATUS_PAPER_JAM 0x00000008
#define PRINTER_STATUS_PAPER_OUT 0x00000010
#define PRINTER_STATUS_OFFLINE 0x00000080
#define PRINTER_STATUS_NOT_AVAILABLE 0x00001000
#define PRINTER_STATUS_NO_TONER 0x00040000
#define PRINTER_STATUS_DOOR_OPEN 0x00400000

/* 与 PrinterStatusProbe.PrinterInfo2 相同的布局：13 个指针，再 8 个 32 位字段。 */
typedef struct
{
    void *pointers[13];
    uint32_t Attributes;
    uint32_t Priority;
    uint32_t DefaultPriority;
    uint32_t StartTime;
    uint32_t UntilTime;
    uint32_t Status;
    uint32_t cJobs;
    uint32_t AveragePPM;
} PRINTER_INFO_2;

/* printer-state-reasons 关键字（去掉 -report/-warning/-error 后缀）对应的状态位。 */
static const struct
{
    const char *keyword;
    uint32_t status;
} reason_bits[] = {
    {"paused", PRINTER_STATUS_PAUSED},
    {"offline", PRINTER_STATUS_OFFLINE},
    {"media-empty", PRINTER_STATUS_PAPER_OUT},
    {"media-needed", PRINTER_STATUS_PAPER_OUT},
    {"media-jam", PRINTER_STATUS_PAPER_JAM},
    {"door-open", PRINTER_STATUS_DOOR_OPEN},
    {"cover-open", PRINTER_STATUS_DOOR_OPEN},
    {"toner-empty", PRINTER_STATUS_NO_TONER},
    {"marker-supply-empty", PRINTER_STATUS_NO_TONER},
    {"shutdown", PRINTER_STATUS_NOT_AVAILABLE},
};

/* UTF-16 的打印机名转成 CUPS 用的 UTF-8；无法转换时返回 NULL。 */
static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    size_t in_left = length * 2, out_left = length * 3;
    char *in = (char *)text, *out = malloc(out_left + 1), *p = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t done = iconv(cd, &in, &in_left, &p, &out_left);
    iconv_close(cd);
    if (done == (size_t)-1)
    {
        free(out);
        return NULL;
    }
    *p = 0;
    return out;
}

static uint32_t reason_status(const char *reason, size_t length)
{
    static const char *suffixes[] = {"-report", "-warning", "-error"};
    int is_error = 0;
    for (size_t i = 0; i < sizeof suffixes / sizeof suffixes[0]; i++)
    {
        size_t n = strlen(suffixes[i]);
        if (length > n && strncmp(reason + length - n, suffixes[i], n) == 0)
        {
            length -= n;
            is_error = i == 2;
            break;
        }
    }
    for (size_t i = 0; i < sizeof reason_bits / sizeof reason_bits[0]; i++)
    {
        if (strlen(reason_bits[i].keyword) == length && strncmp(reason, reason_bits[i].keyword, length) == 0)
            return reason_bits[i].status;
    }
    return is_error ? PRINTER_STATUS_ERROR : 0;
}

int OpenPrinter(const uint16_t *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    char *name = pPrinterName ? utf16_to_utf8(pPrinterName) : NULL;
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    if (!dest)
    {
        free(name);
        *phPrinter = NULL;
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    cupsFreeDests(1, dest);
    *phPrinter = name;
    return 1;
}

int GetPrinter(void *hPrinter, uint32_t level, uint8_t *pPrinter, uint32_t cbBuf, uint32_t *pcbNeeded)
{
    *pcbNeeded = sizeof(PRINTER_INFO_2);
    if (!hPrinter)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (level != 2)
    {
        errno = ERROR_INVALID_LEVEL;
        return 0;
    }
    if (!pPrinter || cbBuf < sizeof(PRINTER_INFO_2))
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, (const char *)hPrinter, NULL);
    if (!dest)
    {
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }

    PRINTER_INFO_2 info;
    memset(&info, 0, sizeof info);
    const char *state = cupsGetOption("printer-state", dest->num_options, dest->options);
    if (state && atoi(state) == IPP_PSTATE_STOPPED) info.Status |= PRINTER_STATUS_PAUSED;
    const char *reasons = cupsGetOption("printer-state-reasons", dest->num_options, dest->options);
    while (reasons && *reasons)
    {
        size_t length = strcspn(reasons, ",");
        info.Status |= reason_status(reasons, length);
        reasons += length;
        if (*reasons == ',') reasons++;
    }
    cupsFreeDests(1, dest);
    memcpy(pPrinter, &info, sizeof info);
    return 1;
}

int ClosePrinter(void *hPrinter)
{
    if (!hPrinter)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(hPrinter);
    return 1;
}
