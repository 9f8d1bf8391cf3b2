#!/usr/bin/env python3
"""Stand-in für Schulserver und öffentlichen Update-Server: liefert einen Ordner statisch aus,
über HTTP oder mit --tls ORDNER über HTTPS mit einem Wegwerf-Zertifikat für localhost (ca.crt ist
die ausstellende Wegwerf-CA, die der Aufrufer vertrauen lässt).
Aufruf: serve.py ORDNER ADRESSE PORT [--tls ZERTIFIKATORDNER]"""
import functools
import http.server
import os
import ssl
import subprocess
import sys


def make_certificate(folder):
    if os.path.exists(os.path.join(folder, "server.crt")):
        return
    os.makedirs(folder, exist_ok=True)
    f = lambda name: os.path.join(folder, name)
    def openssl(*args):
        subprocess.run(["openssl", *args], check=True, capture_output=True)
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=BelveLix Wegwerf-CA",
            "-keyout", f("ca.key"), "-out", f("ca.crt"))
    openssl("req", "-new", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=localhost",
            "-addext", "subjectAltName=DNS:localhost", "-keyout", f("server.key"), "-out", f("server.csr"))
    openssl("x509", "-req", "-in", f("server.csr"), "-CA", f("ca.crt"), "-CAkey", f("ca.key"), "-CAcreateserial",
            "-days", "30", "-copy_extensions", "copy", "-out", f("server.crt"))


def main():
    folder, address, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    server = http.server.ThreadingHTTPServer((address, port), handler)
    scheme = "http"
    if len(sys.argv) > 5 and sys.argv[4] == "--tls":
        make_certificate(sys.argv[5])
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(sys.argv[5], "server.crt"), os.path.join(sys.argv[5], "server.key"))
        server.socket = context.wrap_socket(server.socket, server_side=True)
        scheme = "https"
    print(f"Stand-in-Server: {scheme}://{address}:{port}/ liefert {folder}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
