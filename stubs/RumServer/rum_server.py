#!/usr/bin/env python3
"""Stand-in for the RUM platform: a small local HTTP server answering the routes the add-in
calls, from the users, projects and parameter catalogue in seed.json beside it.

    python3 stubs/RumServer/rum_server.py PORT [STORE_FOLDER]
then point the add-in at it with RUM_API_BASE_URL=http://127.0.0.1:PORT
Uploaded files (Dropbox sheets, CDE documents) are kept under STORE_FOLDER (a new temp folder by default).
"""
import email.parser, email.policy, gzip, json, os, secrets, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

SEED = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "seed.json"), encoding="utf-8"))
SESSIONS = {}  # token -> user email
ISSUES = {}  # project id -> {issue id -> issue}
DOCUMENTS = {}  # project id -> list of uploaded CDE document versions
STORE = sys.argv[2] if len(sys.argv) > 2 else tempfile.mkdtemp(prefix="rum-store-")


def read_json(data):
    """A gzip or plain JSON upload, or None."""
    try:
        return json.loads(gzip.decompress(data) if data[:2] == b"\x1f\x8b" else data)
    except (OSError, ValueError):
        return None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")  # each reply closes its connection (HTTP/1.0)
        self.end_headers()
        self.wfile.write(data)

    def session_user(self):
        token = None
        for part in (self.headers.get("Cookie") or "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "portal_session":
                token = value
        auth = self.headers.get("Authorization") or ""
        if auth.startswith("Bearer "):
            token = auth[7:].strip()
        email = SESSIONS.get(token)
        return next((u for u in SEED["users"] if u["email"] == email), None)

    def form(self, raw):
        """Fields and (name, filename, bytes) files of a multipart/form-data body."""
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + (self.headers.get("Content-Type") or "").encode() + b"\r\n\r\n" + raw)
        fields, files = {}, []
        for part in (msg.iter_parts() if msg.is_multipart() else []):
            name = part.get_param("name", header="content-disposition")
            data = part.get_payload(decode=True) or b""
            if part.get_filename():
                files.append((name, part.get_filename(), data))
            else:
                fields[name] = data.decode("utf-8")
        return fields, files

    def project_for(self, user, pid):
        return next((p for p in SEED["projects"] if p["project_id"] == str(pid) and user["email"] in p["members"]), None)

    def route(self, method):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        mode = q.get("mode", "")
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""

        if url.path == "/api/rum_plugin_auth_api.php" and mode == "password_login" and method == "POST":
            try:
                body = json.loads(raw or b"{}")
            except ValueError:
                return self.reply(400, {"ok": False, "message": "Invalid JSON body."})
            user = next((u for u in SEED["users"] if u["email"].lower() == str(body.get("email", "")).strip().lower()), None)
            if user is None or user["password"] != body.get("password"):
                return self.reply(401, {"ok": False, "message": "Wrong email or password."})
            token = secrets.token_hex(16)
            SESSIONS[token] = user["email"]
            return self.reply(200, {"ok": True, "cookie_header": "portal_session=" + token})

        if url.path == "/api/rum_parameters_api.php":
            catalog = SEED["parameters"]
            if mode != "all":
                include_core = q.get("include_core") == "1"
                catalog = [p for p in catalog if str(p.get("discipline_id")) == q.get("discipline_id")
                           or (include_core and p.get("is_core"))]
            # The installer reads the same catalogue as "parameters", one binding entry per key.
            bindings = [{"param_key": p["name"], "storage_type": p["data_type"], "is_instance": p["is_instance"],
                         "revit_group": p["group"].replace("PG_", "").lower(), "applies_to": ",".join(p["categories"])}
                        for p in catalog]
            return self.reply(200, {"ok": True, "data": catalog, "parameters": bindings})

        user = self.session_user()
        if url.path == "/api/rum_admin_api.php":
            if user is None:
                return self.reply(401, {"ok": False, "error": "unauthorized"})
            if mode == "me":
                return self.reply(200, {"ok": True, "user": {k: v for k, v in user.items() if k != "password"}})
            if mode == "list_projects":
                projects = [p for p in SEED["projects"] if user["email"] in p["members"]]
                return self.reply(200, {"ok": True, "projects": [
                    {k: v for k, v in p.items() if k not in ("members", "disciplines", "dropbox")} for p in projects]})
            if mode == "list_project_disciplines":
                project = self.project_for(user, q.get("project_id"))
                if project is None:
                    return self.reply(403, {"ok": False, "message": "PROJECT_NOT_ALLOWED"})
                return self.reply(200, {"ok": True, "disciplines": project.get("disciplines", [])})
        if url.path in ("/api/dropbox_status.php", "/api/rum_plugin_dropbox_upload.php", "/RUM_Tools/BIM_Office.php"):
            if user is None:
                return self.reply(401, {"ok": False, "message": "AUTH_REQUIRED"})
            fields, files = self.form(raw) if method == "POST" else ({}, [])
            project = self.project_for(user, fields.get("project_id") or q.get("project_id"))
            if project is None:
                return self.reply(403, {"ok": False, "message": "PROJECT_NOT_ALLOWED"})
            pid = project["project_id"]
            dropbox_root = os.path.join(STORE, "dropbox", pid)
            if url.path == "/api/dropbox_status.php":
                link = project.get("dropbox") or {}
                paths = sorted(set(link.get("u_context_paths", [])) | {
                    os.path.normpath("/" + os.path.relpath(d, dropbox_root)) for d, _, names in os.walk(dropbox_root) if names})
                return self.reply(200, {"ok": True, "configured": True, "linked": bool(link),
                                        "root_path": link.get("root_path", ""), "u_context_paths": paths})
            if url.path == "/api/rum_plugin_dropbox_upload.php" and method == "POST":
                path = os.path.normpath("/" + fields.get("dropbox_path", "").strip("/"))
                folder, filename = os.path.split(path)
                if not filename or not files:
                    return self.reply(400, {"ok": False, "message": "Faltan dropbox_path o el archivo."})
                _, _, data = files[0]
                target_dir = os.path.join(dropbox_root, folder.lstrip("/"))
                os.makedirs(target_dir, exist_ok=True)
                stem, ext = os.path.splitext(filename)
                name, n = stem + ext, 1
                while fields.get("write_mode") != "overwrite" and os.path.exists(os.path.join(target_dir, name)):
                    name, n = "%s (%d)%s" % (stem, n, ext), n + 1
                with open(os.path.join(target_dir, name), "wb") as f:
                    f.write(data)
                return self.reply(200, {"ok": True, "path": folder.rstrip("/") + "/" + name})
            if mode == "upload_document" and method == "POST":
                codes = [d["code"] for d in project.get("disciplines", [])]
                if fields.get("discipline") not in codes:
                    return self.reply(400, {"ok": False, "message": "Disciplina no válida: %s" % fields.get("discipline")})
                parts = {name: (filename, data) for name, filename, data in files if name in ("geometry", "metadata")}
                geometry, metadata = (read_json(parts[k][1]) if k in parts else None for k in ("geometry", "metadata"))
                if not isinstance(geometry, dict) or not isinstance(metadata, dict):
                    return self.reply(400, {"ok": False, "message": "Geometría y metadatos deben ser JSON (gzip)."})
                geometry_ids = {str(e.get("id")) for e in geometry.get("elements", []) if isinstance(e, dict)}
                metadata_ids = set(metadata.get("by_element_id") or {})
                docs = DOCUMENTS.setdefault(pid, [])
                same = [d for d in docs if (d["title"], d["discipline"]) == (fields.get("title"), fields["discipline"])]
                doc = {"title": fields.get("title"), "discipline": fields["discipline"], "status": fields.get("status"),
                       "document_id": same[0]["document_id"] if same else len({d["document_id"] for d in docs}) + 1,
                       "version": len(same) + 1, "geometry_count": len(geometry_ids), "metadata_count": len(metadata_ids),
                       "matched_count": len(geometry_ids & metadata_ids),
                       "sheets_count": sum(1 for name, _, _ in files if name == "plans[]")}
                folder = os.path.join(STORE, "cde", pid, str(doc["document_id"]), "v%d" % doc["version"])
                os.makedirs(folder, exist_ok=True)
                for _, filename, data in files:
                    with open(os.path.join(folder, os.path.basename(filename)), "wb") as f:
                        f.write(data)
                docs.append(doc)
                return self.reply(200, dict(doc, ok=True))
        if url.path == "/api/rum_bim_issues_api.php":
            if user is None:
                return self.reply(401, {"ok": False, "message": "AUTH_REQUIRED"})
            try:
                body = json.loads(raw or b"{}") if method == "POST" else {}
            except ValueError:
                return self.reply(400, {"ok": False, "message": "Invalid JSON body."})
            pid = str(body.get("project_id") or q.get("project_id") or "")
            if not pid:
                return self.reply(400, {"ok": False, "message": "PROJECT_REQUIRED"})
            if not any(p["project_id"] == pid and user["email"] in p["members"] for p in SEED["projects"]):
                return self.reply(403, {"ok": False, "message": "PROJECT_NOT_ALLOWED"})
            meta = SEED["bim_issue_meta"]
            issues = ISSUES.setdefault(pid, {})
            if mode == "meta":
                return self.reply(200, dict(meta, ok=True))
            if mode == "list":
                items = [i for i in issues.values() if q.get("mine") != "1" or i.get("assignee") in (user["email"], user["display_name"])]
                needle = q.get("q", "").lower()
                items = [i for i in items if needle in json.dumps(list(i.values()), ensure_ascii=False).lower()]
                return self.reply(200, {"ok": True, "items": items[:int(q.get("limit") or 500)], "count": len(items)})
            if mode == "save" and method == "POST":
                if not str(body.get("title") or "").strip():
                    return self.reply(400, {"ok": False, "message": "El issue necesita un título."})
                for key, allowed in (("status", "statuses"), ("priority", "priorities"), ("validation_status", "validation_statuses")):
                    if body.get(key) and body[key] not in meta[allowed]:
                        return self.reply(400, {"ok": False, "message": "Valor no válido en %s: %s" % (key, body[key])})
                issue_id = int(body.get("id") or max(map(int, issues), default=0) + 1)
                if body.get("id") and str(issue_id) not in issues:
                    return self.reply(404, {"ok": False, "message": "Issue %d no existe." % issue_id})
                issues[str(issue_id)] = dict(issues.get(str(issue_id), {}), **body)
                issues[str(issue_id)].update(id=str(issue_id), project_id=pid)
                return self.reply(200, {"ok": True, "id": issue_id})
        if url.path in ("/AI/u_chat.php", "/AI/u_backend.php") and method == "POST":
            if user is None:
                return self.reply(401, {"ok": False, "error": "unauthorized"})
            body = json.loads(raw or b"{}")
            words = len(str(body.get("message", "")).split())
            if url.path == "/AI/u_chat.php":
                return self.reply(200, {"ok": True, "reply": "%s, recibido en %s (%d palabras): %s" % (
                    user["display_name"], body.get("context"), words, body.get("message"))})
            page = body.get("page") or {}
            return self.reply(200, {"ok": True, "data": {"reply": "%s @ %s [%s]: %s" % (
                page.get("tool"), page.get("path"), (body.get("state") or {}).get("copilotMode"), body.get("message"))}})
        return self.reply(404, {"ok": False, "error": "no route " + url.path})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("RUM stand-in listening on http://127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
