/* STAND-IN for Windows' kernel32.dll, which Mono can't find on Linux: the one call of the plug-in's Front.cs.
   Built into libkernel32.so beside the program (Win32.targets). */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
