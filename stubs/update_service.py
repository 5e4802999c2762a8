#!/usr/bin/env python3
"""Stand-in for the publisher's 4Story Classic update service, which cannot be had here.

Usage: update_service.py RELEASE_FOLDER STATUS_JSON TRUST_JSON PORT   (PORT 0 picks a free one)
Makes a catalog signing key and a self-signed TLS certificate for localhost with the openssl
command, writes the matching trust.json, then serves on 127.0.0.1 over HTTPS:
  GET /status?nonce=N      the status file (online, message, news) with schemaVersion, nonce, releaseId
  GET /catalog/RELEASEID   the signed catalog of every file under the release folder
  GET /objects/SHA256      a file's bytes
The release folder and the status file are read afresh on each request."""
import base64, hashlib, http.server, json, os, ssl, subprocess, sys, tempfile, urllib.parse

release, status_file, trust_file, port = sys.argv[1], sys.argv[2], sys.argv[3], int(sys.argv[4])
keys = tempfile.mkdtemp()
signing, key, cert = (os.path.join(keys, name) for name in ("signing.pem", "key.pem", "cert.pem"))


def openssl(*args, data=None):
    return subprocess.run(("openssl",) + args, input=data, capture_output=True, check=True).stdout


openssl("genrsa", "-out", signing, "2048")
openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert, "-days", "30",
        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost")


def b64(data):
    return base64.b64encode(data).decode()


def release_files():
    files = []
    for folder, _, names in os.walk(release):
        for name in names:
            full = os.path.join(folder, name)
            with open(full, "rb") as handle:
                data = handle.read()
            files.append({"path": os.path.relpath(full, release).replace(os.sep, "/"),
                          "sha256": hashlib.sha256(data).hexdigest().upper(), "size": len(data), "full": full})
    files.sort(key=lambda item: item["path"])
    release_id = hashlib.sha256("".join(f["path"] + f["sha256"] for f in files).encode()).hexdigest()[:16]
    return release_id, files


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, body, kind="application/json"):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        release_id, files = release_files()
        if url.path == "/status":
            with open(status_file, encoding="utf-8") as handle:
                status = json.load(handle)
            nonce = urllib.parse.parse_qs(url.query).get("nonce", [""])[0]
            status.update(schemaVersion=1, nonce=nonce, releaseId=release_id)
            return self.send(json.dumps(status).encode())
        if url.path == "/catalog/" + release_id:
            catalog = {"schemaVersion": 1, "protocol": "0x1028", "releaseId": release_id,
                       "files": [{k: f[k] for k in ("path", "sha256", "size")} for f in files]}
            payload = json.dumps(catalog).encode()
            signature = openssl("dgst", "-sha256", "-sign", signing, data=payload)
            return self.send(json.dumps({"payload": b64(payload), "signature": b64(signature)}).encode())
        for f in files:
            if url.path == "/objects/" + f["sha256"]:
                with open(f["full"], "rb") as handle:
                    return self.send(handle.read(), "application/octet-stream")
        self.send_error(404)


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
modulus = bytes.fromhex(openssl("rsa", "-in", signing, "-noout", "-modulus").decode().strip().split("=")[1])
with open(cert) as handle:
    der = ssl.PEM_cert_to_DER_cert(handle.read())
trust = {"schemaVersion": 1, "origin": "https://localhost:%d/" % server.server_address[1], "serverIPv4": "127.0.0.1",
         "certificateSha256": hashlib.sha256(der).hexdigest().upper(),
         "publicKeyXml": "<RSAKeyValue><Modulus>%s</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" % b64(modulus)}
with open(trust_file + ".next", "w") as handle:
    json.dump(trust, handle)
os.replace(trust_file + ".next", trust_file)
print("update service on", trust["origin"], flush=True)
server.serve_forever()
