#!/usr/bin/env bash
# Local servers for the supplier-mail and mobile-push jobs, on 127.0.0.1 only. Run as root; safe to
# run again (it only starts what is not already running).
#  - A loopback certificate (CN/SAN localhost, 127.0.0.1) that this machine trusts, in
#    /etc/belvinex-loopback/loopback.{crt,key}: Dovecot serves it, and so does the push stand-in
#    (stubs/ApplePushStandIn).
#  - Dovecot IMAP (Debian's dovecot-imapd) with its own config, IMAPS on 127.0.0.1:$BELVINEX_IMAP_PORT
#    (default 10993), one mailbox: fornitori.belvinex@gmail.com / listinifornitori.
set -euo pipefail
PORT="${BELVINEX_IMAP_PORT:-10993}"
MAIL_USER="fornitori.belvinex@gmail.com"
MAIL_PASSWORD="listinifornitori"
CERT_DIR=/etc/belvinex-loopback
CONF_DIR=/etc/belvinex-imap
MAIL_DIR=/var/lib/belvinex-imap

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }

if ! command -v dovecot >/dev/null || [ ! -x /usr/lib/dovecot/imap ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd >/dev/null
fi

mkdir -p "$CERT_DIR"
if [ ! -s "$CERT_DIR/loopback.crt" ] || [ ! -s "$CERT_DIR/loopback.key" ]; then
    openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -noenc -days 3650 \
        -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$CERT_DIR/loopback.key" -out "$CERT_DIR/loopback.crt" 2>/dev/null
    chmod 600 "$CERT_DIR/loopback.key"
fi
if ! cmp -s "$CERT_DIR/loopback.crt" /usr/local/share/ca-certificates/belvinex-loopback.crt; then
    cp "$CERT_DIR/loopback.crt" /usr/local/share/ca-certificates/belvinex-loopback.crt
    update-ca-certificates >/dev/null 2>&1
fi

id belvinex-mail >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin belvinex-mail
mkdir -p "$CONF_DIR" "$MAIL_DIR"
chown belvinex-mail:belvinex-mail "$MAIL_DIR"
if ! grep -q "^$MAIL_USER:" "$CONF_DIR/users" 2>/dev/null; then
    echo "$MAIL_USER:{SHA512-CRYPT}$(openssl passwd -6 "$MAIL_PASSWORD")" > "$CONF_DIR/users"
fi
cat > "$CONF_DIR/dovecot.conf" <<EOF
# Written by .ci/imap-setup.sh: loopback IMAPS mailbox for BelviNex supplier price lists.
base_dir = /run/belvinex-imap
instance_name = belvinex-imap
protocols = imap
listen = 127.0.0.1
log_path = /var/log/belvinex-imap.log
ssl = required
ssl_cert = <$CERT_DIR/loopback.crt
ssl_key = <$CERT_DIR/loopback.key
ssl_dh = </usr/share/dovecot/dh.pem
auth_mechanisms = plain login
passdb {
  driver = passwd-file
  args = $CONF_DIR/users
}
userdb {
  driver = static
  args = uid=belvinex-mail gid=belvinex-mail home=$MAIL_DIR/%n
}
mail_location = maildir:~/Maildir
namespace inbox {
  inbox = yes
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = $PORT
    ssl = yes
  }
}
EOF

if ! listening; then
    dovecot -c "$CONF_DIR/dovecot.conf" </dev/null >>/var/log/belvinex-imap.log 2>&1
    for _ in $(seq 1 50); do listening && break; sleep 0.2; done
fi
listening || { echo "imap-setup: Dovecot is not listening on 127.0.0.1:$PORT (see /var/log/belvinex-imap.log)" >&2; exit 1; }
echo "imap-setup: IMAPS on 127.0.0.1:$PORT, user $MAIL_USER"
