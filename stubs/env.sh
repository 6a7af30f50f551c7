# Sourced before running the installer or its tests: puts the stand-ins in place.
stubs=$(cd "$(dirname "${BASH_SOURCE:-$0}")" && pwd)
export MONO_IOMAP=all
export LD_LIBRARY_PATH="$stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs/bin:$PATH"
