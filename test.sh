#!/bin/sh
# Installs what is missing (Mono, sqlite3, xvfb from Debian's packages), builds the add-in, its example host and
# its tests, and runs the tests under Mono inside xvfb-run. Fails when a test fails.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v sqlite3 >/dev/null || ! command -v xvfb-run >/dev/null \
	|| [ ! -f /usr/lib/mono/4.5/Mono.Data.Sqlite.dll ]; then
	[ "$(id -u)" = 0 ] || SUDO=sudo
	$SUDO apt-get update
	DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y mono-complete sqlite3 xvfb
fi
dotnet build tests -nologo -v q
dotnet build example/AddInHost -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
	tests/bin/Debug/net48/BelveVel.Data.Tests.dll -parallel none
