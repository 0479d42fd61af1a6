# Stand-in for the FenraRio site (https://fenrario.example): a plain HTTPS file server.
# It answers GET requests with the files of the folder named on its command line, ignoring the
# query string, and 404 for a missing file. Usage: server.py FOLDER CERT KEY
import http.server
import ssl
import sys
from functools import partial

root, cert, key = sys.argv[1], sys.argv[2], sys.argv[3]
handler = partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
