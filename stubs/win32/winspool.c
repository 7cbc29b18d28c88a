/* Stand-in for Windows (not part of the program): winspool.drv functions the program calls, over
 * the print queues of the stand-in Windows state (stubs/windows/winstate.py). A handle names a
 * print queue, or a port monitor when opened as ",XcvMonitor <monitor>". */
#include "winstub.h"
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int monitor; /* 1: ",XcvMonitor ..." handle */
    char *name;
} PRINTER;

static BOOL open_printer(char *name, void **handle)
{
    if (name == NULL || handle == NULL)
    {
        free(name);
        errno = 87;
        return FALSE;
    }
    PRINTER *p = calloc(1, sizeof(PRINTER));
    if (strncmp(name, ",XcvMonitor ", 12) == 0)
    {
        if (strcmp(name + 12, "WSD Port") != 0 && strcmp(name + 12, "Standard TCP/IP Port") != 0)
        {
            free(name);
            free(p);
            errno = 1801; /* ERROR_INVALID_PRINTER_NAME */
            return FALSE;
        }
        p->monitor = 1;
    }
    else
    {
        const char *args[] = {"printer-exists", name, NULL};
        if (winstub_state(args) != 0)
        {
            free(name);
            free(p);
            errno = 1801; /* ERROR_INVALID_PRINTER_NAME */
            return FALSE;
        }
    }
    p->name = name;
    *handle = p;
    return TRUE;
}

EXPORT BOOL OpenPrinterA(const char *name, void **handle, void *defaults)
{
    (void)defaults;
    return open_printer(name ? strdup(name) : NULL, handle);
}

EXPORT BOOL OpenPrinterW(const WCHAR *name, void **handle, void *defaults)
{
    (void)defaults;
    return open_printer(winstub_utf8(name, 0), handle);
}

EXPORT BOOL ClosePrinter(void *handle)
{
    PRINTER *p = handle;
    if (p == NULL)
    {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return FALSE;
    }
    free(p->name);
    free(p);
    return TRUE;
}

/* Printer data is kept where the spooler keeps it: under the queue's key in the registry. */
EXPORT DWORD SetPrinterDataExW(void *handle, const WCHAR *keyName, const WCHAR *valueName, DWORD type, const uint8_t *data, DWORD cbData)
{
    PRINTER *p = handle;
    if (p == NULL || p->monitor)
        return 6; /* ERROR_INVALID_HANDLE */
    if (keyName == NULL || valueName == NULL || (data == NULL && cbData != 0))
        return 87;
    char *key = winstub_utf8(keyName, 0), *value = winstub_utf8(valueName, 0);
    char kind[16], *hex = malloc((size_t)cbData * 2 + 1);
    snprintf(kind, sizeof(kind), "%u", type);
    for (DWORD i = 0; i < cbData; i++)
        sprintf(hex + i * 2, "%02x", data[i]);
    hex[cbData * 2] = 0;
    const char *args[] = {"set-printer-data", p->name, key, value, kind, hex, NULL};
    int code = winstub_state(args);
    free(key);
    free(value);
    free(hex);
    return code == 0 ? 0 : code == 87 ? 87 : 1801;
}

/* The WSD Port monitor's "AssocIppDirected" command adds an IPP print queue for the printer at the
 * given ipp:// address; its result is the monitor status. */
EXPORT BOOL XcvDataW(void *handle, const WCHAR *dataName, const uint8_t *input, DWORD cbInput, uint8_t *output, DWORD cbOutput, DWORD *cbOutputNeeded, DWORD *status)
{
    (void)output;
    (void)cbOutput;
    PRINTER *p = handle;
    if (cbOutputNeeded != NULL)
        *cbOutputNeeded = 0;
    if (p == NULL || !p->monitor || dataName == NULL || status == NULL)
    {
        errno = 6;
        return FALSE;
    }
    char *command = winstub_utf8(dataName, 0);
    if (strcmp(command, "AssocIppDirected") != 0 || strcmp(p->name, ",XcvMonitor WSD Port") != 0)
    {
        free(command);
        *status = 1; /* ERROR_INVALID_FUNCTION */
        return TRUE;
    }
    free(command);
    char *url = winstub_utf8((const WCHAR *)input, cbInput / 2);
    const char *args[] = {"add-ipp-printer", url, NULL};
    *status = winstub_state(args) == 0 ? 0 : 3012; /* ERROR_PRINTER_NOT_FOUND */
    free(url);
    return TRUE;
}
