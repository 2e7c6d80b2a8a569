#!/usr/bin/env bash
# Makes Resource.designer.cs (the app's Android resource ids) from the resources with Debian's aapt.
# aapt wants lower-case file names; the C# names keep the files' own case.
set -euo pipefail
cd "$(dirname "$0")/.."
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
for f in Resources/*/*; do
    [ -f "$f" ] || continue
    case "$f" in *.cs|*.sh) continue;; esac
    dir=$(basename "$(dirname "$f")"); mkdir -p "$work/res/$dir"
    cp "$f" "$work/res/$dir/$(basename "$f" | tr 'A-Z' 'a-z')"
done
# No Android platform jar is at hand, so aapt gets the manifest's package alone.
package=$(sed -n 's/.*package="\([^"]*\)".*/\1/p' AndroidManifest.xml)
echo "<manifest package=\"$package\"/>" > "$work/AndroidManifest.xml"
aapt package -f -m -J "$work" -M "$work/AndroidManifest.xml" -S "$work/res" --output-text-symbols "$work"
names=$(ls Resources/*/ | grep -v ':$' | sed 's/\..*//' | sort -u)
{
    echo "// Made by Resources/make-resource.sh from the resources with aapt; do not edit."
    echo "namespace loadpad.Droid"
    echo "{"
    echo "    public partial class Resource"
    echo "    {"
    last=""
    while read -r _ type name value; do
        class="$(echo "${type:0:1}" | tr 'a-z' 'A-Z')${type:1}"
        if [ "$class" != "$last" ]; then
            [ -n "$last" ] && echo "        }"
            printf '        public static class %s\n        {\n' "$class"
            last=$class
        fi
        own=$(echo "$names" | grep -ix "$name" | head -1 || true)
        # C# keywords (checked, unchecked...) are escaped with @, as Xamarin does.
        case "${own:-$name}" in checked|unchecked|default|new|object|string|fixed|lock|base|this) own="@${own:-$name}";; esac
        echo "            public const int ${own:-$name} = $value;"
    done < "$work/R.txt"
    echo "        }"
    echo "    }"
    echo "}"
} > Resources/Resource.designer.cs
