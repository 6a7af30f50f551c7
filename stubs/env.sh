# Sourced before running the installer or its tests: puts the stand-ins in place (the MSI products
# file defaults to /tmp/msi-products.txt).
stubs=$(cd "$(dirname "${BASH_SOURCE:-$0}")" && pwd)
export MONO_IOMAP=all
export LD_LIBRARY_PATH="$stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs/bin:$PATH"
export MSI_PRODUCTS="${MSI_PRODUCTS:-/tmp/msi-products.txt}"
