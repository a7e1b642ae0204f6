#!/usr/bin/env bash
# Builds the handler and serves it with Mono's ASP.NET (fastcgi-mono-server4)
# behind nginx on 127.0.0.1:$PORT (default 8080). APPLICATIONS, FASTCGI_PORT and
# PORT may be set; the Mono server is stopped when nginx ends.
set -e
cd "$(dirname "$0")"
port=${PORT:-8080}
fastcgiPort=${FASTCGI_PORT:-9000}
dotnet build -nologo -v quiet src/hyper_security_server
conf=$(mktemp)
fastcgi-mono-server4 /applications=${APPLICATIONS:-/:src/hyper_security_server} /socket=tcp:127.0.0.1:$fastcgiPort &
trap "kill $!; rm -f $conf" EXIT
cat > "$conf" <<CONF
pid $conf.pid;
error_log stderr;
events
{
}
http
{
  access_log off;
  server
  {
    listen 127.0.0.1:$port;
    location /
    {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$fastcgiPort;
    }
  }
}
CONF
nginx -c "$conf" -g "daemon off;"
