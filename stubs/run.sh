#!/usr/bin/env bash
# Runs office365bkp.exe here: starts the Exchange stand-in (ExchangeStandIn.exe) over a folder of mailbox
# files, points AutodiscoverUrl in the built office365bkp.exe.config at it, and runs the program under Mono
# with MONO_IOMAP=all and the kernel32 stand-in preloaded.
# Usage: stubs/run.sh JOBFILE backup|restore [MAILBOXDIR]   (port: EXCHANGE_PORT or 8093)
# MAILBOXDIR defaults to a copy of stubs/mailbox, made once in /tmp/office365bkp-mailbox.
set -u
here=$(cd "$(dirname "$0")" && pwd)
bin="$here/../src/office365bkp/bin/Debug/net48"
port=${EXCHANGE_PORT:-8093}
store=${3:-/tmp/office365bkp-mailbox}
[ -d "$store" ] || cp -r "$here/mailbox" "$store"
mono "$here/ExchangeStandIn/bin/Debug/net48/ExchangeStandIn.exe" "$port" "$store" &
server=$!
trap 'kill $server' EXIT
sed -i "s#\"AutodiscoverUrl\" value=\"[^\"]*\"#\"AutodiscoverUrl\" value=\"http://127.0.0.1:$port/autodiscover/autodiscover.json/v1.0/\"#" "$bin/office365bkp.exe.config"
for i in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
MONO_IOMAP=all LD_PRELOAD="$here/kernel32/libkernel32.so" mono "$bin/office365bkp.exe" "$1" "$2"
