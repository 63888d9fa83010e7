#!/usr/bin/env bash
# Builds the engine, lays out the site folder (site/ with web.config, site/bin with the assemblies) and serves it
# on 127.0.0.1:$PORT (8080 by default) through fastcgi-mono-server4 behind nginx. Ctrl-C (or SIGTERM) stops both.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-8080}
SITE=$PWD/site
dotnet build Dralenex.sln -nologo -v q >&2
mkdir -p "$SITE/bin"
cp build/Debug/*.dll build/Debug/ss.exe build/Debug/ss.exe.config "$SITE/bin/"
run=$(mktemp -d)
mkdir -p "$run/temp"
cat > "$run/nginx.conf" <<CONF
daemon off;
user $(id -un) $(id -gn);
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
	access_log off;
	client_body_temp_path $run/temp; fastcgi_temp_path $run/temp; proxy_temp_path $run/temp;
	uwsgi_temp_path $run/temp; scgi_temp_path $run/temp;
	server {
		listen 127.0.0.1:$PORT;
		root $SITE;
		location / {
			fastcgi_pass unix:$run/fastcgi.sock;
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
		}
	}
}
CONF
fastcgi-mono-server4 /applications=/:"$SITE"/ /socket=unix:"$run/fastcgi.sock" >"$run/fastcgi.log" 2>&1 &
fastcgi=$!
nginx -c "$run/nginx.conf" &
nginx=$!
trap 'kill $nginx $fastcgi 2>/dev/null; wait $nginx $fastcgi 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$PORT/"
wait $nginx
