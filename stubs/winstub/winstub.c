/*
 * Stand-in for the few user32 and kernel32 entry points that the client calls on its tray paths
 * (showing the window, looking for its open windows), so they run under Mono on Linux. Mono's
 * dllmap in RemoteSupport.Client.exe.config points those names here. Each answers as Windows would
 * on a desktop with nothing else on it: the window is enabled, and no window of the thread is
 * reported. Built by the client's project on Linux as libremotesupport-winstub.so.
 * The older viewer's KeyboardHook also comes here (its build names the file remotesupport-winstub.dll,
 * mapped in its RemoteSupportClient.exe.config): the low-level keyboard hook is installed and
 * removed as Windows would, and no other hook follows it in the chain.
 */
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef int (*enum_proc)(void *hwnd, intptr_t lparam);

int IsWindowEnabled(void *hwnd) { return hwnd != 0; }
int IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }
int IsIconic(void *hwnd) { (void)hwnd; return 0; }
int EnumThreadWindows(uint32_t thread, enum_proc proc, intptr_t lparam) { (void)thread; (void)proc; (void)lparam; return 1; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

static int hook_token, user32_token;
void *LoadLibrary(const char *name) { (void)name; return &user32_token; }
void *SetWindowsHookEx(int id, void *proc, void *module, uint32_t thread) { (void)id; (void)module; (void)thread; return proc ? &hook_token : 0; }
int UnhookWindowsHookEx(void *hook) { return hook == &hook_token; }
int CallNextHookEx(void *hook, int code, int wparam, void *lparam) { (void)hook; (void)code; (void)wparam; (void)lparam; return 0; }
