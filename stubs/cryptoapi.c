/*
 * Stand-in for the Windows CryptoAPI (crypt32.dll, advapi32.dll) and CNG (ncrypt.dll) entry
 * points that src/Engine/NativeMethods.cs calls. Windows is not here: under Mono a DllImport of
 * "crypt32.dll" resolves to libcrypt32.so on LD_LIBRARY_PATH (env.sh builds this file under the
 * three names). Mono's certificates carry no CryptoAPI key provider information, so the property
 * read answers "not found"; acquiring a provider, setting a PIN and opening a key storage
 * provider answer as Windows does for a provider that loads. Errors go to errno, which
 * Marshal.GetLastWin32Error reads under Mono.
 */
#include <errno.h>
#include <stdint.h>

#define CRYPT_E_NOT_FOUND 0x80092004u

int CertGetCertificateContextProperty(void *context, uint32_t property, void *data, uint32_t *size)
{
    (void)context; (void)property; (void)data;
    if (size) *size = 0;
    errno = (int)CRYPT_E_NOT_FOUND;
    return 0;
}

int CryptAcquireContextW(uintptr_t *provider, const void *container, const void *name, uint32_t type, uint32_t flags)
{
    (void)container; (void)name; (void)type; (void)flags;
    *provider = 1;
    return 1;
}

int CryptSetProvParam(uintptr_t provider, uint32_t param, const uint8_t *data, uint32_t flags)
{
    (void)provider; (void)param; (void)data; (void)flags;
    return 1;
}

int CryptReleaseContext(uintptr_t provider, uint32_t flags)
{
    (void)provider; (void)flags;
    return 1;
}

int32_t NCryptOpenStorageProvider(uintptr_t *provider, const void *name, uint32_t flags)
{
    (void)name; (void)flags;
    *provider = 1;
    return 0;
}

int32_t NCryptFreeObject(uintptr_t object)
{
    (void)object;
    return 0;
}
