# Stand-in for the A8 card terminal: the EFT-ECR framing ("@" + MD5 + JSON, '*' ACK, '#' NAK) and the spos framing
# (0xCA, length, JSON, 0xFE; replies 0xCA, length, JSON) on stdin/stdout, which socat joins to the kiosk's pty:
#   socat pty,raw,echo=0,link=COM3 EXEC:"python3 terminal.py data.json"
# A frame is what arrives before a 0.1 s pause; its first byte tells the protocol.
import hashlib, json, os, select, sys, time

data = json.load(open(sys.argv[1], encoding="utf-8"))
tokens = {}      # spos token -> time issued by spos.pin
sale = None      # the last spos sale (status 2 while the customer pays)
accepted = False
taken = []       # spos sales paid (spos.query)
ecr = []         # EFT-ECR transactions approved, each with its BATCHNO
batch, count, last = 1, 0, b""


def md5(s):
    return hashlib.md5(s.encode("utf-8")).hexdigest().upper()


def ecr_reply(req):
    global batch, count
    cmd, now = req.get("CMD"), time.localtime()
    r = dict(req, STATUS="Approved", RESP="00", DATE=time.strftime("%m%d", now), TIME=time.strftime("%H%M", now))
    if cmd in ("SALE", "REFUND"):
        count += 1
        r.update(TRACE="%06d" % count, BATCHNO="%06d" % batch, INVOICE="%06d" % count, ECRREF=time.strftime("%Y%m%d%H%M%S", now) + "%04d" % count)
        if req.get("AMT") in data["declinedAmounts"]:
            r.update(STATUS="Declined", RESP="05")
        else:
            ecr.append(r)
    elif cmd == "RETRIEVAL":
        found = [t for t in ecr if t["TRACE"] == req.get("TRACE")]
        r.update(dict(found[0], CMD=cmd, PRINT=req.get("PRINT")) if found else dict(STATUS="Rejected", RESP="25"))
    elif cmd in ("SETTLE", "GET_TOTAL"):
        open_ = [t for t in ecr if t["BATCHNO"] == "%06d" % batch]
        total = lambda c: "%s %d %.2f" % (c, sum(t["CMD"] == c for t in open_), sum(t["AMT"] for t in open_ if t["CMD"] == c))
        r.update(BATCH="%06d %s %s" % (batch, total("SALE"), total("REFUND")), SUCCESS="Y")
        if cmd == "SETTLE" and req.get("SKIPSETTLE") != "Y":
            batch += 1
    else:
        r.update(STATUS="NotSupported")
    return r


def spos_reply(req):
    global sale, accepted
    name, p = req.get("name"), req.get("payload") or {}
    if name == "spos.pin":
        token = "%s-%d" % (data["termid"], len(tokens) + 1)
        tokens[token] = time.time()
        return {"name": name, "result": 200, "payload": {"token": token}}
    if time.time() - tokens.get(req.get("token"), 0) > data["tokenLifetime"]:
        return {"name": name, "result": 401}
    r = {"name": name, "result": 200}
    if name == "spos.sales":
        n, now = len(taken) + 1, time.strftime("%Y%m%d%H%M%S")
        sale = {"processname": name, "transtype": name, "misid": p.get("misid"), "amount": p.get("amount"),
                "channel": {2: 12, 3: 11}.get(p.get("channel"), 21), "outtradeno": "OT%s%04d" % (now, n),
                "pgwno": "PGW%s%04d" % (now, n), "channeltradeno": "CH%s%04d" % (now, n), "termid": data["termid"],
                "transdate": now[:8], "transtime": now[8:], "msg": "", "status": 2}
        accepted = False
    elif name == "spos.poll":  # the first poll after a sale finds the customer paying, the next one the sale done
        done, accepted = not sale or sale["status"] != 2 or accepted, True
        r["name"] = "state.done" if done else "state.accept"
        if done and sale and sale["status"] == 2:
            sale.update(status=0, msg="success")
            taken.append(sale)
        r["payload"] = sale or {"processname": "", "amount": 0, "status": 0, "msg": ""}
    elif name == "spos.cancel" and sale and sale["status"] == 2:
        sale.update(status=1, msg="quxiao")
    elif name == "spos.query":
        r["payload"] = [t for t in taken if t["misid"] == p.get("misid")]
    elif name == "spos.signout":
        tokens.pop(req.get("token"), None)
    elif name not in ("spos.signin", "spos.cancel", "spos.void", "spos.refund", "spos.settle", "spos.reprint"):
        r["result"] = 400
    return r


def handle(buf):
    global last
    while buf[:1] in (b"*", b"#"):  # the host's ACK / NAK of our last EFT-ECR reply
        if buf[:1] == b"#":
            os.write(1, last)
        buf = buf[1:]
    if buf[:1] == b"@":
        request = buf[33:].decode("utf-8")
        if buf[1:33].decode("ascii", "replace") != md5(request):
            os.write(1, b"#")
            return
        reply = json.dumps(ecr_reply(json.loads(request)), ensure_ascii=False, separators=(",", ":"))
        last = ("@" + md5(reply) + reply).encode("utf-8")
        os.write(1, b"*" + last)
    elif buf[:1] == b"\xca":
        request = buf[3:-1].decode("utf-8")
        reply = json.dumps(spos_reply(json.loads(request)), ensure_ascii=False)
        body = reply.encode("utf-8")
        os.write(1, b"\xca\x00\x01H" + bytes([0xCA, len(body) >> 8 & 0xFF, len(body) & 0xFF]) + body)
    else:
        return
    print("terminal <- " + request + "\nterminal -> " + reply, file=sys.stderr, flush=True)


buf = b""
while True:
    if select.select([0], [], [], 0.1)[0]:
        chunk = os.read(0, 4096)
        if not chunk:
            break
        buf += chunk
    elif buf:
        handle(buf)
        buf = b""
