#!/usr/bin/env python3
"""Stand-in for the cloud services of HTTP Commander (Box, Dropbox API v0, Google AuthSub/Documents List/Drive v2,
OneDrive (Live Connect v5), OneDrive for Business (SharePoint _api/files with Azure AD tokens)), which can't be reached
from here: one HTTP server on 127.0.0.1 that signs users in with tokens of its own, keeps the
files it receives in a folder (one subfolder a service) and answers the calls of the back end with the fields it reads.

    python3 cloud.py --port 10080 --store /tmp/cloud
"""
import argparse
import base64
import email.parser
import email.policy
import hashlib
import hmac
import itertools
import json
import os
import re
import secrets
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

QUOTA = 10 * 1024 ** 3
CONSUMERS = {"httpcommander": "httpcommander-secret"}  # the OAuth 1 registrations: consumer key -> secret
LOCK = threading.Lock()
IDS = itertools.count(1000)


class Store:
    """A tree of folders and files by id; the files' bytes lie under the service's folder by their names."""

    def __init__(self, root, root_id):
        self.root, self.root_id = root, root_id
        self.items = {root_id: {"id": root_id, "name": "", "parent": None, "folder": True}}
        os.makedirs(root, exist_ok=True)

    def path(self, item_id):
        parts = []
        while item_id != self.root_id:
            parts.insert(0, self.items[item_id]["name"])
            item_id = self.items[item_id]["parent"]
        return os.path.join(self.root, *parts)

    def children(self, parent):
        return [i for i in self.items.values() if i["parent"] == parent]

    def find(self, parent, name):
        return next((i for i in self.children(parent) if i["name"].lower() == name.lower()), None)

    def add(self, parent, name, data=None, **extra):
        item = {"id": str(next(IDS)), "name": name, "parent": parent, "folder": data is None, **extra}
        self.items[item["id"]] = item
        if data is None:
            os.makedirs(self.path(item["id"]), exist_ok=True)
        else:
            self.write(item["id"], data)
        return item

    def write(self, item_id, data):
        with open(self.path(item_id), "wb") as f:
            f.write(data)

    def read(self, item_id):
        with open(self.path(item_id), "rb") as f:
            return f.read()

    def size(self, item_id):
        return 0 if self.items[item_id]["folder"] else os.path.getsize(self.path(item_id))

    def used(self):
        return sum(self.size(i) for i in self.items)

    def relative(self, item_id):
        return os.path.relpath(self.path(item_id), self.root).replace(os.sep, "/")

    def by_path(self, path):
        item = self.items[self.root_id]
        for name in filter(None, path.split("/")):
            item = self.find(item["id"], name)
            if item is None:
                return None
        return item

    def free_name(self, parent, name):
        stem, ext = os.path.splitext(name)
        return next(n for n in itertools.chain([name], ("%s (%d)%s" % (stem, i, ext) for i in itertools.count(2))) if not self.find(parent, n))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True
    tokens = {}  # token -> (service, kind)
    token_secrets = {}  # OAuth 1 token -> its secret

    def log_message(self, *args):
        pass

    # --- plumbing ---
    def body(self):
        """The request's body, read once: handle_any reads it before any answer, so that a kept-alive connection's
        next request starts where this one ends."""
        if self.data is not None:
            return self.data
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            self.data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    return self.data
                self.data += chunk
        self.data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return self.data

    def send(self, status, body=b"", content_type="application/json", headers=None):
        if isinstance(body, (dict, list)):
            body = json.dumps(body)
        if isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def form(self, data):
        return {k: v[0] for k, v in urllib.parse.parse_qs(data.decode()).items()}

    def multipart(self, data):
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + data)
        return {p.get_param("name", header="content-disposition"): p.get_payload(decode=True) for p in message.iter_parts()}

    def issue(self, service, kind):
        token = secrets.token_hex(12)
        Handler.tokens[token] = (service, kind)
        return token

    def bearer(self, service):
        auth = self.headers.get("Authorization", "")
        token = auth[7:] if auth.lower().startswith("bearer ") else None
        return Handler.tokens.get(token) == (service, "access")

    def handle_any(self):
        self.data = None
        self.body()
        url = urllib.parse.urlsplit(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        path = urllib.parse.unquote(url.path)
        for pattern, method in ROUTES:
            match = re.fullmatch(pattern, self.command + " " + path)
            if match:
                with LOCK:
                    return method(self, query, *match.groups())
        self.send(404, {"error": "not_found"})

    do_GET = do_POST = do_PUT = do_HEAD = handle_any

    # --- OAuth 2 of Box and Google Drive: authorize -> code -> tokens ---
    def authorize(self, query, service):
        code = self.issue(service, "code")
        target = query["redirect_uri"]
        target += ("&" if "?" in target else "?") + urllib.parse.urlencode({"code": code, "state": query.get("state", "")})
        self.send(302, "", headers={"Location": target})

    def token(self, query, service):
        form = self.form(self.body())
        grant = {"authorization_code": "code", "refresh_token": "refresh"}.get(form.get("grant_type"))
        given = form.get("code") if grant == "code" else form.get("refresh_token")
        if not grant or not form.get("client_id") or Handler.tokens.pop(given, None) != (service, grant):
            return self.send(400, {"error": "invalid_grant", "error_description": "Invalid grant"})
        answer = {"access_token": self.issue(service, "access"), "refresh_token": self.issue(service, "refresh"),
                  "expires_in": 3600, "token_type": "bearer"}
        if service == "aad":
            claims = base64.urlsafe_b64encode(json.dumps({"upn": USER, "unique_name": USER}).encode()).decode().rstrip("=")
            answer.update(id_token="eyJ0eXAiOiJKV1QiLCJhbGciOiJub25lIn0." + claims + ".", resource=form.get("resource"))
        self.send(200, answer)

    def revoke(self, query, service):
        Handler.tokens.pop(self.form(self.body()).get("token"), None)
        self.send(200, "")

    # --- Box Content API 2.0 ---
    def box_item(self, item):
        answer = {"type": "folder" if item["folder"] else "file", "id": item["id"], "name": item["name"] or "All Files",
                  "size": BOX.size(item["id"])}
        answer["permissions"] = {"can_upload": True} if item["folder"] else {"can_download": True}
        return answer

    def box(self, query, kind, item_id=None, content=None):
        if not self.bearer("box"):
            return self.send(401, {"type": "error", "status": 401, "message": "Unauthorized"})
        item = BOX.items.get(item_id) if item_id else None
        if item_id and (item is None or item["folder"] != (kind == "folders")):
            return self.send(404, {"type": "error", "status": 404, "message": "Not Found"})
        if kind == "users":
            return self.send(200, {"max_upload_size": QUOTA, "space_amount": QUOTA, "space_used": BOX.used()})
        if kind == "folders" and self.command == "POST":
            request = json.loads(self.body())
            parent = request["parent"]["id"]
            if parent not in BOX.items:
                return self.send(404, {"type": "error", "status": 404, "message": "Not Found"})
            if BOX.find(parent, request["name"]):
                return self.send(409, {"type": "error", "status": 409, "message": "Item with the same name already exists"})
            return self.send(201, self.box_item(BOX.add(parent, request["name"])))
        if content == "/items":
            entries = sorted(BOX.children(item_id), key=lambda i: (not i["folder"], i["name"].lower()))
            offset, limit = int(query.get("offset", 0)), int(query.get("limit", 100))
            return self.send(200, {"total_count": len(entries), "offset": offset, "limit": limit,
                                   "entries": [self.box_item(i) for i in entries[offset:offset + limit]]})
        if content == "/content":
            return self.send(200, BOX.read(item_id), "application/octet-stream")
        self.send(200, self.box_item(item))

    def box_upload(self, query, item_id=None):
        if not self.bearer("box"):
            return self.send(401, {"type": "error", "status": 401, "message": "Unauthorized"})
        parts = self.multipart(self.body())
        attributes = json.loads(parts["attributes"])
        if item_id:
            if item_id not in BOX.items:
                return self.send(404, {"type": "error", "status": 404, "message": "Not Found"})
            BOX.write(item_id, parts["file"])
            item = BOX.items[item_id]
        else:
            parent = attributes["parent"]["id"]
            if parent not in BOX.items:
                return self.send(404, {"type": "error", "status": 404, "message": "Not Found"})
            if BOX.find(parent, attributes["name"]):
                return self.send(409, {"type": "error", "status": 409, "message": "Item with the same name already exists"})
            item = BOX.add(parent, attributes["name"], parts["file"])
        self.send(201, {"total_count": 1, "entries": [self.box_item(item)]})

    # --- Dropbox API v0 with OAuth 1 ---
    def signed(self, fields):
        """OAuth 1 HMAC-SHA1: the signature of the method, the URL and the parameters sent (the query's and the given
        ones but the signature and realm), keyed with the consumer's secret and the secret of the token."""
        url = urllib.parse.urlsplit(self.path)
        params = {k: v for k, v in fields.items() if k not in ("oauth_signature", "realm")}
        encode = lambda text: urllib.parse.quote(text, safe="~")
        pairs = sorted((encode(k), encode(v)) for k, v in urllib.parse.parse_qsl(url.query, keep_blank_values=True) + list(params.items()))
        base = "&".join([self.command, encode("http://" + self.headers["Host"].lower() + url.path), encode("&".join(k + "=" + v for k, v in pairs))])
        consumer = CONSUMERS.get(params.get("oauth_consumer_key"))
        key = encode(consumer or "") + "&" + encode(Handler.token_secrets.get(params.get("oauth_token"), ""))
        expected = base64.b64encode(hmac.new(key.encode(), base.encode(), hashlib.sha1).digest()).decode()
        return consumer is not None and hmac.compare_digest(expected, fields.get("oauth_signature", ""))

    def dropbox_oauth(self, query, step):
        if step == "authorize":
            token = query.get("oauth_token")
            if Handler.tokens.get(token) != ("dropbox", "request"):
                return self.send(401, "Unknown request token", "text/plain")
            Handler.tokens[token] = ("dropbox", "authorized")
            target = query["oauth_callback"]
            return self.send(302, "", headers={"Location": target + ("&" if "?" in target else "?") + "oauth_token=" + token})
        form = self.form(self.body())
        if not form.get("oauth_consumer_key") or not form.get("oauth_signature"):
            return self.send(400, "Missing OAuth parameters", "text/plain")
        if not self.signed(form):
            return self.send(401, "Invalid signature", "text/plain")
        if step == "request_token":
            kind = "request"
        elif Handler.tokens.pop(form.get("oauth_token"), None) == ("dropbox", "authorized"):
            kind = "access"
        else:
            return self.send(401, "The request token is not authorized", "text/plain")
        token = self.issue("dropbox", kind)
        Handler.token_secrets[token] = secrets.token_hex(8)
        self.send(200, "oauth_token=%s&oauth_token_secret=%s" % (token, Handler.token_secrets[token]), "text/plain")

    def dropbox_authorized(self, fields):
        return Handler.tokens.get(fields.get("oauth_token")) == ("dropbox", "access") and self.signed(fields)

    def dropbox_metadata(self, query, name):
        header = {k: urllib.parse.unquote(v) for k, v in re.findall(r'(\w+)="([^"]*)"', self.headers.get("Authorization", ""))}
        if not self.dropbox_authorized(header):
            return self.send(401, {"error": "Unauthorized"})
        item = DROPBOX.find(DROPBOX.root_id, name)
        if item is None:
            return self.send(404, {"error": "Path '%s' not found" % name})
        self.send(200, json.dumps({"size": DROPBOX.size(item["id"]), "is_dir": False, "path": "/" + name, "is_deleted": False}, indent=1))

    def dropbox_files(self, query):
        parts = self.multipart(self.body())
        if not self.dropbox_authorized({k: v.decode() for k, v in parts.items() if k.startswith("oauth_")}):
            return self.send(401, {"error": "Unauthorized"})
        name = query["file"]
        item = DROPBOX.find(DROPBOX.root_id, name)
        if item:
            DROPBOX.write(item["id"], parts["file"])
        else:
            DROPBOX.add(DROPBOX.root_id, name, parts["file"])
        self.send(200, {"result": "winner!"})

    # --- Google AuthSub and the Documents List API (Atom) ---
    def authsub(self, query, step):
        if step == "AuthSubRequest":
            target = query["next"]
            return self.send(302, "", headers={"Location": target + ("&" if "?" in target else "?") + "token=" + self.issue("docs", "once")})
        token = re.search(r'token="([^"]*)"', self.headers.get("Authorization", ""))
        token = token.group(1) if token else None
        if step == "AuthSubSessionToken" and Handler.tokens.pop(token, None) == ("docs", "once"):
            return self.send(200, "Token=%s\nExpiration=20991231T000000Z\n" % self.issue("docs", "session"), "text/plain")
        if step == "AuthSubRevokeToken" and Handler.tokens.pop(token, None) == ("docs", "session"):
            return self.send(200, "", "text/plain")
        self.send(403, "Invalid AuthSub token", "text/plain")

    def docs_authorized(self):
        token = re.search(r'token="([^"]*)"', self.headers.get("Authorization", ""))
        return token is not None and Handler.tokens.get(token.group(1)) == ("docs", "session")

    def docs_entry(self, item, base):
        return ('<entry><title>%s</title><gd:resourceId>%s:%s</gd:resourceId><content src="%s/content/%s"/>'
                '<category scheme="http://schemas.google.com/g/2005#kind" term="http://schemas.google.com/docs/2007#%s" label="%s"/></entry>'
                % (escape(item["name"]), item["kind"], item["id"], base, item["id"], item["kind"], item["kind"]))

    def docs(self, query, resource, item_id=None):
        if not self.docs_authorized():
            return self.send(401, "Token invalid - AuthSub token has wrong scope", "text/plain")
        base = "http://%s/google/docs" % self.headers["Host"]
        feed = '<feed xmlns="http://www.w3.org/2005/Atom" xmlns:gd="http://schemas.google.com/g/2005" xmlns:docs="http://schemas.google.com/docs/2007">%s</feed>'
        if resource == "metadata":
            formats = "".join('\n  <docs:importFormat source="%s" target="%s"/>' % f for f in IMPORT_FORMATS)
            return self.send(200, ('<entry xmlns="http://www.w3.org/2005/Atom" xmlns:gd="http://schemas.google.com/g/2005" '
                                   'xmlns:docs="http://schemas.google.com/docs/2007">\n  <gd:quotaBytesTotal>%d</gd:quotaBytesTotal>\n'
                                   '  <gd:quotaBytesUsed>%d</gd:quotaBytesUsed>%s\n  <docs:feature>\n    <docs:featureName>upload_any</docs:featureName>\n'
                                   '  </docs:feature>\n  <docs:maxUploadSize kind="file">%d</docs:maxUploadSize>\n</entry>\n')
                             % (QUOTA, DOCS.used(), formats, QUOTA), "application/atom+xml")
        if resource == "content":
            if item_id not in DOCS.items:
                return self.send(404, "Not found", "text/plain")
            return self.send(200, DOCS.read(item_id), "application/octet-stream")
        if self.command == "POST":
            title = urllib.parse.unquote(self.headers.get("Slug", "untitled"))
            mime = self.headers.get("Content-Type", "application/octet-stream")
            kind = next((k for s, k in IMPORT_FORMATS if s == mime), "file") if query.get("convert") == "true" else "file"
            item = DOCS.add(DOCS.root_id, title, self.body(), kind=kind)
            entry = self.docs_entry(item, base).replace("<entry>", '<entry xmlns="http://www.w3.org/2005/Atom" xmlns:gd="http://schemas.google.com/g/2005">', 1)
            return self.send(201, entry, "application/atom+xml")
        entries = "".join(self.docs_entry(i, base) for i in DOCS.children(DOCS.root_id))
        self.send(200, feed % entries, "application/atom+xml")

    # --- Google Drive API v2 ---
    def drive_file(self, item, host):
        return {"kind": "drive#file", "id": item["id"], "title": item["name"], "mimeType": item.get("mime"),
                "parents": [{"id": item["parent"]}], "fileSize": str(DRIVE.size(item["id"])),
                "downloadUrl": "http://%s/google/drive/v2/files/%s?alt=media" % (host, item["id"])}

    def drive(self, query, item_id=None):
        if not self.bearer("drive"):
            return self.send(401, {"error": {"code": 401, "message": "Invalid Credentials"}})
        host = self.headers["Host"]
        if self.command == "POST":
            request = json.loads(self.body())
            parent = request.get("parents", [{"id": "root"}])[0]["id"]
            if parent not in DRIVE.items:
                return self.send(404, {"error": {"code": 404, "message": "File not found: " + parent}})
            return self.send(200, self.drive_file(DRIVE.add(parent, request["title"], mime=request["mimeType"]), host))
        if item_id is None:
            return self.send(200, {"kind": "drive#fileList", "items": [self.drive_file(i, host) for i in DRIVE.items.values() if i["id"] != "root"]})
        item = DRIVE.items.get(item_id)
        if item is None or item["folder"]:
            return self.send(404, {"error": {"code": 404, "message": "File not found: " + item_id}})
        self.send(200, DRIVE.read(item_id), item.get("mime") or "application/octet-stream")

    def drive_upload(self, query):
        if not self.bearer("drive"):
            return self.send(401, {"error": {"code": 401, "message": "Invalid Credentials"}})
        if self.command == "POST":
            request = json.loads(self.body() or b"{}")
            parent = (request.get("parents") or [{"id": "root"}])[0]["id"]
            if parent not in DRIVE.items:
                return self.send(404, {"error": {"code": 404, "message": "File not found: " + parent}})
            upload = secrets.token_hex(8)
            UPLOADS[upload] = {"title": request.get("title", "untitled"), "mime": request.get("mimeType"), "parent": parent,
                               "length": int(self.headers.get("X-Upload-Content-Length", -1)), "data": b""}
            location = "http://%s/google/upload/drive/v2/files?uploadType=resumable&upload_id=%s" % (self.headers["Host"], upload)
            return self.send(200, "", headers={"Location": location})
        upload = UPLOADS.get(query.get("upload_id"))
        if upload is None:
            return self.send(404, {"error": {"code": 404, "message": "Upload session not found"}})
        upload["data"] += self.body()
        received = len(upload["data"])
        if received < upload["length"]:
            return self.send(308, "", headers={"Range": "bytes=0-%d" % (received - 1)})
        del UPLOADS[query["upload_id"]]
        existing = DRIVE.find(upload["parent"], upload["title"])
        title = upload["title"] if existing is None else "%s (%s)" % (upload["title"], next(IDS))
        item = DRIVE.add(upload["parent"], title, upload["data"], mime=upload["mime"])
        self.send(200, self.drive_file(item, self.headers["Host"]))

    # --- OneDrive: Live Connect v5 ---
    def live_item(self, item):
        answer = {"id": item["id"], "name": item["name"] or "SkyDrive", "type": "folder" if item["folder"] else "file", "size": LIVE.size(item["id"])}
        base = "http://%s/live/v5.0/%s" % (self.headers["Host"], item["id"])
        answer.update({"upload_location": base + "/files/"} if item["folder"] else {"source": base + "/content"})
        return answer

    def live(self, query, item_id, part=None, name=None):
        if not self.bearer("live"):
            return self.send(401, {"error": {"code": "request_token_invalid", "message": "The access token isn't valid."}})
        item = LIVE.items.get("folder.root" if item_id == "me/skydrive" else item_id)
        if item is None:
            return self.send(404, {"error": {"code": "resource_not_found", "message": "The resource could not be found."}})
        if part == "/content":
            return self.send(200, LIVE.read(item["id"]), "application/octet-stream")
        if part == "/files" and self.command == "GET":
            return self.send(200, {"data": [self.live_item(i) for i in LIVE.children(item["id"])]})
        if part == "/files/":
            return self.send(201, self.live_item(LIVE.add(item["id"], LIVE.free_name(item["id"], name), self.body())))
        if self.command == "POST":
            name = json.loads(self.body())["name"]
            if LIVE.find(item["id"], name):
                return self.send(400, {"error": {"code": "resource_already_exists", "message": "The resource couldn't be created because it already exists."}})
            return self.send(201, self.live_item(LIVE.add(item["id"], name)))
        self.send(200, self.live_item(item))

    # --- OneDrive for Business: SharePoint _api/files ---
    def o4b_item(self, item, personal):
        path = O4B.relative(item["id"])
        uri = "%s_api/Files('%s')" % (personal, urllib.parse.quote(path))
        answer = {"__metadata": {"id": uri, "uri": uri, "type": "MS.FileServices.Folder" if item["folder"] else "MS.FileServices.File"},
                  "Id": path, "Name": item["name"], "Size": O4B.size(item["id"]), "Url": personal + "Documents/" + path,
                  "ETag": '"%s"' % item["id"], "TimeCreated": "2026-01-01T00:00:00Z", "TimeLastModified": "2026-01-01T00:00:00Z"}
        if item["folder"]:
            answer.update(ChildrenCount=len(O4B.children(item["id"])), Children={"__deferred": {"uri": uri + "/Children"}})
        return answer

    def o4b(self, query, user, call):
        if not self.bearer("aad"):
            return self.send(401, {"error": {"code": "-2147024891, System.UnauthorizedAccessException", "message": {"value": "Access denied."}}})
        personal = "http://%s/o4b/personal/%s/" % (self.headers["Host"], user)
        match = re.fullmatch(r"files(?:\('(.*)'\)(/children|/download)|/add\(name='(.*)',overwrite='(\w+)'\))?", call)
        if match is None:
            return self.send(404, {"error": {"code": "-1, Microsoft.SharePoint.Client.InvalidClientQueryException", "message": {"value": "Unknown call"}}})
        item_id, what, add_name, overwrite = match.groups()
        item_id, add_name = (s and s.replace("''", "'") for s in (item_id, add_name))  # OData doubles a literal's apostrophes
        if add_name is not None:
            parent_path, _, name = add_name.rpartition("/")
            parent = O4B.by_path(parent_path)
            if parent is None:
                return self.send(404, {"error": {"code": "-2147024893", "message": {"value": "Folder not found: " + parent_path}}})
            existing = O4B.find(parent["id"], name)
            if existing and overwrite.lower() != "true":
                return self.send(409, {"error": {"code": "-2130575257", "message": {"value": "A file with the name %s already exists." % add_name}}})
            if existing:
                O4B.write(existing["id"], self.body())
            else:
                existing = O4B.add(parent["id"], name, self.body())
            return self.send(200, {"d": self.o4b_item(existing, personal)})
        if self.command == "POST":
            parent_path, _, name = json.loads(self.body())["Name"].rpartition("/")
            parent = O4B.by_path(parent_path)
            if parent is None:
                return self.send(404, {"error": {"code": "-2147024893", "message": {"value": "Folder not found: " + parent_path}}})
            folder = O4B.find(parent["id"], name) or O4B.add(parent["id"], name)
            return self.send(201, {"d": self.o4b_item(folder, personal)})
        item = O4B.by_path(item_id or "")
        if item is None or (what == "/download") == item["folder"]:
            return self.send(404, {"error": {"code": "-2147024894", "message": {"value": "File Not Found."}}})
        if what == "/download":
            return self.send(200, O4B.read(item["id"]), "application/octet-stream")
        self.send(200, {"d": {"results": [self.o4b_item(i, personal) for i in O4B.children(item["id"])]}})


def escape(text):
    return text.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace('"', "&quot;")


IMPORT_FORMATS = [("text/plain", "document"), ("text/html", "document"), ("application/msword", "document"),
                  ("text/csv", "spreadsheet"), ("application/vnd.ms-excel", "spreadsheet"),
                  ("application/vnd.ms-powerpoint", "presentation")]
UPLOADS = {}
ROUTES = [
    (r"GET /(box|drive|live)/oauth2/authorize", Handler.authorize),
    (r"POST /(box|drive|live)/oauth2/token", Handler.token),
    (r"GET /(aad)/common/oauth2/authorize", Handler.authorize),
    (r"POST /(aad)/common/oauth2/token", Handler.token),
    (r"POST /(box)/oauth2/revoke", Handler.revoke),
    (r"GET /box/2\.0/(users)/me", Handler.box),
    (r"POST /box/2\.0/(folders)", Handler.box),
    (r"GET /box/2\.0/(folders|files)/([^/]+)(/items|/content)?", Handler.box),
    (r"POST /box/upload/2\.0/files/content", Handler.box_upload),
    (r"POST /box/upload/2\.0/files/([^/]+)/content", Handler.box_upload),
    (r"(?:GET|POST) /dropbox/0/oauth/(request_token|authorize|access_token)", Handler.dropbox_oauth),
    (r"GET /dropbox/0/metadata/dropbox/(.+)", Handler.dropbox_metadata),
    (r"POST /dropbox/0/files/dropbox/?", Handler.dropbox_files),
    (r"GET /google/accounts/(AuthSubRequest|AuthSubSessionToken|AuthSubRevokeToken)", Handler.authsub),
    (r"GET /google/docs/feeds/(metadata)/default", Handler.docs),
    (r"(?:GET|POST) /google/docs/feeds/default/private/(full)", Handler.docs),
    (r"GET /google/docs/(content)/([^/]+)", Handler.docs),
    (r"(?:GET|POST) /google/drive/v2/files", Handler.drive),
    (r"GET /google/drive/v2/files/([^/]+)", Handler.drive),
    (r"(?:POST|PUT) /google/upload/drive/v2/files", Handler.drive_upload),
    (r"GET /live/v5\.0/(me/skydrive)", Handler.live),
    (r"(?:GET|POST) /live/v5\.0/([^/]+)(/files|/content)?/?", Handler.live),
    (r"PUT /live/v5\.0/([^/]+)(/files/)(.+)", Handler.live),
    (r"(?:GET|POST) /o4b/personal/([^/]+)/+_api/(.+)", Handler.o4b),
]
USER = "demo@localhost"

if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=10080)
    parser.add_argument("--store", required=True)
    args = parser.parse_args()
    BOX = Store(os.path.join(args.store, "box"), "0")
    DROPBOX = Store(os.path.join(args.store, "dropbox"), "root")
    DOCS = Store(os.path.join(args.store, "docs"), "root")
    DRIVE = Store(os.path.join(args.store, "drive"), "root")
    LIVE = Store(os.path.join(args.store, "onedrive"), "folder.root")
    O4B = Store(os.path.join(args.store, "onedrive-business"), "")
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
