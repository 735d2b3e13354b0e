#!/bin/bash
# Installs what is missing (Mono, PowerShell), builds DebugDevice and runs its tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
  apt-get update
  apt-get install -y --no-install-recommends mono-devel
fi
if ! command -v pwsh >/dev/null; then
  tool=/opt/pwsh-tool
  dll=$tool/.store/powershell/7.6.10/powershell/7.6.10/tools/net10.0/any/unix/pwsh.dll
  [ -f "$dll" ] || dotnet tool install --tool-path "$tool" PowerShell --version 7.6.10
  # The tool's own shim leaves PowerShell running when it is killed: start pwsh.dll directly.
  printf '#!/bin/sh\nexec dotnet %s "$@"\n' "$dll" > /usr/local/bin/pwsh
  chmod +x /usr/local/bin/pwsh
fi
dotnet build -c Release tests/DebugDevice.Tests.csproj
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/DebugDevice.Tests.dll -parallel none
