#!/usr/bin/env bash
# Stand-in for an ownCloud server: starts apache2 with webdav.conf as its own instance (stop: --stop).
# Options: --port 8080 --data DIR --run DIR --user NAME --password PASS [--background] [--stop]
set -euo pipefail
port=8080 data=/tmp/loadpad-dav/data run=/tmp/loadpad-dav/run user=loadpad password=loadpad mode=foreground
while [ $# -gt 0 ]; do
    case "$1" in
        --port) port=$2; shift ;;
        --data) data=$2; shift ;;
        --run) run=$2; shift ;;
        --user) user=$2; shift ;;
        --password) password=$2; shift ;;
        --background) mode=background ;;
        --stop) mode=stop ;;
        *) echo "unknown option $1" >&2; exit 2 ;;
    esac
    shift
done
mkdir -p "$data" "$run"
data=$(cd "$data" && pwd) run=$(cd "$run" && pwd)
if [ $mode = stop ]; then
    pid=$(cat "$run/apache2.pid")
    kill "$pid"
    while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
    exit 0
fi
htpasswd -cbB "$run/users" "$user" "$password" 2>/dev/null
runuser=$(id -un) rungroup=$(id -gn)
if [ "$(id -u)" = 0 ]; then
    runuser=www-data rungroup=www-data
    chown -R www-data: "$data" "$run"
fi
export DAV_PORT=$port DAV_DATA=$data DAV_RUN=$run DAV_USER=$user DAV_RUN_USER=$runuser DAV_RUN_GROUP=$rungroup
conf="$(cd "$(dirname "$0")" && pwd)/webdav.conf"
if [ $mode = foreground ]; then
    exec /usr/sbin/apache2 -f "$conf" -DFOREGROUND
fi
/usr/sbin/apache2 -f "$conf" -k start
