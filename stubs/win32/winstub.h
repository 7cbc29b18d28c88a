/* Stand-in for Windows (not part of the program): shared helpers of the C stand-ins for the Win32
 * functions the program P/Invokes. Errors are reported the way .NET reads SetLastError here: in errno. */
#ifndef WINSTUB_H
#define WINSTUB_H
#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
#define TRUE 1
#define FALSE 0
#define EXPORT __attribute__((visibility("default")))

/* UTF-16 (as .NET passes LPWStr) to a malloc'ed UTF-8 string. */
char *winstub_utf8(const WCHAR *s, size_t count_or_zero);
/* Runs "python3 winstate.py <args...>" (NULL-terminated) and returns its exit code. */
int winstub_state(const char *const *args);
#endif
