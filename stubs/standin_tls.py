"""The TLS side of the stand-in servers (mailserver.py, trialservice.py): the certificate that
stubs/setup.sh makes for both host names, with what Mono 6.8's TLS client needs."""
import os, ssl

# Mono 6.8's TLS client needs these ciphers and TLS 1.0 allowed, or the handshake fails.
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(os.path.join(os.path.dirname(os.path.abspath(__file__)), "build", "server.pem"))
