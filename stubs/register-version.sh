#!/usr/bin/env bash
# Stand-in for the suite's installer: registers VERSION with install root ROOT under HKLM in
# Mono's registry (the folder named by MONO_REGISTRY_PATH) and creates ROOT/precompiledassemblies/VERSION.
# Usage: stubs/register-version.sh VERSION ROOT
set -euo pipefail
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the registry folder}"
root=$(realpath -m "$2")
VERSION="$1" ROOT="$root" csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Syncfusion\Essential Suite\InstalledVersions\" + Environment.GetEnvironmentVariable("VERSION")).SetValue("", Environment.GetEnvironmentVariable("ROOT"));'
mkdir -p "$root/precompiledassemblies/$1"
