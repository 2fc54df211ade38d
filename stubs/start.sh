#!/bin/bash
# Stand-in for the samples' installer and for the desktop that starts the setup program: builds
# Setup.exe, lays a scratch copy of the stand-in samples in run/ (once; SAMPLES_RUN moves it),
# copies the program with Setup.xml and its script into the copy's Setup folder, writes the
# registry value that the installer writes into Mono's registry there, and starts Setup.exe with
# the arguments given (/u removes). A run changes no tracked file.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
run=${SAMPLES_RUN:-$top/run}
dotnet build -nologo -v q "$top/src/Setup.csproj" >/dev/null
if [ ! -d "$run/sdk" ]; then
	mkdir -p "$run/sdk"
	cp -r "$top/stubs/Samples" "$run/sdk/"
fi
cp "$top"/src/bin/Debug/net48/{Setup.exe,Setup.xml,SampleStore.sql} "$run/sdk/Samples/Setup/"
export MONO_IOMAP=all MONO_REGISTRY_PATH=$run/registry
# Windows hands a program the machine's variables: so does this start, from Mono's registry.
export NetSamplePath=$(csharp -e '
	Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework").SetValue("sdkInstallRoot", "'"$run/sdk"'");
	Microsoft.Win32.RegistryKey environment = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
	Console.Write(environment == null ? "" : environment.GetValue("NetSamplePath", ""));')
[ -n "$NetSamplePath" ] || unset NetSamplePath
cd "$run/sdk/Samples/Setup"
if [ -n "$DISPLAY" ]; then exec mono Setup.exe "$@"; else exec xvfb-run -a mono Setup.exe "$@"; fi
