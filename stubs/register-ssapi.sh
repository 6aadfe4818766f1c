#!/bin/sh
# Registers the SourceSafe automation stand-in (stubs/SourceSafe, built as SourceSafe6TypeLib.dll
# or SourceSafe2005TypeLib.dll) in Mono's file-based registry the way ssapi.dll is registered on
# Windows, so that ClassicService finds it and picks the VSS 6 or VSS 2005 interface from its
# file version (6.x or 8.x):
#   HKCR\CLSID\{783CD4E4-9D54-11CF-B8EE-00608CC9A71F}\InprocServer32
#     (default) = full path of the dll, ThreadingModel = Both
# Mono keeps HKCR under /etc/mono/registry/ClassesRoot ($MONO_REGISTRY_PATH/ClassesRoot when that is
# set): one folder per key (lower-cased names),
# the key's values in values.xml.
#
# usage: register-ssapi.sh 6|2005 [path-to-built-dll]   register (default: the Debug build)
#        register-ssapi.sh remove                       remove the registration
set -e

REGISTRY_ROOT="${MONO_REGISTRY_PATH:-/etc/mono/registry}"
CLSID_DIR="$REGISTRY_ROOT/ClassesRoot/clsid/{783cd4e4-9d54-11cf-b8ee-00608cc9a71f}"
KEY_DIR="$CLSID_DIR/inprocserver32"
REPO="$(cd "$(dirname "$0")/.." && pwd)"

usage() {
    echo "usage: $0 6|2005 [path-to-dll]" >&2
    echo "       $0 remove" >&2
    exit 2
}

xml_escape() {
    printf '%s' "$1" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g'
}

case "$1" in
    6)    DEFAULT_DLL="$REPO/stubs/SourceSafe/bin/Debug/net48/SourceSafe6TypeLib.dll" ;;
    2005) DEFAULT_DLL="$REPO/SourceSafe2005TypeLib/bin/Debug/net48/SourceSafe2005TypeLib.dll" ;;
    remove)
        [ $# -eq 1 ] || usage
        rm -rf "$CLSID_DIR"
        echo "removed $CLSID_DIR"
        exit 0 ;;
    *) usage ;;
esac

[ $# -le 2 ] || usage
DLL="${2:-$DEFAULT_DLL}"
if [ ! -f "$DLL" ]; then
    echo "$0: $DLL not found (build it first: dotnet build)" >&2
    exit 1
fi
DLL="$(readlink -f "$DLL")"

mkdir -p "$KEY_DIR"
TMP="$KEY_DIR/values.xml.tmp"
{
    echo '<values>'
    printf '<value name=""\ntype="string">%s</value>\n' "$(xml_escape "$DLL")"
    printf '<value name="ThreadingModel"\ntype="string">Both</value>\n'
    echo '</values>'
} > "$TMP"
mv -f "$TMP" "$KEY_DIR/values.xml"
echo "registered $DLL"
echo "  as HKCR\\CLSID\\{783CD4E4-9D54-11CF-B8EE-00608CC9A71F}\\InprocServer32 ($KEY_DIR)"
