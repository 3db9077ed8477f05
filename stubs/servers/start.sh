#!/usr/bin/env bash
# Stands in for the remote servers VelriLia talks to: a local CA trusted by the system, every host name the code
# names mapped to 127.0.0.1, and Debian's dovecot (IMAP), postfix (SMTP), radicale (CalDAV), nginx (HTTPS, WebDAV),
# openssh (SFTP), vsftpd (FTP/FTPS), moto_server (S3) and CloudStandIn (the other HTTP APIs; LibreOffice converts previews).
# Run as root: `start.sh` starts (safe to run twice), `start.sh stop` stops only what it started.
set -euo pipefail
S=/var/lib/velrilia-servers; LOG=/var/log/velrilia-servers; RUN=$S/run; HERE=$(cd "$(dirname "$0")" && pwd)
[ "$(id -u)" = 0 ] || { echo "start.sh: run as root" >&2; exit 1; }
running() { [ -f "$RUN/$1.pid" ] && kill -0 "$(cat "$RUN/$1.pid")" 2>/dev/null; }
if [ "${1:-}" = stop ]; then
  running postfix && postfix stop >/dev/null 2>&1
  for p in "$RUN"/*.pid; do [ -f "$p" ] && { kill -- "-$(cat "$p")" 2>/dev/null || true; rm -f "$p"; }; done; echo "servers stopped"; exit 0
fi
mkdir -p "$RUN" "$LOG"; chmod 755 "$S"

MAIL_HOSTS="imap.yandex.ru imap.gmail.com imap.mail.ru smtp.yandex.ru smtp.gmail.com smtp.mail.ru"
DAV_HOSTS="caldav.yandex.ru calendar.mail.ru webdav.cloud.mail.ru"
# Served by CloudStandIn through nginx (API hosts, Yandex Disk transfer hosts, and pages the app only opens).
APP_HOSTS="cloud-service.example office.example api.example reports.example diagnostics.example downloads.example
 app.example feedback.example updates.example assistant-guide.example oauth.yandex.ru login.yandex.ru cloud-api.yandex.net
 downloader.disk.yandex.net uploader.disk.yandex.net ngw.devices.sberbank.ru api.giga.chat ai.api.cloud.yandex.net
 id.vk.ru t.me help.mail.ru developers.sber.ru aistudio.yandex.ru"
FILE_HOSTS="files.example s3.example"
ALL=$(echo $MAIL_HOSTS $DAV_HOSTS $APP_HOSTS $FILE_HOSTS)

# --- packages (Debian only; services are kept from starting during the install)
PKGS="dovecot-imapd dovecot-lmtpd postfix radicale nginx libnginx-mod-http-dav-ext openssh-server vsftpd openssl ca-certificates curl
 libreoffice-writer-nogui libreoffice-calc-nogui"
need=$(for p in $PKGS; do dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q ' installed' || echo "$p"; done)
if [ -n "$need" ]; then
  echo "installing:" $need
  nopol=; [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' >/usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; nopol=1; }
  trap '[ -z "$nopol" ] || rm -f /usr/sbin/policy-rc.d' EXIT
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  export DEBIAN_FRONTEND=noninteractive
  { apt-get update -q && apt-get install -y -q -o Dpkg::Options::=--force-confold $need; } >>"$LOG/apt.log" 2>&1 || { echo "apt-get failed, see $LOG/apt.log" >&2; exit 1; }
fi

# --- certificate authority and one server certificate for every host name
mkdir -p "$S/ca"; cd "$S/ca"
[ -f ca.key ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=VelriLia local servers CA" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
san="DNS:localhost,IP:127.0.0.1$(printf ',DNS:%s' $ALL)"
if [ "$(cat san.txt 2>/dev/null)" != "$san" ] || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1; then
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=velrilia-local-servers" 2>/dev/null
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 825 2>/dev/null \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "$san")
  echo "$san" >san.txt
fi
chmod 600 ca.key server.key
if ! cmp -s ca.crt /usr/local/share/ca-certificates/velrilia-local-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/velrilia-local-ca.crt; update-ca-certificates >/dev/null 2>&1
fi
CRT=$S/ca/server.crt KEY=$S/ca/server.key

# --- /etc/hosts (one marked block, rewritten in place so a bind-mounted file works)
hosts=$(sed '/^# velrilia-servers begin/,/^# velrilia-servers end/d' /etc/hosts)
printf '%s\n# velrilia-servers begin\n%s\n# velrilia-servers end\n' "$hosts" "$(printf '127.0.0.1 %s\n' $ALL)" >/etc/hosts

# --- users: vmail owns every mailbox; "velrilia" is the SFTP/FTP test user
id vmail >/dev/null 2>&1 || useradd -r -U -d "$S/mail" -s /usr/sbin/nologin vmail
id velrilia >/dev/null 2>&1 || useradd -M -d "$S/files" -s /bin/sh velrilia
echo velrilia:velrilia-pass | chpasswd
if [ ! -d "$S/files/Documents" ]; then
  mkdir -p "$S/files/Documents"; echo "Plan for the quarter." >"$S/files/Documents/plan.txt"; echo "Shared readme." >"$S/files/readme.txt"
  chown -R velrilia:velrilia "$S/files"
fi
mkdir -p "$S/mail" && chown vmail:vmail "$S/mail"

start() { # name command...: runs a foreground program in the background unless its pid file is live
  local n=$1; shift
  if running "$n"; then echo "$n: already running (pid $(cat "$RUN/$n.pid"))"; return 1; fi
  setsid "$@" >>"$LOG/$n.log" 2>&1 </dev/null & echo $! >"$RUN/$n.pid"
}
reload() { running "$1" && kill -HUP "$(cat "$RUN/$1.pid")"; }
port_up() { for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.5; done; return 1; }

# --- dovecot: IMAP 993 for the three providers, SASL and LMTP for postfix
for u in ann@yandex.ru bob@gmail.com eve@mail.ru; do echo "$u:{PLAIN}${u%@*}-app-pass:$(id -u vmail):$(id -g vmail)::$S/mail/${u#*@}/${u%@*}::"; done >"$S/dovecot.passwd"
cat >"$S/dovecot.conf" <<EOF
# Stands in for the IMAP servers imap.yandex.ru, imap.gmail.com and imap.mail.ru (and postfix's SASL and delivery).
protocols = imap lmtp
listen = 127.0.0.1
base_dir = /run/velrilia-dovecot/
instance_name = velrilia-dovecot
log_path = $LOG/dovecot.log
ssl = required
ssl_cert = <$CRT
ssl_key = <$KEY
auth_mechanisms = plain login
# Yandex logins are the local part only ("ann" is ann@yandex.ru).
auth_default_realm = yandex.ru
auth_username_format = %Lu
mail_location = maildir:$S/mail/%d/%n
passdb {
  driver = passwd-file
  args = scheme=PLAIN $S/dovecot.passwd
}
userdb {
  driver = passwd-file
  args = $S/dovecot.passwd
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Spam {
    special_use = \Junk
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
protocol lmtp {
  postmaster_address = postmaster@localhost
}
protocol imap {
  mail_max_userip_connections = 50
}
EOF
start dovecot dovecot -F -c "$S/dovecot.conf" || reload dovecot
port_up 993 || echo "dovecot: not listening on 993, see $LOG/dovecot.log" >&2
msg() { # kind, user, sender: one seeded message
  local h="From: $3\nTo: $2\nDate: $(date -R)\nMessage-ID: <$1.$2>\nMIME-Version: 1.0\n"
  case $1 in
    welcome) printf '%bSubject: Welcome to your test mailbox\nContent-Type: text/plain; charset=utf-8\n\nHello, this mailbox belongs to %s.\n' "$h" "$2" ;;
    digest) printf '%bSubject: Weekly digest\nContent-Type: text/html; charset=utf-8\n\n<html><body><h1>Digest</h1><p>Three <b>new</b> documents are waiting.</p></body></html>\n' "$h" ;;
    report) printf '%bSubject: Report attached\nContent-Type: multipart/mixed; boundary="b1"\n\n--b1\nContent-Type: text/plain; charset=utf-8\n\nThe report is attached.\n--b1\nContent-Type: text/csv; name="report.csv"\nContent-Disposition: attachment; filename="report.csv"\nContent-Transfer-Encoding: base64\n\n%s\n--b1--\n' "$h" "$(printf 'month,total\nJanuary,42\nFebruary,17\n' | base64 -w 76)" ;;
  esac
}
for u in ann@yandex.ru:eve@mail.ru bob@gmail.com:ann@yandex.ru eve@mail.ru:bob@gmail.com; do
  to=${u%%:*}; [ -d "$S/mail/${to#*@}/${to%@*}" ] && continue
  for k in welcome digest report; do msg $k "$to" "${u#*:}" | doveadm -c "$S/dovecot.conf" save -u "$to" || echo "dovecot: seeding $to failed" >&2; done
done

# --- postfix: SMTPS 465 with SASL through dovecot, delivering the three domains to dovecot over LMTP
[ -f /etc/postfix/main.cf ] || touch /etc/postfix/main.cf
postconf -e compatibility_level=3.6 myhostname=mail.velrilia.test mydestination=localhost inet_interfaces=loopback-only \
  inet_protocols=ipv4 alias_maps= alias_database= maillog_file="$LOG/postfix.log" "virtual_mailbox_domains=yandex.ru gmail.com mail.ru" \
  virtual_transport=lmtp:unix:private/dovecot-lmtp smtpd_tls_cert_file="$CRT" smtpd_tls_key_file="$KEY" smtpd_sasl_type=dovecot \
  smtpd_sasl_path=private/auth "smtpd_relay_restrictions=permit_sasl_authenticated permit_mynetworks defer_unauth_destination" \
  message_size_limit=36700160
postconf -F '*/*/chroot=n'
postconf -M smtps/inet="smtps inet n - n - - smtpd -o smtpd_tls_wrappermode=yes -o smtpd_sasl_auth_enable=yes -o smtpd_client_restrictions=permit_sasl_authenticated,reject"
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else start postfix postfix start-fg || true; fi
port_up 465 || echo "postfix: not listening on 465, see $LOG/postfix.log" >&2

# --- radicale: CalDAV for caldav.yandex.ru and calendar.mail.ru (behind nginx); one calendar per user
printf '%s\n' 'ann@yandex.ru:ann-app-pass' 'eve@mail.ru:eve-app-pass' >"$S/radicale.users"
for c in "ann@yandex.ru:Ann (Yandex):#FC3F1D" "eve@mail.ru:Eve (Mail.ru):#168DE2"; do
  IFS=: read -r u name color <<<"$c"; dir=$S/radicale/collection-root/$u/calendar
  [ -d "$dir" ] && continue; mkdir -p "$dir"
  printf '{"tag": "VCALENDAR", "D:displayname": "%s", "ICAL:calendar-color": "%s", "C:supported-calendar-component-set": "VEVENT"}' "$name" "$color" >"$dir/.Radicale.props"
  day=$(date -u -d tomorrow +%Y%m%d)
  printf 'BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//velrilia-servers//EN\r\nBEGIN:VEVENT\r\nUID:welcome-%s@velrilia-servers\r\nDTSTAMP:%sT080000Z\r\nDTSTART:%sT100000Z\r\nDTEND:%sT110000Z\r\nSUMMARY:Planning meeting\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n' "${u%@*}" "$day" "$day" "$day" >"$dir/welcome.ics"
done
chown -R radicale:radicale "$S/radicale"; chown radicale "$S/radicale.users"
cat >"$S/radicale.conf" <<EOF
# Stands in for the CalDAV servers caldav.yandex.ru and calendar.mail.ru (nginx terminates TLS).
[server]
hosts = 127.0.0.1:5232
[auth]
type = htpasswd
htpasswd_filename = $S/radicale.users
htpasswd_encryption = plain
[storage]
filesystem_folder = $S/radicale
[rights]
type = owner_only
EOF
start radicale setpriv --reuid=radicale --regid=radicale --init-groups radicale -C "$S/radicale.conf" || true

# --- Mail.ru Cloud WebDAV content (nginx dav): one folder per user
printf 'eve@mail.ru:%s\n' "$(openssl passwd -apr1 eve-app-pass)" >"$S/webdav.htpasswd"
if [ ! -d "$S/webdav/eve@mail.ru" ]; then
  mkdir -p "$S/webdav/eve@mail.ru/Documents"; echo "Notes kept in Mail.ru Cloud." >"$S/webdav/eve@mail.ru/notes.txt"
  printf 'item,count\npens,12\n' >"$S/webdav/eve@mail.ru/Documents/inventory.csv"
fi
mkdir -p "$S/nginx-tmp"; chown -R www-data:www-data "$S/webdav" "$S/nginx-tmp"

# --- nginx: 443 and 9443 with the CA's certificate, each host passed to its server
cat >"$S/nginx.conf" <<EOF
# Stands in for the HTTPS front of every web host VelriLia names (TLS, WebDAV, proxy to radicale and CloudStandIn).
include /etc/nginx/modules-enabled/*.conf;
daemon off;
user www-data;
worker_processes 2;
pid /run/velrilia-nginx.pid;
error_log $LOG/nginx-error.log;
events {}
http {
  include /etc/nginx/mime.types;
  access_log $LOG/nginx-access.log;
  client_body_temp_path $S/nginx-tmp/body;
  proxy_temp_path $S/nginx-tmp/proxy;
  client_max_body_size 0;
  ssl_certificate $CRT;
  ssl_certificate_key $KEY;
  # A Yandex OAuth token ("Authorization: OAuth ...") on caldav.yandex.ru is checked by the OAuth stand-in (CloudStandIn)
  # and reaches radicale as its user's password; passwords pass unchanged.
  map \$http_authorization \$yandex_token { "~^OAuth\s+(?<t>\S+)\$" \$t; }
  map "\$host \$yandex_user" \$caldav_authorization { default \$http_authorization;$(while IFS=: read -r u p; do
    printf ' "caldav.yandex.ru %s" "Basic %s";' "$u" "$(printf '%s:%s' "$u" "$p" | base64 -w0)"; done <"$S/radicale.users") }
  server {
    listen 127.0.0.1:443 ssl;
    server_name caldav.yandex.ru calendar.mail.ru;
    location / {
      auth_request /yandex-token; auth_request_set \$yandex_user \$upstream_http_x_email; proxy_set_header Authorization \$caldav_authorization;
      proxy_pass http://127.0.0.1:5232; proxy_set_header Host \$host; proxy_set_header X-Forwarded-Proto https;
    }
    location = /yandex-token {
      internal; if (\$yandex_token = "") { return 204; }
      proxy_pass http://127.0.0.1:8088/oauth2/tokeninfo?access_token=\$yandex_token; proxy_pass_request_body off; proxy_set_header Content-Length "";
    }
  }
  server {
    listen 127.0.0.1:443 ssl;
    server_name webdav.cloud.mail.ru;
    auth_basic "Mail.ru Cloud";
    auth_basic_user_file $S/webdav.htpasswd;
    root $S/webdav/\$remote_user;
    dav_methods PUT DELETE MKCOL COPY MOVE;
    dav_ext_methods PROPFIND OPTIONS;
    dav_access user:rw group:rw all:r;
    location / {
      set \$c "\$request_method\$http_if_none_match";
      if (-e \$request_filename) { set \$c "\$c+"; }
      if (\$c = "PUT*+") { return 412; }
    }
  }
  server {
    listen 127.0.0.1:443 ssl default_server;
    listen 127.0.0.1:9443 ssl default_server;
    location / {
      proxy_pass http://127.0.0.1:8088; proxy_set_header Host \$http_host; proxy_set_header X-Forwarded-Proto https;
      proxy_set_header X-Forwarded-For \$remote_addr; proxy_buffering off; proxy_request_buffering off; proxy_read_timeout 600s;
    }
  }
}
EOF
nginx -t -c "$S/nginx.conf" >>"$LOG/nginx-error.log" 2>&1 || { echo "nginx: bad configuration, see $LOG/nginx-error.log" >&2; exit 1; }
start nginx nginx -c "$S/nginx.conf" || reload nginx

# --- openssh: SFTP only, on 127.0.0.1:2222
mkdir -p "$S/ssh" /run/sshd
[ -f "$S/ssh/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$S/ssh/host_ed25519"
cat >"$S/ssh/sshd_config" <<EOF
# Stands in for a user's SFTP server (document storage over SFTP).
Port 2222
ListenAddress 127.0.0.1
HostKey $S/ssh/host_ed25519
PidFile /run/velrilia-sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers velrilia
Subsystem sftp internal-sftp
ForceCommand internal-sftp
EOF
start sftp /usr/sbin/sshd -D -f "$S/ssh/sshd_config" -E "$LOG/sftp.log" || reload sftp

# --- vsftpd: FTP with explicit TLS on 127.0.0.1:2121
cat >"$S/vsftpd.conf" <<EOF
# Stands in for a user's FTP/FTPS server (document storage over FTP).
listen=YES
listen_address=127.0.0.1
listen_port=2121
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
userlist_enable=YES
userlist_deny=NO
userlist_file=$S/vsftpd.users
pam_service_name=vsftpd
ssl_enable=YES
rsa_cert_file=$CRT
rsa_private_key_file=$KEY
force_local_logins_ssl=NO
force_local_data_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
pasv_min_port=30000
pasv_max_port=30100
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
secure_chroot_dir=/var/run/vsftpd/empty
xferlog_enable=YES
vsftpd_log_file=$LOG/vsftpd.log
EOF
echo velrilia >"$S/vsftpd.users"; mkdir -p /var/run/vsftpd/empty
start ftp vsftpd "$S/vsftpd.conf" || true

# --- moto_server: S3 with TLS on https://s3.example:9000, bucket velrilia-docs
MOTO=$(command -v moto_server || true); [ -n "$MOTO" ] || ! python3 -c 'import moto.server' 2>/dev/null || MOTO="python3 -m moto.server"
if [ -n "$MOTO" ]; then
  if S3_IGNORE_SUBDOMAIN_BUCKETNAME=true start s3 $MOTO -H 127.0.0.1 -p 9000 -c "$CRT" -k "$KEY"; then
    s3=(curl -sf --aws-sigv4 aws:amz:us-east-1:s3 --user velrilia:velrilia-secret -X PUT https://s3.example:9000/velrilia-docs)
    port_up 9000 && "${s3[@]}" >/dev/null && "${s3[@]}/Documents/s3-note.txt" -H 'Content-Type: text/plain' --data-binary 'Stored in S3.' >/dev/null \
      || echo "s3: bucket not created, see $LOG/s3.log" >&2
  fi
else echo "s3: moto_server not found (pip package moto), S3 skipped" >&2; fi

# --- CloudStandIn (ASP.NET Core) on 127.0.0.1:8088 for every other HTTPS host, restarted when its sources or the app's
# files it reads (the consent document, the assistant's functions) differ from those it runs with; it is built beside
# the running copy, so it is down only while it restarts
proj=$(ls "$HERE"/CloudStandIn/*.csproj 2>/dev/null | head -1 || true); name=$(basename "${proj:-x}" .csproj); repo=$(cd "$HERE/../.." && pwd)
stamp=$(cat "$HERE"/CloudStandIn/*.* "${CLOUD_STANDIN_CONSENT:-$repo/001_VelriLia/src/Resources/Raw/Legal/consent.json}" \
  "$repo/001_VelriLia/src/Resources/AssistantFunctions.json" 2>/dev/null | sha256sum || true)
if [ -z "$proj" ]; then echo "cloud: stubs/servers/CloudStandIn not present, the API hosts answer 502" >&2
elif running cloud && [ "$(cat "$RUN/cloud.stamp" 2>/dev/null)" = "$stamp" ]; then echo "cloud: already running (pid $(cat "$RUN/cloud.pid"))"
elif dotnet build -nologo -v q -c Release -nodeReuse:false -p:UseSharedCompilation=false --artifacts-path "$S/cloud-next" "$proj" >"$LOG/cloud-build.log" 2>&1; then
  if running cloud; then p=$(cat "$RUN/cloud.pid"); kill -- "-$p"; while kill -0 "$p" 2>/dev/null; do sleep 0.2; done; fi
  rm -rf "$S/cloud-build"; mkdir -p "$S/cloud-build"; cp -a "$S/cloud-next/bin" "$S/cloud-build/"; echo "$stamp" >"$RUN/cloud.stamp"
  cd "$HERE/CloudStandIn"; ASPNETCORE_URLS=http://127.0.0.1:8088 CLOUD_STANDIN_DATA=$S/cloud CLOUD_STANDIN_LOG=$LOG/cloud-outbox.log \
    CLOUD_STANDIN_REPO=$repo start cloud dotnet "$S/cloud-build/bin/$name/release/$name.dll" --port 8088
  port_up 8088 || echo "cloud: not listening on 8088, see $LOG/cloud.log" >&2
else echo "cloud: build failed, see $LOG/cloud-build.log" >&2; fi

# --- summary
status() { (exec 3<>/dev/tcp/127.0.0.1/$2) 2>/dev/null && echo "  up    $1" || echo "  DOWN  $1"; }
echo "servers (logs in $LOG, state in $S, CA $S/ca/ca.crt):"
status "IMAP 993 (dovecot)" 993; status "SMTP 465 (postfix)" 465; status "HTTPS 443 (nginx)" 443; status "HTTPS 9443 (nginx)" 9443
status "CalDAV 5232 (radicale, behind 443)" 5232; status "SFTP 2222 (openssh, $(ssh-keygen -lf "$S/ssh/host_ed25519.pub" -E sha256 | cut -d' ' -f2))" 2222
status "FTP/FTPS 2121 (vsftpd)" 2121; status "S3 9000 (moto_server, https://s3.example:9000)" 9000; status "CloudStandIn 8088" 8088
