#!/usr/bin/env bash
# Builds the site and serves it on http://127.0.0.1:8080 (nginx + fastcgi-mono-server4); "start.sh stop" stops it.
set -e
cd "$(dirname "$0")"
mkdir -p obj
if [ "$1" = stop ]; then
    nginx -p "$PWD/" -c nginx.conf -s stop || true
    kill "$(cat obj/fastcgi.pid)" || true
    exit 0
fi
dotnet build src/WebAppExcelUpload -nologo -v q
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$PWD/src/WebAppExcelUpload/" /socket=tcp:127.0.0.1:9000 > obj/fastcgi.log 2>&1 &
echo $! > obj/fastcgi.pid
nginx -p "$PWD/" -c nginx.conf
