#!/bin/sh
# The start: makes the demo SAV files (example/demo) from the stubs/ schema and example/demo.sql when they are
# absent or were made before today, builds the example host when needed, and runs it on the demo:
#   example/run.sh <command> [arguments]     (see the README; no command: browse and session of a new query)
set -e
cd "$(dirname "$0")/.."
demo=example/demo
if [ -z "$(find "$demo/Results/SavDB_Results.mdb" -newermt "$(date +%F)" 2>/dev/null)" ]; then
	rm -rf "$demo"
	mkdir -p "$demo/Results"
	sqlite3 "$demo/Results/SavDB_Results.mdb" < stubs/Access/SavDB_Results.sql
	sqlite3 "$demo/SavDB_StandardResults.mdb" < stubs/Access/SavDB_Results.sql
	sqlite3 "$demo/SavDB_Methods.mdb" < stubs/Access/SavDB_Methods.sql
	sqlite3 -cmd "ATTACH '$demo/SavDB_StandardResults.mdb' AS std" -cmd "ATTACH '$demo/SavDB_Methods.mdb' AS methods" \
		"$demo/Results/SavDB_Results.mdb" < example/demo.sql
fi
host=example/AddInHost/bin/Debug/net48/AddInHost.exe
if [ ! -f "$host" ] || [ -n "$(find src stubs example/AddInHost -name '*.cs' -newer "$host")" ]; then
	dotnet build example/AddInHost -nologo -v q
fi
connection="Provider=Microsoft.Jet.OLEDB.4.0;Data Source=$PWD/$demo\\Results\\SavDB_Results.mdb"
if [ $# -eq 0 ]; then
	mono "$host" "$connection" browse "$demo/new.query"
	exec mono "$host" "$connection" session "$demo/new.query"
fi
exec mono "$host" "$connection" "$@"
