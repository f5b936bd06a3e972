#!/usr/bin/env bash
# Starts the add-in on 127.0.0.1 with its stand-ins; "./start.sh stop" stops them.
#   builds if a source is newer than the build, copies the sample SharePoint site to run/site (a fresh copy each
#   start), starts the site stand-in (stubs/StandInHost), the Quatefen services stand-in (stubs/QuatefenServices),
#   fastcgi-mono-server4 with the web root and nginx in front.
# Ports come from QuatefenSharePoint/Web.config: webapp_url (nginx; fastcgi on the next port), sp_site_url,
# manager_url (the Quatefen services stand-in, which is also gwp_url).
set -eu
cd "$(dirname "$0")"
ROOT=$PWD
WEB=$ROOT/QuatefenSharePoint
RUN=$ROOT/run
export MONO_IOMAP=all

setting() { sed -n "s|.*key=\"$1\" value=\"\([^\"]*\)\".*|\1|p" "$WEB/Web.config"; }
port() { setting "$1" | sed -n 's|^http://127\.0\.0\.1:\([0-9]*\).*|\1|p'; }
WEB_URL=$(setting webapp_url); SITE_URL=$(setting sp_site_url)
SITE_ROOT=$(echo "$SITE_URL" | sed 's|^\(http://[^/]*\).*|\1|')
WEB_PORT=$(port webapp_url); FCGI_PORT=$((WEB_PORT + 1))

stop() {
  for name in nginx fastcgi site services; do
    if [ -f "$RUN/$name.pid" ]; then
      pid=$(cat "$RUN/$name.pid") # only if it is still the process this script started
      ps -p "$pid" -o args= 2>/dev/null | grep -qE "StandInHost|QuatefenServices|fastcgi-mono-server4|nginx" && kill "$pid" || true
      rm -f "$RUN/$name.pid"
    fi
  done
}

wait_for() { # url: until it answers (any HTTP status), at most 180 s
  for _ in $(seq 180); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' "$1")" != "000" ] && return 0
    sleep 1
  done
  echo "start.sh: no answer from $1; see the logs in $RUN" >&2
  return 1
}

stop
[ "${1:-}" = "stop" ] && { echo "stopped"; exit 0; }

for tool in dotnet mono fastcgi-mono-server4 nginx curl; do
  command -v "$tool" >/dev/null || { echo "start.sh: $tool is missing (apt-get install mono-complete mono-fastcgi-server4 nginx-light curl)" >&2; exit 1; }
done

DLL=$WEB/bin/QuatefenSharePoint.dll
HOST=$ROOT/stubs/StandInHost/bin/StandInHost.exe
SERVICES=$ROOT/stubs/QuatefenServices/bin/QuatefenServices.exe
if [ ! -f "$DLL" ] || [ ! -f "$HOST" ] || [ ! -f "$SERVICES" ] || [ -n "$(find QuatefenSharePoint/src KHelperFunctions/src stubs -newer "$DLL" \( -name '*.cs' -o -name '*.csproj' \) | head -n 1)" ]; then
  dotnet build "$WEB/QuatefenSharePoint.csproj" -nologo -v q
  dotnet build stubs/StandInHost/StandInHost.csproj -nologo -v q
  dotnet build stubs/QuatefenServices/QuatefenServices.csproj -nologo -v q
fi

mkdir -p "$RUN/logs" "$RUN/nginx"
rm -rf "$RUN/site"
cp -r stubs/SharePoint/SampleSite "$RUN/site"

nohup mono "$HOST" "$WEB/Web.config" >"$RUN/site.log" 2>&1 &
echo $! >"$RUN/site.pid"
# Key pairs of the registered users are made at its first start and kept in run/quatefen-services.
nohup mono "$SERVICES" "$(port manager_url)" "$RUN/quatefen-services" >"$RUN/services.log" 2>&1 &
echo $! >"$RUN/services.pid"

# The web root is the working folder, so the relative folders in Web.config land under run/.
(cd "$WEB" && exec nohup fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:$FCGI_PORT >"$RUN/fastcgi.log" 2>&1) &
echo $! >"$RUN/fastcgi.pid"

cat >"$RUN/nginx/nginx.conf" <<EOF
daemon off;
user $(id -un) $(id -gn);
worker_processes 1;
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events { worker_connections 64; }
http {
  access_log $RUN/nginx/access.log;
  client_body_temp_path $RUN/nginx/body;
  fastcgi_temp_path $RUN/nginx/fastcgi;
  proxy_temp_path $RUN/nginx/proxy;
  uwsgi_temp_path $RUN/nginx/uwsgi;
  scgi_temp_path $RUN/nginx/scgi;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $WEB;
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
EOF
nohup nginx -p "$RUN/nginx" -c "$RUN/nginx/nginx.conf" -e "$RUN/nginx/error.log" >"$RUN/nginx/stdout.log" 2>&1 &
echo $! >"$RUN/nginx.pid"

wait_for "$SITE_ROOT/launch"
wait_for "$(setting manager_url)HybridAuth/ConnectDirect"
wait_for "$WEB_URL"
cat <<EOF
Quatefen SharePoint add-in: $WEB_URL (Home), ${WEB_URL}Error
SharePoint site stand-in:   $SITE_URL (folder run/site, users alice, bob, carol, dave @contoso.test)
Launch as SharePoint does:  $SITE_ROOT/launch?user=alice@contoso.test&action=Encrypt&item=2
                            (action Encrypt, Decrypt or Synchronise; item 1 = folder Reports, 2-3 = its files, 4 = budget.csv)
Quatefen services stand-in: $(setting manager_url) (GWPService.asmx; HybridAuth/ConnectDirect signs in alice, bob, carol)
Install the add-in:         $SITE_ROOT/install (the AppInstalled event to ${WEB_URL}Services/AppEventReceiver.svc)
Logs: run/logs, run/fastcgi.log, run/site.log, run/services.log.  Stop: ./start.sh stop
EOF
