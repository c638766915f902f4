#!/usr/bin/env python3
"""Stand-in for the web sites that the parts drive, which can't be had here: SquirrelMail at s2.p2y.eu,
p2y.org and mailhost.example, mail.bg with mini.mail.bg, wrzuc.to with its download hosts, myupload.dk, the p2m.me forum. An HTTP proxy on 127.0.0.1 that serves each site by its host name,
https inside CONNECT tunnels with a certificate made at start and written where Mono trusts it
(DIR/.mono/new-certs/Trust, for XDG_CONFIG_HOME=DIR). State lives in memory, seeded from sites.json
or --seed FILE. http://sites/sessions lists each account's sign-ins, live sessions and sign-ins sent over plain http, http://sites/uploads
the files uploaded to myupload.dk.
Usage: sites.py --dir DIR [--seed FILE]; the port is written to DIR/port once it listens."""
import argparse, hashlib, html, http.server, json, os, re, ssl, subprocess, threading, traceback, uuid
from urllib.parse import parse_qs, urlsplit

ACCOUNTS, SESSIONS, SIGNINS, PLAIN, SHOWN, FILES, PREPARED, LINKS, UPLOADS, FORUM, FAILS, SEARCHES = {}, {}, {}, {}, {}, {}, {}, {}, {}, {}, {}, {}
LOCK = threading.Lock()
SQUIRREL = ("s2.p2y.eu", "p2y.org", "mailhost.example")


class Request:
    def __init__(self, handler):
        url = urlsplit(handler.path)
        self.secure = isinstance(handler.connection, ssl.SSLSocket)
        self.host = (url.hostname or handler.headers.get("Host", "")).split(":")[0]
        self.method, self.path = handler.command, url.path
        self.query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = handler.rfile.read(int(handler.headers.get("Content-Length", 0)))
        self.form = {k: v[0] for k, v in parse_qs(body.decode("utf-8", "replace"), keep_blank_values=True).items()}
        self.files, kind = {}, handler.headers.get("Content-Type", "")
        if kind.startswith("multipart/form-data"):
            for part in body.split(b"--" + kind.split("boundary=")[1].encode())[1:-1]:
                head, data = part[2:-2].split(b"\r\n\r\n", 1)
                fields = dict(re.findall(r'(\w+)="([^"]*)"', head.decode()))
                if "filename" in fields:
                    self.files[fields["name"]] = (fields["filename"], data)
                else:
                    self.form[fields["name"]] = data.decode()
        self.cookies = dict(c.strip().split("=", 1) for c in handler.headers.get("Cookie", "").split(";") if "=" in c)

    def user(self, cookie):
        return SESSIONS.get(self.cookies.get(cookie))


def page(text, status=200, headers=()):
    return status, [("Content-Type", "text/html; charset=utf-8")] + list(headers), text.encode()


def sign_in(req, user, cookie):
    sid = uuid.uuid4().hex
    SESSIONS[sid] = user
    SIGNINS[user] = SIGNINS.get(user, 0) + 1
    PLAIN[user] = PLAIN.get(user, 0) + (not req.secure)
    return "Set-Cookie", cookie + "=" + sid + "; path=/"


def deliver(sender, to, mail):
    """A copy of mail, with its attachment, for each address in to that is an account here."""
    for address in (a.strip() for a in to.split(",")):
        if address in ACCOUNTS:
            box = ACCOUNTS[address]["mails"]
            box.append(dict(mail, id=len(box) + 1, **{"from": sender}))


def squirrel(req):
    user = req.user("SQMSESSID")
    name = req.path.rsplit("/", 1)[-1]
    if name == "login.php":
        return page('<form action="redirect.php" method="post"><input name="login_username"><input name="secretkey" type="password"></form>')
    if name == "redirect.php":
        account = ACCOUNTS.get(req.form.get("login_username"))
        if not account or account["password"] != req.form.get("secretkey"):
            return page("<p>Unknown user or password incorrect.</p>")
        return page("<p>Signed in</p>", headers=[sign_in(req, req.form["login_username"], "SQMSESSID")])
    if not user:
        return page("<p>You must be logged in to access this page.</p>", 403)
    if name == "signout.php":
        del SESSIONS[req.cookies["SQMSESSID"]]
        return page("<p>You have been successfully signed out.</p>")
    mails = ACCOUNTS[user]["mails"]
    mail = next((m for m in mails if str(m["id"]) == (req.query.get("passed_id") or req.form.get("passed_id"))), None)
    part = mail and mail.get("attachment")
    if name == "right_main.php" or name == "compose.php" and req.method == "POST":
        if req.method == "POST":
            if req.form.get("smtoken") != req.cookies["SQMSESSID"] or not mail:
                return page("<p>This page appears to have been called incorrectly.</p>", 400)
            sent = part and req.form.get("attachments") == json.dumps([part["name"]])
            deliver(user, req.form["send_to"], {"subject": req.form["subject"], "attachment": part if sent else None})
        rows = "".join('<tr><td><input type="checkbox" name="msg[%d]" value="%d"></td><td>%s</td><td><a href="read_body.php?mailbox=INBOX&amp;passed_id=%d&amp;startMessage=1">%s</a>%s</td></tr>'
                       % (i, m["id"], html.escape(m["from"]), m["id"], html.escape(m["subject"]), "<small>+</small>" if m.get("attachment") else "")
                       for i, m in enumerate(mails))
        return page('<p>INBOX <a href="#">Toggle All</a> (%d total)</p><table>%s</table>' % (len(mails), rows))
    if not part:
        return page("<p>Message or attachment not found</p>", 404)
    if name == "read_body.php":
        links = '<a href="/squirrelmail/src/compose.php?passed_id=%d&amp;mailbox=INBOX&amp;startMessage=1&amp;smaction=forward">Forward</a>' % mail["id"]
        links += '<b>Attachments:</b> %s <a href="download.php?absolute_dl=true&amp;passed_id=%d&amp;mailbox=INBOX&amp;ent_id=2">Download</a>' % (html.escape(part["name"]), mail["id"])
        return page("<p>%s</p>%s" % (html.escape(mail["subject"]), links))
    if name == "download.php":
        return 200, [("Content-Type", "application/octet-stream")], part["text"].encode()
    if name == "compose.php":
        fields = dict(smtoken=req.cookies["SQMSESSID"], startMessage=1, session=1, passed_id=mail["id"], composesession=1,
                      querystring="mailbox=INBOX&amp;startMessage=1", attachments=html.escape(json.dumps([part["name"]])))
        return page("<form>%s</form>" % "".join('<input type="hidden" name="%s" value="%s">' % f for f in fields.items()))
    return page("Not found", 404)


def mailbg(req):
    if req.host == "mail.bg":
        user = req.user("mailbg")
        if req.path == "/auth/login":
            address = req.form.get("user", "")
            account = ACCOUNTS.get(address, {})
            if account.get("blocked"):
                return page('<a href="/wuserpass/user/%s">Профилът е блокиран</a>' % address.split("@")[0])
            if account.get("password") == req.form.get("pass") and address.endswith("@mail.bg"):
                return page("", 302, [sign_in(req, address, "mailbg"), ("Location", "/")])
        if req.path == "/auth/logout/":
            for sid in [sid for sid, u in SESSIONS.items() if u == user]:
                del SESSIONS[sid]
            return page("", 302, [("Location", "/")])
        if not user:
            return page('<form action="https://mail.bg/auth/login" method="post"><input name="user"><input name="pass"></form>')
        used = sum(len(m["subject"]) + len((m.get("attachment") or {}).get("text", "")) for m in ACCOUNTS[user]["mails"])
        return page('<p>Здравей, %s</p><span class="quota_text">Заето (%.1f KB от 20 GB)</span>' % (user.split("@")[0], used / 1024.0))
    user, sid = req.user("minibg"), req.cookies.get("minibg")
    if req.path == "/auth/login":
        account = ACCOUNTS.get(req.form.get("username"))
        if account and account["password"] == req.form.get("password"):
            return page("", 302, [sign_in(req, req.form["username"], "minibg"), ("Location", "/mailbox/view/folder/inbox")])
    if not user:
        return page('<form action="/auth/login" method="post"><input name="username"><input name="password"></form>')
    mails = ACCOUNTS[user]["mails"]
    if req.path.startswith("/mailbox/more/"):
        SHOWN[sid] = SHOWN.get(sid, 2) + 2
        return page("<p>OK</p>")
    if req.path.startswith("/mailbox/view"):
        shown = mails[:SHOWN.get(sid, 2)]
        items = "".join('<li><a class="mail_texts" href="/message/view/id/%d"><span class="mail_subject">%s</span></a></li>'
                        % (m["id"], html.escape(m["subject"])) for m in shown)
        more = '<a href="/mailbox/more/folder/inbox/flag/all">..</a>' if len(shown) < len(mails) else ""
        return page("<p>%s</p><ul>%s</ul>%s" % (user, items, more))
    mail = next((m for m in mails if str(m["id"]) == (req.path.split("/id/") + [req.form.get("reuid")])[1].split("/")[0]), None)
    if not mail:
        return page("Not found", 404)
    part = mail.get("attachment")
    if req.path.startswith("/message/view/"):
        text = '<a href="/message/forward/id/%d">Препрати</a><h1>%s</h1>' % (mail["id"], html.escape(mail["subject"]))
        if part:
            text += '<div class="attachments"><a href="/message/downloadattachment/id/%d/part/2">%s</a></div>' % (mail["id"], html.escape(part["name"]))
        return page(text)
    if req.path.startswith("/message/downloadattachment/") and part:
        return 200, [("Content-Type", "application/octet-stream")], part["text"].encode()
    if req.path.startswith("/message/forward/"):
        field = '<input type="hidden" name="attachments[2]" value="%s">' % html.escape(part["name"]) if part else ""
        return page('<form action="/message/send">%s<input type="hidden" name="reuid" value="%d"></form>' % (field, mail["id"]))
    if req.path == "/message/send":
        deliver(user, req.form["to"], {"subject": req.form["subject"], "attachment": part if part and req.form.get("attachments[2]") == part["name"] else None})
        return page('<ul class="messages_list"></ul>')
    return page("Not found", 404)


def wrzuc(req):
    sid = req.cookies.get("wrzuc") or uuid.uuid4().hex
    cookie = [("Set-Cookie", "wrzuc=%s; path=/; domain=.wrzuc.to" % sid)]
    if req.host != "www.wrzuc.to":
        token = req.path.rsplit("/", 1)[-1]
        if req.path.startswith("/pobierz/") and token in LINKS:
            return 200, [("Content-Type", "application/octet-stream")], FILES[LINKS.pop(token)]["text"].encode()
        return page("Not found", 404)
    if req.path == "/ajax/server/prepair" and req.form.get("plik") in FILES:
        PREPARED[sid] = req.form["plik"]
        return page('{"status":"ok"}', headers=cookie)
    if req.path == "/ajax/server/download_link":
        if PREPARED.get(sid) != req.form.get("file", ""):
            return page('{"error":"Plik nie jest przygotowany"}', headers=cookie)
        token = uuid.uuid4().hex
        LINKS[token] = req.form["file"]
        return page('{"server_id":"s1","download_link":"%s"}' % token, headers=cookie)
    name = req.path.strip("/")[:-3]
    if not req.path.endswith(".wt") or name not in FILES:
        return page("<title>Nie znaleziono pliku</title><p>Plik nie istnieje.</p>", 404, cookie)
    f = FILES[name]
    return page('<title>%s</title><link rel="canonical" href="http://www.wrzuc.to/%s.wt"><table><tr class="info"><td>%s MiB</td></tr></table>'
                '<script>$.post("/ajax/server/prepair", { plik: "%s" }, function() {});</script>'
                % (html.escape(f["name"]), name, "{:,.2f}".format(len(f["text"].encode()) / 1048576.0), name), headers=cookie)


def myupload(req):
    if req.path.startswith("/handleupload/") and req.path[14:] in UPLOADS:
        name, data = UPLOADS[req.path[14:]]
        return page("<p>The following files were uploaded:</p><p>%s (%d B)</p>" % (html.escape(name), len(data)))
    if req.method == "POST" and "1" in req.files and req.form.get("UPLOAD_IDENTIFIER"):
        UPLOADS[req.form["UPLOAD_IDENTIFIER"]] = req.files["1"]
        return page("<script>location.href='http://www.myupload.dk/handleupload/%s';</script>" % req.form["UPLOAD_IDENTIFIER"])
    return page('<form method="post" enctype="multipart/form-data"><input type="hidden" name="UPLOAD_IDENTIFIER" value="%s">'
                '<input type="hidden" name="total_uploads" value="1"><input type="file" name="1"><input type="submit" name="submit" value="Upload"></form>' % uuid.uuid4().hex)


def p2m(req):
    sid = req.cookies.get("bbsessionhash")
    token = sid[:12] if sid in SESSIONS else "guest"
    if req.path == "/login.php":
        user = req.form.get("vb_login_username")
        if FORUM["users"].get(user) is not None and hashlib.md5(FORUM["users"][user].encode()).hexdigest() == req.form.get("vb_login_md5password"):
            FAILS[user] = 0
            return page("<p>Dziękujemy za zalogowanie się, %s.</p>" % html.escape(user), headers=[sign_in(req, user, "bbsessionhash")])
        FAILS[user] = FAILS.get(user, 0) + 1
        if FAILS[user] >= 3:
            return page("<p>Zła nazwa użytkownika lub hasło. Przekroczyłeś dopuszczalną ilość złych logowań! Prosimy odczekać 15 min przed "
                        "następną próbą Nie zapominaj o tym że pole hasła rozpoznaje wielkość liter.</p>")
        return page("<p>You have entered an invalid username or password.</p>")
    threads = FORUM["threads"]
    if req.path == "/search.php" and req.method == "POST":
        query = req.form.get("query", "").lower()
        if token == "guest" or req.form.get("securitytoken") != token:
            return page("<p>Twoja sesja wygasła.</p>", 403)
        if len(query) < 3:
            return page("<p>Podane słowa są zbyt powszechne lub zbyt krótkie lub zbyt długie i zostały wyłączone z wyszukiwania.</p>")
        found = [i for i, t in enumerate(threads) if query in (t["title"] + " ".join(t["posts"])).lower()]
        if not found:
            return page("<p>Przepraszamy - nie znaleziono pasujących wyników.</p>")
        SEARCHES[sid] = found
        return page('<script>window.location = "https://p2m.me/search.php?searchid=%s";</script>' % sid[:12])
    if req.path == "/search.php":
        found, number = SEARCHES.get(sid, []), int(req.query.get("page", 1))
        items = "".join('<li class="threadbit"><a href="showthread.php?t=%d">%s</a></li>' % (i + 1, html.escape(threads[i]["title"]))
                        for i in found[number * 2 - 2:number * 2])
        return page('<p>Strona %d z %d, wyniki %d do %d z %d</p><div class="blockbody"><ol>%s</ol></div><div class="blockfootpad"></div>'
                    % (number, (len(found) + 1) // 2, number * 2 - 1, min(number * 2, len(found)), len(found), items), headers=[("Set-Cookie", "bblastactivity=0; path=/")])
    if req.path == "/showthread.php" and req.query.get("t", "").isdigit() and 0 < int(req.query["t"]) <= len(threads):
        thread = threads[int(req.query["t"]) - 1]
        trail = "".join("<link><title>%s</title></link>" % html.escape(t) for t in thread["trail"])
        prefix = '<span class="prefix understate">[Download]</span>' if thread["prefix"] else ""
        return page("<h1>%s %s</h1><div>%s</div>%s" % (prefix, html.escape(thread["title"]), trail,
                                                       "".join("<div class='post'>%s</div>" % html.escape(p) for p in thread["posts"])))
    return page('<form><input type="hidden" name="securitytoken" value="%s"></form>' % token)


def admin(req):
    live = {}
    for user in SESSIONS.values():
        live[user] = live.get(user, 0) + 1
    if req.path == "/uploads":
        return page("".join("%s\t%s\n" % (name, data.decode("utf-8", "replace")) for name, data in UPLOADS.values()))
    return page("".join("%s %d %d %d\n" % (u, n, live.get(u, 0), PLAIN[u]) for u, n in SIGNINS.items()))


def route(req):
    if req.host in SQUIRREL:
        return squirrel(req)
    if req.host in ("mail.bg", "mini.mail.bg"):
        return mailbg(req)
    if req.host.endswith("wrzuc.to"):
        return wrzuc(req)
    if req.host == "www.myupload.dk":
        return myupload(req)
    if req.host == "p2m.me":
        return p2m(req)
    if req.host == "sites":
        return admin(req)
    return page("Unknown host " + req.host, 502)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        Handler(self.server.context.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        try:
            with LOCK:
                status, headers, body = route(Request(self))
        except Exception:
            traceback.print_exc()
            status, headers, body = page("Internal error", 500)
        self.send_response(status)
        for header in headers + [("Content-Length", str(len(body)))]:
            self.send_header(*header)
        self.end_headers()
        self.wfile.write(body)

    do_POST = do_GET

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--dir", required=True)
    parser.add_argument("--seed", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "sites.json"))
    args = parser.parse_args()
    with open(args.seed, encoding="utf-8") as f:
        seed = json.load(f)
    ACCOUNTS.update(seed["accounts"])
    FILES.update(seed["files"])
    FORUM.update(seed["forum"])
    for account in ACCOUNTS.values():
        for i, mail in enumerate(account["mails"]):
            mail["id"] = i + 1
    cert, key = os.path.join(args.dir, "sites.pem"), os.path.join(args.dir, "sites.key")
    names = ",".join("DNS:" + host for host in SQUIRREL + ("mail.bg", "mini.mail.bg", "p2m.me"))
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=sites",
                    "-addext", "subjectAltName=" + names, "-keyout", key, "-out", cert], check=True, capture_output=True)
    trust = os.path.join(args.dir, ".mono", "new-certs", "Trust")
    os.makedirs(trust, exist_ok=True)
    subject_hash = subprocess.run(["openssl", "x509", "-hash", "-noout", "-in", cert], check=True, capture_output=True, text=True).stdout.strip()
    with open(cert) as src, open(os.path.join(trust, subject_hash + ".0"), "w") as dst:
        dst.write(src.read())
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    server.daemon_threads = True
    server.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.context.load_cert_chain(cert, key)
    with open(os.path.join(args.dir, "port"), "w") as f:
        f.write(str(server.server_address[1]))
    server.serve_forever()


if __name__ == "__main__":
    main()
