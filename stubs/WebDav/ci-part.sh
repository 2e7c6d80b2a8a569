# WebDAV (ownCloud stand-in): apache2 with mod_dav on 127.0.0.1:8080, user loadpad, password loadpad.
if [ ! -x /usr/sbin/apache2 ] || ! command -v htpasswd >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y apache2 apache2-utils
    service apache2 stop >/dev/null 2>&1 || true
fi
dav=${TMPDIR:-/tmp}/loadpad-dav
bash stubs/WebDav/start.sh --stop --run "$dav/run" 2>/dev/null || true
bash stubs/WebDav/start.sh --background --port 8080 --data "$dav/data" --run "$dav/run" --user loadpad --password loadpad
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/8080) 2>/dev/null && break; sleep 0.2; done
