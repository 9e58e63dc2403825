#!/bin/sh
# _adxcreatesrf.sh "<backup folder>" <database type id> <runtime folder>
# Writes beside each table structure <table>.srf of the folder backup the <table>.sr_ file that the
# import copies to FIL/<table>.srf. The structure is kept as is for every database type.
[ $# -eq 3 ] || { echo "Usage: $0 <backup folder> <database type id> <runtime folder>" >&2; exit 1; }
cd "$1" || exit 1
for f in *.srf; do
    [ -f "$f" ] && { cp -f "$f" "${f%.srf}.sr_" || exit 1; }
done
exit 0
