/* Stand-in for Windows' kernel32.dll on machines without Windows: only GetVersionEx and CloseHandle, which Program,
 * Helper and UserHelper call. Mono's /etc/mono/config maps DllImport("kernel32.dll") to the mono program itself, so
 * this library is loaded into it with LD_PRELOAD=stubs/bin/libkernel32.so.
 * GetVersionEx fills the product type from WIN32_STUB_PRODUCT_TYPE (1 workstation, the default; 2 domain controller;
 * 3 server) and the suite mask from WIN32_STUB_SUITE_MASK (0x200 personal; default 0). */
#include <stdint.h>
#include <stdlib.h>

/* OSVERSIONINFOEX as Helper.cs and Program.cs declare it; Mono marshals its 128 characters as 128 bytes */
struct OsVersionInfoEx
{
	int32_t dwOSVersionInfoSize;
	int32_t dwMajorVersion;
	int32_t dwMinorVersion;
	int32_t dwBuildNumber;
	int32_t dwPlatformId;
	char szCSDVersion[128];
	int16_t wServicePackMajor;
	int16_t wServicePackMinor;
	int16_t wSuiteMask;
	uint8_t wProductType;
	uint8_t wReserved;
};

static long Setting(const char *name, long defaultValue)
{
	const char *value = getenv(name);
	return value != NULL && *value != '\0' ? strtol(value, NULL, 0) : defaultValue;
}

int GetVersionEx(struct OsVersionInfoEx *osVersionInfo)
{
	osVersionInfo->wProductType = (uint8_t)Setting("WIN32_STUB_PRODUCT_TYPE", 1);
	osVersionInfo->wSuiteMask = (int16_t)Setting("WIN32_STUB_SUITE_MASK", 0);
	return 1;
}

int CloseHandle(intptr_t handle)
{
	return 1;
}
