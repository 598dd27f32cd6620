#!/usr/bin/env bash
# Starts (or stops) a local prosody on 127.0.0.1:5222 with the accounts alice and bob
# (passwords alicepw and bobpw), its data in a temporary folder.
set -e
dir=${ZIM_PROSODY_DIR:-/tmp/zim-prosody}
if [ "$1" = stop ]; then
	[ -f "$dir/prosody.pid" ] && kill "$(cat "$dir/prosody.pid")" 2>/dev/null || true
	exit 0
fi
rm -rf "$dir"; mkdir -p "$dir/data"
cat > "$dir/prosody.cfg.lua" <<CFG
run_as_root = true
daemonize = false
pidfile = "$dir/prosody.pid"
data_path = "$dir/data"
interfaces = { "127.0.0.1" }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
modules_enabled = { "roster"; "saslauth"; "disco"; "presence"; "message"; "iq"; "posix" }
modules_disabled = { "s2s"; "tls" }
log = { error = "$dir/prosody.err" }
VirtualHost "localhost"
CFG
prosodyctl --config "$dir/prosody.cfg.lua" register alice localhost alicepw
prosodyctl --config "$dir/prosody.cfg.lua" register bob localhost bobpw
prosody --config "$dir/prosody.cfg.lua" -F > "$dir/prosody.log" 2>&1 &
for i in $(seq 50); do
	(echo > /dev/tcp/127.0.0.1/5222) 2>/dev/null && exit 0
	sleep 0.2
done
echo "prosody did not start" >&2; cat "$dir/prosody.log" >&2; exit 1
