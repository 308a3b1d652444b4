#!/bin/sh
# Starts SageLink as users run it: the program in run/SageLink/, inside the TMS folder run/ that
# holds tms.db (made from the stand-in stubs/tms.sql) and the sample Sage company run/company.
# With no arguments the test window starts from the program's folder and moves up to run/;
# with arguments (see README.md) the job runs from run/, as the TMS starts it.
set -e
cd "$(dirname "$0")"
dotnet build src -o run/SageLink --nologo -v quiet
[ -f run/tms.db ] || sqlite3 run/tms.db < stubs/tms.sql
[ -d run/company ] || cp -r stubs/company run/company
export MONO_IOMAP=all
if [ $# -eq 0 ]; then cd run/SageLink; else cd run; fi
exec mono "$OLDPWD/run/SageLink/SageLink.exe" "$@"
