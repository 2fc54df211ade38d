#!/bin/bash
# Stand-in for the samples' and SQL Server's installers and for the desktop that starts the setup
# program: builds Setup.exe and the SQL Server stand-ins, lays a scratch copy of the stand-in
# samples in run/ (once; SAMPLES_RUN moves it), copies the program with Setup.xml and its script
# into the copy's Setup folder, writes the registry values that the installers write into Mono's
# registry there (the SQL Server data in run/sql), and starts Setup.exe with the arguments given
# (/u removes). A run changes no tracked file.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
run=${SAMPLES_RUN:-$top/run}
for project in src/Setup.csproj stubs/SqlServer/SqlServer.csproj stubs/Osql/Osql.csproj; do
	dotnet build -nologo -v q "$top/$project" >/dev/null
done
if [ ! -d "$run/sdk" ]; then
	mkdir -p "$run/sdk"
	cp -r "$top/stubs/Samples" "$run/sdk/"
fi
cp "$top"/src/bin/Debug/net48/{Setup.exe,Setup.xml,SampleStore.sql} "$run/sdk/Samples/Setup/"
export MONO_IOMAP=all MONO_REGISTRY_PATH=$run/registry NTLM_USER_FILE=$top/stubs/ntlm_user
# Windows hands a program the machine's variables: so does this start, from Mono's registry.
export NetSamplePath=$(csharp -e '
	Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework").SetValue("sdkInstallRoot", "'"$run/sdk"'");
	Microsoft.Win32.RegistryKey sql = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\NetSDK\Setup");
	sql.SetValue("SQLPath", "'"$top/stubs/bin"'");
	sql.SetValue("SQLDataRoot", "'"$run/sql"'");
	Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\80\Tools\ClientSetup").SetValue("SQLPath", "'"$top/stubs/bin"'");
	Microsoft.Win32.RegistryKey environment = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment");
	Console.Write(environment == null ? "" : environment.GetValue("NetSamplePath", ""));')
[ -n "$NetSamplePath" ] || unset NetSamplePath
cd "$run/sdk/Samples/Setup"
if [ -n "$DISPLAY" ]; then exec mono Setup.exe "$@"; else exec xvfb-run -a mono Setup.exe "$@"; fi
