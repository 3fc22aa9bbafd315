"""Stand-in for the mail server smtp.ionos.co.uk:587, which can't be reached here.

Usage: /usr/bin/python3 stubs/mailserver.py MAILBOX-PASSWORD MAIL-FOLDER
Listens on 127.0.0.1:587, requires STARTTLS, accepts AUTH only with the given password and saves
each accepted message as a .eml file in MAIL-FOLDER. Needs stubs/setup.sh to have run (certificate, hosts).
"""
import os, sys, tempfile, threading
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult
from standin_tls import context

password, folder = sys.argv[1].encode(), sys.argv[2]
os.makedirs(folder, exist_ok=True)


def authenticate(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.password == password, handled=False)


class Mailbox:
    async def handle_DATA(self, server, session, envelope):
        with os.fdopen(tempfile.mkstemp(".eml", dir=folder)[0], "wb") as saved:
            saved.write(envelope.original_content)
        return "250 Message accepted for delivery"


controller = Controller(Mailbox(), hostname="127.0.0.1", port=587, tls_context=context,
                        require_starttls=True, authenticator=authenticate, auth_require_tls=True)
controller.start()
print("listening", flush=True)
threading.Event().wait()
