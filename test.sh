#!/usr/bin/env bash
# Builds the solution and runs its tests on a clean machine: installs what is missing, starts CUPS
# with the test print queues, and ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")"

missing=""
for package in mono-devel libgdiplus cups wkhtmltopdf xvfb xauth openssl; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing || exit 1
fi

cups_running() { lpstat -r 2>/dev/null | grep -q "^scheduler is running"; }
if ! cups_running; then
    mkdir -p /run/cups && /usr/sbin/cupsd
    for _ in 1 2 3 4 5 6 7 8 9 10; do cups_running && break; sleep 1; done
fi
lpadmin -p Drawer -E -v socket://127.0.0.1:9100 -m raw 2>/dev/null
# A narrow receipt queue: Mono takes a queue's default paper from its PageSize option when that
# names a paper kind, here the 3.875-inch Monarch envelope of the generic PostScript driver.
lpadmin -p Receipt -E -v socket://127.0.0.1:9101 -m drv:///sample.drv/generic.ppd -o PageSize=EnvMonarch 2>/dev/null
lpoptions -p Receipt -o PageSize=MonarchEnvelope >/dev/null
cancel -a Drawer Receipt 2>/dev/null

log=$(mktemp)
xvfb-run -a dotnet test QUAVONIX.Shell.slnx 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
grep -E '^(Passed|Failed)!' "$log" | awk -F'[:,]' '{ failed += $2; passed += $4 } END { printf "%d passed, %d failed\n", passed, failed }'
rm -f "$log"
exit "$status"
