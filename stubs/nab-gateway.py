#!/usr/bin/env python3
"""Stand-in for NAB's payment gateway, for running and testing satin-nab here.

It is not NAB's gateway: a small HTTPS server on 127.0.0.1:443 that answers POST /pts/v2/payments
as the direct API does, from the request itself. It checks the JWT in the Authorization header
against the merchant, key id and shared secret it is given (401 when any of it is wrong), checks
the body's fields (400 INVALID_REQUEST with the bad fields in details), declines a card whose
expiry month has passed (DECLINED EXPIRED_CARD) and authorizes the rest with a new id and approval
code. stubs/with-gateway starts it where both NAB host names point at this machine.
"""
import argparse, base64, hashlib, hmac, http.server, json, re, secrets, ssl, time, uuid

PATH = "/pts/v2/payments"


def unbase64url(part):
    return base64.urlsafe_b64decode(part + "=" * (-len(part) % 4))


def luhn(number):
    total = 0
    for i, d in enumerate(reversed(number)):
        d = int(d) * (2 if i % 2 else 1)
        total += d - 9 if d > 9 else d
    return total % 10 == 0


def authorized(handler, body):
    """The token is good: signed with the shared secret, for this merchant and this request."""
    auth = handler.headers.get("Authorization", "")
    if not auth.startswith("Bearer "):
        return False
    try:
        head, claims, signature = auth[7:].split(".")
        header = json.loads(unbase64url(head))
        payload = json.loads(unbase64url(claims))
    except ValueError:
        return False
    expected = hmac.new(SECRET, (head + "." + claims).encode(), hashlib.sha256).digest()
    return (header.get("alg") == "HS256"
            and header.get("kid") == OPTIONS.keyid
            and hmac.compare_digest(signature, base64.urlsafe_b64encode(expected).decode().rstrip("="))
            and payload.get("request-host") == handler.headers.get("Host")
            and payload.get("request-method") == handler.command
            and payload.get("request-resource-path") == handler.path
            and payload.get("digest") == base64.b64encode(hashlib.sha256(body).digest()).decode()
            and payload.get("v-c-merchant-id") == OPTIONS.merchant
            and isinstance(payload.get("exp"), int) and payload["exp"] >= time.time())


def field(request, path):
    value = request
    for name in path.split("."):
        value = value.get(name) if isinstance(value, dict) else None
    return value


def bad_fields(request):
    """Each field as the API checks it: (path, MISSING_FIELD or INVALID_DATA)."""
    rules = [
        ("clientReferenceInformation.code", r".+"),
        ("paymentInformation.card.number", r"\d{13,19}"),
        ("paymentInformation.card.expirationMonth", r"0[1-9]|1[0-2]"),
        ("paymentInformation.card.expirationYear", r"\d{4}"),
        ("orderInformation.amountDetails.totalAmount", r"\d+\.\d\d"),
        ("orderInformation.amountDetails.currency", r".+"),
    ]
    details = []
    for path, pattern in rules:
        value = field(request, path)
        if value is None or value == "":
            details.append({"field": path, "reason": "MISSING_FIELD"})
        elif (not isinstance(value, str) or not re.fullmatch(pattern, value)
              or (path.endswith("number") and not luhn(value))
              or (path.endswith("totalAmount") and float(value) <= 0)):
            details.append({"field": path, "reason": "INVALID_DATA"})
    return details


class Gateway(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != PATH:
            return self.answer(404, {"message": "Not found"})
        if not authorized(self, body):
            return self.answer(401, {"response": {"rmsg": "Authentication Failed"}})
        try:
            request = json.loads(body)
        except ValueError:
            request = {}
        details = bad_fields(request)
        if details:
            return self.answer(400, {"status": "INVALID_REQUEST", "reason": details[0]["reason"],
                                     "message": "Declined - One or more fields in the request contains invalid data",
                                     "details": details})
        card = request["paymentInformation"]["card"]
        now = time.localtime()
        if (int(card["expirationYear"]), int(card["expirationMonth"])) < (now.tm_year, now.tm_mon):
            return self.answer(201, {"id": uuid.uuid4().hex, "status": "DECLINED",
                                     "errorInformation": {"reason": "EXPIRED_CARD",
                                                          "message": "Decline - Expired card"}})
        self.answer(201, {"id": uuid.uuid4().hex, "status": "AUTHORIZED",
                          "processorInformation": {"approvalCode": secrets.token_hex(3).upper(),
                                                   "responseCode": "00"}})

    def do_GET(self):
        self.answer(404, {"message": "Not found"})

    def answer(self, status, document):
        data = json.dumps(document).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


parser = argparse.ArgumentParser(description="Stand-in NAB payment gateway")
parser.add_argument("--cert", required=True, help="server certificate (PEM) for both host names")
parser.add_argument("--key", required=True, help="its private key (PEM)")
parser.add_argument("--merchant", required=True, help="the merchant id accepted")
parser.add_argument("--keyid", required=True, help="the key id accepted")
parser.add_argument("--secret", required=True, help="the shared secret accepted, base64")
OPTIONS = parser.parse_args()
SECRET = base64.b64decode(OPTIONS.secret)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(OPTIONS.cert, OPTIONS.key)
server = http.server.HTTPServer(("127.0.0.1", 443), Gateway)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
