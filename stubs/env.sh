# Source this file (". stubs/env.sh") before building, testing or starting the program on Linux.
# It builds the stand-ins that Windows provides into stubs/lib and puts them where Mono finds them:
# - libcrypt32.so, libadvapi32.so, libncrypt.so from cryptoapi.c (CryptoAPI / CNG);
# - libdl.so, a link to the machine's libdl.so.2, which Pkcs11Interop loads under Mono;
# - stubs/bin on PATH for schtasks.exe (the Task Scheduler).
stubs_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$stubs_dir/lib"
if [ ! -f "$stubs_dir/lib/libcrypt32.so" ] || [ "$stubs_dir/cryptoapi.c" -nt "$stubs_dir/lib/libcrypt32.so" ]; then
    cc -shared -fPIC -O2 -o "$stubs_dir/lib/libcrypt32.so" "$stubs_dir/cryptoapi.c"
fi
ln -sf libcrypt32.so "$stubs_dir/lib/libadvapi32.so"
ln -sf libcrypt32.so "$stubs_dir/lib/libncrypt.so"
# The compiler names the libdl.so.2 of this machine's own architecture (x86 or Arm).
ln -sf "$(readlink -f "$(cc -print-file-name=libdl.so.2)")" "$stubs_dir/lib/libdl.so"
export LD_LIBRARY_PATH="$stubs_dir/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs_dir/bin:$PATH"
