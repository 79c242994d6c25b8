#!/bin/bash
# Starts 動画コメントTalk under Mono from its output folder, with the stand-in hosts (stubs/Hosts) it needs:
# DcTalk reaches the web services through http_proxy; 棒読みちゃん's stand-in listens on 127.0.0.1:50001.
# Runs on an Xvfb display when DISPLAY is not set; stops the stand-ins when DcTalk ends.
cd "$(dirname "$0")"
HTTP_PORT=${HTTP_PORT:-18080}
dotnet stubs/Hosts/bin/Debug/net10.0/Hosts.dll --http "$HTTP_PORT" &
HOSTS_PID=$!
trap 'kill $HOSTS_PID 2>/dev/null' EXIT
sleep 2
cd DcTalk/bin/Debug/net48
export http_proxy=http://127.0.0.1:$HTTP_PORT MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
    xvfb-run -a -s "-screen 0 1024x768x24" mono DcTalk.exe "$@"
else
    mono DcTalk.exe "$@"
fi
