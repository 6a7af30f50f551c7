#!/bin/sh
# Stand-in for the Windows version values that WindowsOSVersion.Get() reads from
# HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion: writes them into Mono's registry.
# Usage: windows-version.sh [build [ubr [installationType [editionId]]]]
build=${1:-19045}
ubr=${2:-3803}
installation_type=${3:-Client}
edition_id=${4:-Professional}
csharp -e "
using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\Windows NT\CurrentVersion\")) {
    key.SetValue(\"CurrentBuildNumber\", \"$build\");
    key.SetValue(\"UBR\", $ubr, Microsoft.Win32.RegistryValueKind.DWord);
    key.SetValue(\"InstallationType\", \"$installation_type\");
    key.SetValue(\"EditionID\", \"$edition_id\");
}"
