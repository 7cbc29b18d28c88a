/* Stand-in for Windows (not part of the program): kernel32.dll functions the program calls. The
 * user's locale and region come from this machine's locale (LC_ALL / LC_CTYPE / LANG). */
#include "winstub.h"
#include <errno.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    DWORD dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    char szCSDVersion[128];
    uint16_t wServicePackMajor, wServicePackMinor, wSuiteMask;
    uint8_t wProductType, wReserved;
} OSVERSIONINFOEXA;

/* Without a manifest that declares newer Windows, GetVersionEx reports Windows 8 (6.2.9200). */
EXPORT BOOL GetVersionEx(OSVERSIONINFOEXA *info)
{
    if (info == NULL || (info->dwOSVersionInfoSize != sizeof(OSVERSIONINFOEXA) && info->dwOSVersionInfoSize != 148))
    {
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return FALSE;
    }
    info->dwMajorVersion = 6;
    info->dwMinorVersion = 2;
    info->dwBuildNumber = 9200;
    info->dwPlatformId = 2; /* VER_PLATFORM_WIN32_NT */
    memset(info->szCSDVersion, 0, sizeof(info->szCSDVersion));
    if (info->dwOSVersionInfoSize == sizeof(OSVERSIONINFOEXA))
    {
        info->wServicePackMajor = info->wServicePackMinor = 0;
        info->wSuiteMask = 0x100; /* VER_SUITE_SINGLEUSERTS */
        info->wProductType = 1;   /* VER_NT_WORKSTATION */
        info->wReserved = 0;
    }
    return TRUE;
}

static const struct
{
    const char *locale; /* language_TERRITORY */
    int lcid;
    int geoid;
    const char *country;
} places[] = {
    {"en_US", 0x0409, 244, "United States"}, {"en_GB", 0x0809, 242, "United Kingdom"},
    {"en_CA", 0x1009, 39, "Canada"},         {"fr_CA", 0x0C0C, 39, "Canada"},
    {"en_AU", 0x0C09, 12, "Australia"},      {"en_IE", 0x1809, 68, "Ireland"},
    {"en_IN", 0x4009, 113, "India"},         {"de_DE", 0x0407, 94, "Germany"},
    {"de_AT", 0x0C07, 14, "Austria"},        {"de_CH", 0x0807, 223, "Switzerland"},
    {"fr_FR", 0x040C, 84, "France"},         {"fr_BE", 0x080C, 21, "Belgium"},
    {"nl_NL", 0x0413, 176, "Netherlands"},   {"nl_BE", 0x0813, 21, "Belgium"},
    {"it_IT", 0x0410, 118, "Italy"},         {"es_ES", 0x0C0A, 217, "Spain"},
    {"es_MX", 0x080A, 166, "Mexico"},        {"pt_BR", 0x0416, 32, "Brazil"},
    {"pt_PT", 0x0816, 193, "Portugal"},      {"sv_SE", 0x041D, 221, "Sweden"},
    {"da_DK", 0x0406, 61, "Denmark"},        {"nb_NO", 0x0414, 177, "Norway"},
    {"fi_FI", 0x040B, 77, "Finland"},        {"pl_PL", 0x0415, 191, "Poland"},
    {"cs_CZ", 0x0405, 75, "Czech Republic"}, {"ru_RU", 0x0419, 203, "Russia"},
    {"ja_JP", 0x0411, 122, "Japan"},         {"zh_CN", 0x0804, 45, "China"},
    {"ko_KR", 0x0412, 134, "Korea"},         {"tr_TR", 0x041F, 235, "Turkey"},
};

static int place(void)
{
    const char *names[] = {"LC_ALL", "LC_CTYPE", "LANG"};
    const char *value = NULL;
    for (int i = 0; i < 3 && (value == NULL || *value == 0); i++)
        value = getenv(names[i]);
    /* The C/POSIX locale is the default one, en-US. */
    if (value == NULL || *value == 0 || strcmp(value, "C") == 0 || strncmp(value, "C.", 2) == 0 || strcmp(value, "POSIX") == 0)
        value = "en_US";
    for (size_t i = 0; i < sizeof(places) / sizeof(places[0]); i++)
        if (strncmp(value, places[i].locale, 5) == 0)
            return (int)i;
    return -1;
}

EXPORT int GetUserDefaultLCID(void)
{
    int i = place();
    return i < 0 ? 0x0409 : places[i].lcid;
}

/* GEOCLASS_NATION (16) gives the user's country; GEOCLASS_REGION (14) is not kept here. */
EXPORT int GetUserGeoID(int geoClass)
{
    int i = place();
    if (geoClass != 16 || i < 0)
        return -1; /* GEOID_NOT_AVAILABLE */
    return places[i].geoid;
}

/* GEO_FRIENDLYNAME (8) of a nation; the ANSI form, as the program declares it. */
EXPORT int GetGeoInfo(int geoid, int geoType, char *data, int cchData, int langid)
{
    (void)langid;
    if (geoType != 8)
    {
        errno = 1004; /* ERROR_INVALID_FLAGS */
        return 0;
    }
    for (size_t i = 0; i < sizeof(places) / sizeof(places[0]); i++)
        if (places[i].geoid == geoid)
        {
            int needed = (int)strlen(places[i].country) + 1;
            if (cchData == 0)
                return needed;
            if (data == NULL || cchData < needed)
            {
                errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
                return 0;
            }
            memcpy(data, places[i].country, (size_t)needed);
            return needed;
        }
    errno = 87; /* ERROR_INVALID_PARAMETER */
    return 0;
}

/* A 64-bit process has no WOW64 file system redirection to switch. */
EXPORT BOOL Wow64DisableWow64FsRedirection(void **oldValue)
{
    if (oldValue != NULL)
        *oldValue = NULL;
    return TRUE;
}

EXPORT BOOL Wow64RevertWow64FsRedirection(void **oldValue)
{
    (void)oldValue;
    return TRUE;
}
