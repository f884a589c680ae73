#!/usr/bin/env python3
"""A stand-in for the update feed's host, a server these machines lack: a small HTTPS static file
server for this machine only (127.0.0.1), with a self-signed certificate for localhost.

    python3 stubs/feed/serve.py FOLDER [PORT]      serves FOLDER (a feed JSON and a release zip)
    python3 stubs/feed/serve.py --cert             only makes the certificate

The certificate is made once with openssl, beside this file (localhost.crt, localhost.key).
Mono trusts it after: cert-sync --user stubs/feed/localhost.crt
"""
import functools, http.server, os, ssl, subprocess, sys, uuid

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, "localhost.crt"), os.path.join(HERE, "localhost.key")


# Each certificate gets a subject of its own, so that Mono, which looks up issuers by subject, never
# takes an older one of another checkout for it.
def make_cert():
    if not os.path.exists(CERT):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-subj", "/O=Ocean Drive feed stand-in %s/CN=localhost" % uuid.uuid4().hex, "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
                        "-keyout", KEY, "-out", CERT], check=True, capture_output=True)


def main():
    make_cert()
    if sys.argv[1:] == ["--cert"]:
        return
    folder, port = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 8443
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving %s at https://localhost:%d/" % (folder, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
