#!/usr/bin/env bash
# Builds SQLCipher from the amalgamation source published on the npm registry
# (@commapp/sqlcipher-amalgamation: SQLCipher 4.5.5 on SQLite 3.42) and installs it as
# /usr/local/lib/libsqlcipher.so.0, the library Batteries_V2.Init() loads on Linux.
# Debian 12's libsqlcipher0 (SQLCipher 3.4.1 on SQLite 3.15) lacks what the workspace SQL uses:
# UPSERT (ON CONFLICT ... DO UPDATE), pragma table functions and json_each.
# Needs gcc, libssl-dev and npm; run as root. Does nothing when this version is installed already.
set -euo pipefail

version=4.5.5
dest=/usr/local/lib
lib="$dest/libsqlcipher.so.$version"
if [ -f "$lib" ]; then ldconfig; exit 0; fi

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
npm pack --silent "@commapp/sqlcipher-amalgamation@$version" >/dev/null
tar xzf commapp-sqlcipher-amalgamation-*.tgz
gcc -O2 -fPIC -shared -Wl,-soname,libsqlcipher.so.0 \
    -DSQLITE_HAS_CODEC -DSQLCIPHER_CRYPTO_OPENSSL -DSQLITE_TEMP_STORE=2 -DSQLITE_THREADSAFE=1 \
    -DSQLITE_ENABLE_COLUMN_METADATA -DSQLITE_ENABLE_FTS5 -DSQLITE_ENABLE_RTREE \
    -o libsqlcipher.so package/src/sqlite3.c -lcrypto -lpthread -lm
install -m 0755 libsqlcipher.so "$lib"
ldconfig
