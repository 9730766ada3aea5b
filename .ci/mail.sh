#!/usr/bin/env bash
# The mail servers the tests under tests/Mail need, on 127.0.0.1 (the values of tests/Mail/MailServer.cs):
# postfix takes SMTP with AUTH on port 2525 and delivers through dovecot's LMTP into maildirs;
# dovecot serves them over POP3 on 1110 and IMAP on 1143. Every address @mail.test is a mailbox,
# and every user logs in with the password "secret". Plain authentication without TLS, loopback only.
# Installs what is missing, writes the settings and (re)starts both servers; safe to run again.
set -euo pipefail

packages="postfix dovecot-imapd dovecot-pop3d dovecot-lmtpd"
if ! command -v postfix >/dev/null || [ ! -x /usr/lib/dovecot/imap ] || [ ! -x /usr/lib/dovecot/pop3 ] || [ ! -x /usr/lib/dovecot/lmtp ]; then
    echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
    export DEBIAN_FRONTEND=noninteractive
    apt-get install -y -qq --no-install-recommends $packages >/dev/null 2>&1 \
        || { apt-get update -qq >/dev/null && apt-get install -y -qq --no-install-recommends $packages >/dev/null; }
fi

install -d -o mail -g mail /var/mail/vhosts

conf=/etc/dovecot/welvemex-tests.conf
cat > "$conf" <<'EOF'
protocols = imap pop3 lmtp
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
log_path = /var/log/dovecot-welvemex-tests.log
first_valid_uid = 8
mail_location = maildir:/var/mail/vhosts/%d/%n
passdb {
  driver = static
  args = password=secret
}
userdb {
  driver = static
  args = uid=mail gid=mail home=/var/mail/vhosts/%d/%n allow_all_users=yes
}
service imap-login {
  inet_listener imap {
    port = 1143
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 1110
  }
  inet_listener pop3s {
    port = 0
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
EOF

cat > /etc/postfix/main.cf <<'EOF'
compatibility_level = 3.6
myhostname = localhost
mydestination =
alias_maps =
alias_database =
inet_interfaces = 127.0.0.1
inet_protocols = ipv4
maillog_file = /var/log/postfix-welvemex-tests.log
virtual_mailbox_domains = mail.test
virtual_transport = lmtp:unix:private/dovecot-lmtp
smtpd_reject_unlisted_recipient = no
smtpd_tls_security_level = none
smtpd_sasl_auth_enable = yes
smtpd_sasl_type = dovecot
smtpd_sasl_path = private/auth
smtpd_relay_restrictions = permit_sasl_authenticated, reject_unauth_destination
EOF
# SMTP on 2525 instead of 25, and no chroot (its files are only set up by the init script)
postconf -MX smtp/inet
postconf -M 2525/inet="2525 inet n - n - - smtpd"
postconf -F '*/*/chroot = n'

doveadm -c "$conf" reload >/dev/null 2>&1 || dovecot -c "$conf"
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else postfix start >/dev/null 2>&1; fi

# wait until all three ports answer
for port in 2525 1110 1143; do
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.1
    done
done
