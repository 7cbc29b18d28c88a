/* Stand-in for Windows (not part of the program): Netapi32.dll functions the program calls. A
 * machine in a NIS domain reports that domain; otherwise it is in the default workgroup. */
#include "winstub.h"
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { NetSetupUnknownStatus, NetSetupUnjoined, NetSetupWorkgroupName, NetSetupDomainName };

EXPORT int NetGetJoinInformation(const WCHAR *server, WCHAR **nameBuffer, int *bufferType)
{
    if (server != NULL && server[0] != 0)
        return 53; /* ERROR_BAD_NETPATH: only the local machine is known */
    char domain[256] = "";
    const char *name = "WORKGROUP";
    *bufferType = NetSetupWorkgroupName;
    if (getdomainname(domain, sizeof(domain) - 1) == 0 && domain[0] != 0 && strcmp(domain, "(none)") != 0)
    {
        name = domain;
        *bufferType = NetSetupDomainName;
    }
    size_t n = strlen(name);
    WCHAR *out = calloc(n + 1, sizeof(WCHAR));
    for (size_t i = 0; i < n; i++)
        out[i] = (unsigned char)name[i];
    *nameBuffer = out;
    return 0;
}

EXPORT int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
