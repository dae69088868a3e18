"""Stand-in for the two servers the program talks to and that can't be had here: the site
(https://calnenia.net/: its pages, data/quotes.json, app/windows.json) and the public price
ticker (api/v3/ticker/24hr). One HTTPS server on 127.0.0.1:443 answers for both host names, which
stubs/here.sh points at this machine in the hosts file, with a certificate of a local CA.

    python3 server.py DATA CERT KEY

DATA holds site/ (the site's files, read at each request) and ticker.json (symbol -> entry)."""
import http.server
import json
import os
import ssl
import sys
import urllib.parse

DATA, CERT, KEY = sys.argv[1:4]
TICKER = "data-api.binance.vision"
TYPES = {".html": "text/html; charset=utf-8", ".json": "application/json", ".png": "image/png"}


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        if host == TICKER:
            self.ticker(url)
        elif host == "calnenia.net" or host.endswith(".calnenia.net"):
            self.site(urllib.parse.unquote(url.path))
        else:
            self.answer(404, "text/plain", b"unknown host")

    def site(self, path):
        root = os.path.realpath(os.path.join(DATA, "site"))
        f = os.path.realpath(os.path.join(root, path.lstrip("/")))
        if os.path.isdir(f):
            f = os.path.join(f, "index.html")
        if not f.startswith(root + os.sep) or not os.path.isfile(f):
            return self.answer(404, "text/plain", b"not found")
        with open(f, "rb") as data:
            self.answer(200, TYPES.get(os.path.splitext(f)[1], "application/octet-stream"), data.read())

    def ticker(self, url):
        symbol = urllib.parse.parse_qs(url.query).get("symbol", [""])[0]
        with open(os.path.join(DATA, "ticker.json"), encoding="utf-8") as data:
            entries = json.load(data)
        if url.path != "/api/v3/ticker/24hr" or symbol not in entries:
            # The real service refuses an unknown symbol with 400 and an error object.
            return self.answer(400, "application/json", b'{"code":-1121,"msg":"Invalid symbol."}')
        self.answer(200, "application/json", json.dumps(dict(symbol=symbol, **entries[symbol])).encode())

    def answer(self, status, ctype, body):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(CERT, KEY)
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()
