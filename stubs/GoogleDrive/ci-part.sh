# Google Drive replacement (stubs/GoogleDrive): Drive v3 and the OAuth sign-in on http://127.0.0.1:5080/.
gd_dir=/tmp/loadpad-gdrive
rm -rf "$gd_dir/data"
mkdir -p "$gd_dir"
dotnet publish stubs/GoogleDrive/GoogleDrive.csproj -c Release -o "$gd_dir/bin" --nologo -v q
dotnet "$gd_dir/bin/GoogleDrive.dll" --folder "$gd_dir/data" --urls http://127.0.0.1:5080 >"$gd_dir/server.log" 2>&1 &
for i in $(seq 60); do grep -q "listening on" "$gd_dir/server.log" && break; sleep 1; done
grep -q "listening on" "$gd_dir/server.log" || { cat "$gd_dir/server.log"; exit 1; }
