# Test FTP server: pyftpdlib on 127.0.0.1, plain FTP and explicit FTPS (AUTH TLS) on port 21,
# implicit FTPS (TLS from connect) on port 990. Files in HOME/unreadable are listed but cannot be
# read. Usage: ftp_server.py HOME USER PASSWORD CERT KEY
import os
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

home, user, password, cert, key = sys.argv[1:6]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, home, perm="elradfmwMT")
os.makedirs(os.path.join(home, "unreadable"), exist_ok=True)
authorizer.override_perm(user, os.path.join(home, "unreadable"), "el", recursive=True)


class Handler(TLS_FTPHandler):
    pass


class ImplicitHandler(TLS_FTPHandler):
    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        TLS_FTPHandler.handle(self)


for handler in (Handler, ImplicitHandler):
    handler.authorizer = authorizer
    handler.certfile = cert
    handler.keyfile = key
    handler.permit_privileged_ports = True

FTPServer(("127.0.0.1", 990), ImplicitHandler)
server = FTPServer(("127.0.0.1", 21), Handler)
print("ready", flush=True)
server.serve_forever()
