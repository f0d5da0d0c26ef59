#!/usr/bin/python3
"""Stand-in for the ephemeris FTPS server and for the internet that getephemeris checks.

Not the real server. It serves FOLDER, read only, as /CurrentDataFiles over FTPS
(explicit TLS) on localhost:2121 to the user and password that getephemeris has,
with a self-signed certificate for localhost that it makes on first start and
trusts for Mono (cert-sync --user). It also answers any HTTP GET on
127.0.0.1:3128 with 200: run getephemeris with http_proxy=http://127.0.0.1:3128
so that its internet check reaches it.

Usage: /usr/bin/python3 stubs/ephemeris_server.py FOLDER
"""
import os
import subprocess
import sys
import threading
from http.server import BaseHTTPRequestHandler, HTTPServer

from OpenSSL import crypto
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.filesystems import AbstractedFS
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CERTFILE = os.path.join(HERE, "localhost.crt")
KEYFILE = os.path.join(HERE, "localhost.key")
DATA_FILES = "/CurrentDataFiles"


def make_certificate():
    key = crypto.PKey()
    key.generate_key(crypto.TYPE_RSA, 2048)
    cert = crypto.X509()
    cert.set_version(2)
    serial = int.from_bytes(os.urandom(8), "big")
    cert.get_subject().CN = "localhost"
    # Mono finds a trusted issuer by its name: each clone's certificate gets a name of its own.
    cert.get_subject().O = "ephemeris server stand-in %016x" % serial
    cert.set_issuer(cert.get_subject())
    cert.set_serial_number(serial)
    cert.gmtime_adj_notBefore(-3600)
    cert.gmtime_adj_notAfter(10 * 365 * 24 * 3600)
    cert.set_pubkey(key)
    cert.add_extensions([
        crypto.X509Extension(b"basicConstraints", True, b"CA:TRUE"),
        crypto.X509Extension(b"subjectAltName", False, b"DNS:localhost"),
    ])
    cert.sign(key, "sha256")
    with open(KEYFILE, "wb") as out:
        out.write(crypto.dump_privatekey(crypto.FILETYPE_PEM, key))
    with open(CERTFILE, "wb") as out:
        out.write(crypto.dump_certificate(crypto.FILETYPE_PEM, cert))


class DataFilesFS(AbstractedFS):
    """The served folder is the user's root; /CurrentDataFiles names it too."""

    def ftpnorm(self, ftppath):
        path = super().ftpnorm(ftppath)
        if path == DATA_FILES or path.startswith(DATA_FILES + "/"):
            path = path[len(DATA_FILES):] or "/"
        return path


class InternetHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, *args):
        pass


def main():
    if len(sys.argv) != 2 or not os.path.isdir(sys.argv[1]):
        sys.exit("usage: ephemeris_server.py FOLDER")
    if not os.path.exists(CERTFILE):
        make_certificate()
    subprocess.run(["cert-sync", "--quiet", "--user", CERTFILE], check=True)

    internet = HTTPServer(("127.0.0.1", 3128), InternetHandler)
    threading.Thread(target=internet.serve_forever, daemon=True).start()

    authorizer = DummyAuthorizer()
    authorizer.add_user("<ftp-user>", "<ftp-password>", os.path.abspath(sys.argv[1]), perm="elr")
    handler = TLS_FTPHandler
    handler.certfile = CERTFILE
    handler.keyfile = KEYFILE
    handler.authorizer = authorizer
    handler.abstracted_fs = DataFilesFS
    server = FTPServer(("localhost", 2121), handler)
    print("serving %s on localhost:2121" % sys.argv[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
