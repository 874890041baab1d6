#!/usr/bin/env python3
"""Stand-in for the SMTP server that 001 (API.Core.Email.EmailService) sends through.

Debian's python3-aiosmtpd does the SMTP work: STARTTLS (required), then AUTH LOGIN/PLAIN against the one
user and password given here. Each accepted message is kept in the mail folder as NNNN.eml (as received)
and NNNN.json (envelope sender and recipients, subject and the decoded HTML body), for a person or a test
to read.

Run: /usr/bin/python3 stubs/smtp/smtp_stub.py --port 2525 --cert cert.pem --key key.pem --dir /tmp/mail \
         --user USER --password PASSWORD
"""
import argparse
import email
import email.policy
import json
import os
import ssl
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword


class Keeper:
    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()
        os.makedirs(folder, exist_ok=True)

    async def handle_DATA(self, server, session, envelope):
        message = email.message_from_bytes(envelope.original_content, policy=email.policy.default)
        body = message.get_body(preferencelist=("html", "plain"))
        record = {
            "mail_from": envelope.mail_from,
            "rcpt_tos": envelope.rcpt_tos,
            "subject": message["Subject"],
            "html": body.get_content() if body is not None else "",
        }
        with self.lock:
            number = len([n for n in os.listdir(self.folder) if n.endswith(".eml")]) + 1
            stem = os.path.join(self.folder, "%04d" % number)
            with open(stem + ".eml", "wb") as f:
                f.write(envelope.original_content)
            with open(stem + ".json", "w", encoding="utf-8") as f:
                json.dump(record, f, ensure_ascii=False, indent=2)
        return "250 Message accepted for delivery"


class Checker:
    def __init__(self, user, password):
        self.user = user
        self.password = password

    def __call__(self, server, session, envelope, mechanism, auth_data):
        if not isinstance(auth_data, LoginPassword):
            return AuthResult(success=False, handled=False)
        ok = auth_data.login.decode() == self.user and auth_data.password.decode() == self.password
        return AuthResult(success=ok)


class CaseBlindSMTP(SMTP):
    # RFC 4954 names SASL mechanisms case-blind; .NET's SmtpClient sends "AUTH login", which aiosmtpd
    # 1.4 matches case by case.
    async def smtp_AUTH(self, arg):
        words = arg.split(" ", 1) if arg else []
        if words:
            words[0] = words[0].upper()
        return await super().smtp_AUTH(" ".join(words))


class TlsController(Controller):
    def __init__(self, handler, context, checker, **kwargs):
        self.context = context
        self.checker = checker
        super().__init__(handler, **kwargs)

    def factory(self):
        return CaseBlindSMTP(self.handler, hostname="localhost", tls_context=self.context, require_starttls=True,
                    auth_required=True, authenticator=self.checker)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=2525)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--dir", required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    args = parser.parse_args()

    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(args.cert, args.key)
    controller = TlsController(Keeper(args.dir), context, Checker(args.user, args.password),
                               hostname=args.host, port=args.port)
    controller.start()
    print("SMTP stand-in on %s:%d, mail kept in %s" % (args.host, args.port, args.dir), flush=True)
    try:
        while True:
            time.sleep(3600)
    finally:
        controller.stop()


if __name__ == "__main__":
    main()
