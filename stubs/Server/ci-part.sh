# The app's own server (stubs/Server): TLS file service on 127.0.0.1:4443, chart hub on http://127.0.0.1:80/chartHub.
command -v update-ca-certificates >/dev/null || { apt-get update && apt-get install -y ca-certificates; }
srv_dir=/tmp/loadpad-server
rm -rf "$srv_dir/data"
mkdir -p "$srv_dir"
dotnet publish stubs/Server/Server.csproj -c Release -o "$srv_dir/bin" --nologo -v q
dotnet "$srv_dir/bin/loadpad.Server.dll" --folder "$srv_dir/data" --port 4443 --hub http://127.0.0.1:80 \
    --patient loadpad --password loadpad --ca "$srv_dir/ca.crt" >"$srv_dir/server.log" 2>&1 &
for i in $(seq 60); do grep -q "^file service on" "$srv_dir/server.log" && break; sleep 1; done
grep -q "^file service on" "$srv_dir/server.log" || { cat "$srv_dir/server.log"; exit 1; }
cp "$srv_dir/ca.crt" /usr/local/share/ca-certificates/loadpad-server-ca.crt
update-ca-certificates >/dev/null
