#!/bin/bash
# Serves the site folder (default src/) on http://127.0.0.1:PORT/ (default 8080) in the foreground:
# nginx on PORT passes every path to Mono's FastCGI server on PORT+1. Ctrl-C or SIGTERM stops both.
# Usage: ./start.sh [site folder] [port]
site=$(realpath "${1:-$(dirname "$0")/src}") port=${2:-8080}
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off; pid $run/nginx.pid; error_log stderr;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$port;
    root $site;
    location / {
      fastcgi_pass 127.0.0.1:$((port + 1));
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) & mono=$!
nginx -p "$run" -c "$run/nginx.conf" & nginx=$!
trap 'kill $mono $nginx 2>/dev/null; wait; rm -rf "$run"' EXIT
trap exit INT TERM
wait -n
