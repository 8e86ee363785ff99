#!/usr/bin/env python3
"""
Stands in for the client's server (the sync server, NetServer / IntegrationServer / CdsApiServer,
and the data service behind them). A small HTTP program on 127.0.0.1 that does the work from what
the client sends: it serves the apps and import tables of its data folder, stores what clients
upload, keeps the data-service tables and answers searches, saves and operations on them.

    python3 stubs/server/server.py --port PORT --data DATADIR [--page-lines N]

It prints "Serving DATADIR on http://127.0.0.1:PORT/" when ready (--port 0 takes a free port) and
one line per request on standard error.

Every POST, on any path, is one request. JSON requests come as a raw UTF-8 JSON body (whatever
the Content-Type says); the reply is HTTP 200 with a JSON body that always carries "error" ("" or
the message). Uploads of a file come as an octet-stream body with the command in a `cmd` header;
their reply carries a `status: ok` or an `error: ...` header.

Data folder (DATADIR):
    apps/<App>/app.rap          the app definition (served as rectype "A", keyfield "")
    apps/<App>/forms/<Name>.rap its sub-forms (rectype "F", keyfield <Name>, the name a Newscreen
                                action's $0004 names). Plain text with \\n line ends; served with
                                "\\r" line ends. %SERVER% in them is served as this server's
                                address (http://<host:port>/), for CdsApiServer= and the like.
    client/JaltaRio.exe         optional newer client build, with
    client/version              its version (e.g. 1.0.1), compared with the client's "ver"
    csv/<filename>              import tables, named as the app's import section names them
    scripts/<name>.sql          optional SQL run on an uploaded database (db upload "script")
    devices.json                optional {"<appid>": "<device name>"}
    uploads/                    (made) tbl uploads under their custom name, SendImg/img images
                                under their file name, db uploads as <appid>.db
    cds.sqlite                  (made) data-service tables: one table per table id, a column per
                                field id, plus "id" INTEGER PRIMARY KEY; made on the first save
    state.json                  (made) per appid+app the app files' fingerprint at its last
                                getapp, per appid+file the import-table checksum the client holds,
                                per appid the last "msg" a sync command carried (Net Server Message)

Sync commands (field "cmd"):
    ping      -> {"ok":"1"}
    getapp    -> "forms": [{keyfield, rectype, datafield}] of the app "app" (an empty "app" means
                 the first app by name); remembers what this appid fetched
    status    -> "status": bit 1 (value 1) when the app's files changed since this appid last
                 fetched it (never fetched: not set), bit 2 (value 2) when client/version is newer
                 than "ver"; "devicename" when devices.json names one for "appid"
    getclient -> "data": client/JaltaRio.exe in base64
    csv       -> the import table csv/<filename> from line "offset", at most --page-lines lines
                 (blank lines dropped): "data" (lines joined by \\r\\n), "count", "append" ("0" on
                 the first page: the client recreates its table), "offset" (next line, 0 = done),
                 "filechecksum" (CRC-32). When "force" is 0 and the client confirmed this checksum
                 with crc before, no lines are sent (its table is current).
    crc       -> records that this appid holds "filename" with "filechecksum"
    tbl       -> stores "data" ("count" lines) as uploads/<customname, else filename>, replacing
                 an earlier upload of that name
    SendImg   -> stores base64 "data" as uploads/<filename>
    header img -> stores the body as uploads/<filename header>
    header db  -> stores the body as uploads/<appid>.db, runs scripts/<script header>.sql on a copy
                 (when a script is named; :params is the params header) and answers with that
                 copy as the database the client uses next

Data service, new API ("cmd" Search / Save / Operation, "table" = table id, field ids as column
names, "0" / "ItemNom" meaning the row id):
    Search    type Search (first match) / MultiSearch / table (all rows); "what" Equal, Not Equal,
              Unique, Containing, Less than, Greater than, Between ("search1", "search2") over the
              "columnId" fields (";"-separated, joined by OR); or "script": a WHERE clause (or a
              whole SELECT) -> "Rows" [{"id", <FieldName>: value}], "DataTypes"; "Not found"
              when a search finds nothing
    Save      type insert / update / updateadd ("Rows", "id" in each row for updates) or script
              (one or more SQL statements) -> "newid"
    Operation type numrows / sum / min / max / average / distinct on "columnId" -> Rows[0].Result
Old API: {"Object": "<JSON text>"} with Type Search / MultiSearch / Save / Operation, the fields
CDSServer.execute sends; the reply is {"Object": "<JSON text>"} with Error, Message and Lines of
{"columns": [...]}, the column Unique_Id first in searched and saved lines. Its Between takes
both values from Search_Phrase as "low;high".
In scripts, [@Name] is the column: a field id of the table, a field's display or local name in a
Fromserver/Toserver section of an app in apps/ (or, in the old API, a DbPublicName of the request's
columns), or ItemNom / Row Number / id for the row id. A value whose plain number form is its
text ("5", "-3", "2.5"; not "0001" or "1.50") is kept, compared and ordered as a number, also one
quoted in a script ('5'); other values as text; either reads back as the text saved. "DataTypes"
gives a column whose non-empty values are all numbers as INTEGER (whole numbers) or REAL, others
as TEXT (columns an older server made as TEXT stay text). Sum, average, min and max treat values
as numbers when they all read as numbers.

stubs/server/data, the data folder shipped for the README's start (run the server on a copy, as
it writes into its data folder): the app Demo (apps/Demo/app.rap: a label, an input, Save and
Sync buttons, a local save into the export table Items.csv, a search of it shown in a table;
Sync uploads Items.csv and the Capture folder's images and downloads the import table
Products.csv from csv/).
"""

import argparse
import base64
import hashlib
import json
import os
import re
import shutil
import sqlite3
import sys
import tempfile
import threading
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = ""
PAGE_LINES = 1000
LOCK = threading.RLock()
ID_NAMES = ("0", "ItemNom", "Row Number", "id", "Unique_Id")


class ServerError(Exception):
    pass


# ------------------------------------------------------------------ files and state

def path(*parts):
    return os.path.join(DATA, *parts)


def safe_name(name, what="file name"):
    base = os.path.basename((name or "").replace("\\", "/"))
    if base in ("", ".", ".."):
        raise ServerError("Bad " + what + " '" + (name or "") + "'")
    return base


def read_json_file(p, default):
    try:
        with open(p, "r", encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def write_file_atomic(p, data):
    os.makedirs(os.path.dirname(p), exist_ok=True)
    fd, tmp = tempfile.mkstemp(dir=os.path.dirname(p))
    with os.fdopen(fd, "wb") as f:
        f.write(data)
    os.chmod(tmp, 0o644)
    os.replace(tmp, p)


def state_get(section, key):
    with LOCK:
        return read_json_file(path("state.json"), {}).get(section, {}).get(key)


def state_set(section, key, value):
    with LOCK:
        state = read_json_file(path("state.json"), {})
        state.setdefault(section, {})[key] = value
        write_file_atomic(path("state.json"), json.dumps(state, indent=1, sort_keys=True).encode("utf-8"))


def version_tuple(v):
    return tuple(int(n) for n in re.findall(r"\d+", v or ""))


# ------------------------------------------------------------------ apps

def app_folder(app):
    apps = path("apps")
    if not app:
        names = sorted(n for n in os.listdir(apps) if os.path.isfile(os.path.join(apps, n, "app.rap"))) \
            if os.path.isdir(apps) else []
        if not names:
            raise ServerError("No app in the server's data folder")
        app = names[0]
    folder = os.path.join(apps, safe_name(app, "app name"))
    if not os.path.isfile(os.path.join(folder, "app.rap")):
        raise ServerError("Unknown app " + app)
    return app, folder


def app_files(folder):
    files = [("", "A", os.path.join(folder, "app.rap"))]
    forms = os.path.join(folder, "forms")
    if os.path.isdir(forms):
        for n in sorted(os.listdir(forms)):
            if n.endswith(".rap") and os.path.isfile(os.path.join(forms, n)):
                files.append((n[:-4], "F", os.path.join(forms, n)))
    return files


def app_fingerprint(folder):
    h = hashlib.sha1()
    for key, rectype, p in app_files(folder):
        st = os.stat(p)
        h.update(("%s|%s|%d|%d\n" % (rectype, key, st.st_mtime_ns, st.st_size)).encode("utf-8"))
    return h.hexdigest()


def read_rap(p, server_url):
    with open(p, "r", encoding="utf-8-sig") as f:
        text = f.read()
    lines = text.replace("\r\n", "\n").replace("\r", "\n").split("\n")
    if lines and lines[-1] == "":
        lines.pop()
    return "\r".join(lines).replace("%SERVER%", server_url)


def section(lines, name):
    out, inside = [], False
    for line in lines:
        s = line.lstrip()
        if s == name + " begin":
            inside, out = True, []
        elif s == name + " end":
            inside = False
        elif inside:
            out.append(s)
    return out


def app_field_names(table_id):
    """Display and local names of the fields of server table table_id in the apps' definitions."""
    names = {}
    apps = path("apps")
    if not os.path.isdir(apps):
        return names
    for app in sorted(os.listdir(apps)):
        folder = os.path.join(apps, app)
        if not os.path.isfile(os.path.join(folder, "app.rap")):
            continue
        for _, _, p in app_files(folder):
            lines = read_rap(p, "").split("\r")
            for item in section(lines, "Fromserver") + section(lines, "Toserver"):
                props = item.split("|")
                if prop(props, "$0126") != table_id:
                    continue
                parts = prop(props, "$0027").split(";")
                for i in range(len(parts) // 4):
                    local, display, fid = parts[i * 4], parts[i * 4 + 1], parts[i * 4 + 2]
                    names.setdefault(display, fid)
                    names.setdefault(local, fid)
    return names


def prop(props, code):
    for p in props:
        if p.startswith(code):
            return p[len(code):]
    return ""


# ------------------------------------------------------------------ sync commands

def cmd_ping(req, ctx):
    return {"ok": "1"}


def cmd_getapp(req, ctx):
    app, folder = app_folder(req.get("app", ""))
    with LOCK:
        fingerprint = app_fingerprint(folder)
        forms = [{"keyfield": key, "rectype": rectype, "datafield": read_rap(p, ctx["server_url"])}
                 for key, rectype, p in app_files(folder)]
        state_set("fetched", str(req.get("appid", "")) + "|" + app, fingerprint)
    return {"forms": forms}


def newer_client(ver):
    vfile = path("client", "version")
    exe = path("client", "JaltaRio.exe")
    if not (os.path.isfile(vfile) and os.path.isfile(exe)):
        return None
    with open(vfile, "r", encoding="utf-8") as f:
        build = f.read().strip()
    return build if version_tuple(build) > version_tuple(ver) else None


def cmd_status(req, ctx):
    status = 0
    appid = str(req.get("appid", ""))
    try:
        app, folder = app_folder(req.get("app", ""))
    except ServerError:
        app = None
    if app is not None:
        fetched = state_get("fetched", appid + "|" + app)
        if fetched is not None and fetched != app_fingerprint(folder):
            status |= 1
    if newer_client(str(req.get("ver", ""))):
        status |= 2
    reply = {"status": status}
    devices = read_json_file(path("devices.json"), {})
    if appid in devices and devices[appid]:
        reply["devicename"] = str(devices[appid])
    return reply


def cmd_getclient(req, ctx):
    exe = path("client", "JaltaRio.exe")
    if not os.path.isfile(exe):
        raise ServerError("No client build on the server")
    with open(exe, "rb") as f:
        return {"data": base64.b64encode(f.read()).decode("ascii")}


def csv_lines(name):
    p = path("csv", safe_name(name))
    if not os.path.isfile(p):
        raise ServerError("Unknown table " + name)
    with open(p, "rb") as f:
        raw = f.read()
    try:
        text = raw.decode("utf-8-sig")
    except UnicodeDecodeError:
        text = raw.decode("latin-1")
    lines = [l for l in text.replace("\r\n", "\n").replace("\r", "\n").split("\n") if l != ""]
    return lines, "%08X" % (zlib.crc32(raw) & 0xFFFFFFFF)


def cmd_csv(req, ctx):
    name = req.get("filename", "")
    lines, crc = csv_lines(name)
    offset = int(req.get("offset", 0) or 0)
    key = str(req.get("appid", "")) + "|" + name
    if offset == 0 and str(req.get("force", "0")) != "1" and state_get("csv", key) == crc:
        page = []
    else:
        page = lines[offset:offset + PAGE_LINES]
    end = offset + len(page)
    return {"data": "\r\n".join(page), "count": len(page), "append": "0" if offset == 0 else "1",
            "offset": end if page and end < len(lines) else 0, "filechecksum": crc}


def cmd_crc(req, ctx):
    name = req.get("filename", "")
    _, crc = csv_lines(name)
    if req.get("filechecksum", "") != crc:
        raise ServerError("Checksum of " + name + " differs")
    state_set("csv", str(req.get("appid", "")) + "|" + name, crc)
    return {}


def cmd_tbl(req, ctx):
    name = safe_name(req.get("customname") or req.get("filename"))
    data = req.get("data", "")
    rows = [l for l in data.split("\r\n")]
    if rows and rows[-1] == "":
        rows.pop()
    if len(rows) != int(req.get("count", 0) or 0):
        raise ServerError("Table " + name + ": " + str(len(rows)) + " lines sent, count says " + str(req.get("count")))
    write_file_atomic(path("uploads", name), data.encode("utf-8"))
    return {}


def cmd_sendimg(req, ctx):
    name = safe_name(req.get("filename"))
    try:
        data = base64.b64decode(req.get("data", ""), validate=True)
    except ValueError as e:
        raise ServerError("Image " + name + ": bad base64 data (" + str(e) + ")")
    write_file_atomic(path("uploads", name), data)
    return {}


def upload_img(headers, body):
    write_file_atomic(path("uploads", safe_name(headers.get("filename"))), body)
    return b""


def upload_db(headers, body):
    appid = re.sub(r"[^A-Za-z0-9_.-]", "_", headers.get("appid", "") or "device")
    stored = path("uploads", appid + ".db")
    write_file_atomic(stored, body)
    script = headers.get("script", "") or ""
    if script == "":
        return body
    sql_file = path("scripts", safe_name(script, "script") + ".sql")
    if not os.path.isfile(sql_file):
        raise ServerError("Unknown script " + script)
    with open(sql_file, "r", encoding="utf-8") as f:
        sql = f.read()
    fd, work = tempfile.mkstemp(dir=path("uploads"), suffix=".db")
    os.close(fd)
    try:
        shutil.copyfile(stored, work)
        con = sqlite3.connect(work)
        try:
            for statement in split_sql(sql):
                con.execute(statement, {"params": headers.get("params", "") or ""})
            con.commit()
        finally:
            con.close()
        with open(work, "rb") as f:
            return f.read()
    finally:
        os.remove(work)


def split_sql(sql):
    statements, current = [], ""
    for line in sql.splitlines(True):
        current += line
        if sqlite3.complete_statement(current):
            if current.strip().strip(";").strip():
                statements.append(current)
            current = ""
    if current.strip():
        statements.append(current)
    return statements


# ------------------------------------------------------------------ data service

def qi(name):
    return '"' + str(name).replace('"', '""') + '"'


def is_id(name):
    return name in ID_NAMES


def cds_connect():
    con = sqlite3.connect(path("cds.sqlite"), timeout=30)
    con.row_factory = sqlite3.Row
    return con


def check_table_id(table):
    table = str(table or "")
    if table == "" or table.lower().startswith("sqlite_"):
        raise ServerError("Bad table id '" + table + "'")
    return table


def table_columns(con, table):
    return {r["name"]: (r["type"] or "") for r in con.execute("PRAGMA table_info(" + qi(table) + ")")}


def ensure_table(con, table, fields):
    cols = table_columns(con, table)
    if not cols:
        con.execute("CREATE TABLE " + qi(table) + " (id INTEGER PRIMARY KEY AUTOINCREMENT)")
        cols = {"id": "INTEGER"}
    for f in fields:
        if not is_id(f) and f != "" and f not in cols:
            con.execute("ALTER TABLE " + qi(table) + " ADD COLUMN " + qi(f))
            cols[f] = ""
    return cols


def col_expr(cols, field):
    if is_id(field):
        return "id"
    return qi(field) if field in cols else "NULL"


def data_type(con, table, cols, field):
    if is_id(field):
        return "INTEGER"
    t = cols.get(field, "").upper()
    if field in cols and t == "":
        kinds = {k for (k,) in con.execute("SELECT DISTINCT typeof(" + qi(field) + ") FROM " + qi(table)
                                           + " WHERE " + qi(field) + " <> ''")}
        if kinds and kinds <= {"integer", "real"}:
            return "INTEGER" if kinds == {"integer"} else "REAL"
        return "TEXT"
    if "INT" in t:
        return "INTEGER"
    if "REAL" in t or "FLOA" in t or "DOUB" in t:
        return "REAL"
    return "TEXT"


def to_number(s):
    if s is None or isinstance(s, (int, float)):
        return s
    s = str(s).strip()
    for candidate in (s, s.replace(",", ".") if "." not in s else None):
        if candidate:
            try:
                return float(candidate)
            except ValueError:
                pass
    return None


def fmt_number(v):
    if v is None:
        return ""
    if float(v).is_integer() and abs(v) < 1e15:
        return str(int(v))
    return ("%.10f" % v).rstrip("0").rstrip(".")


def text(v):
    return "" if v is None else str(v)


def stored(v):
    """The value as kept: a number when its plain form is the text ("5", "-3", "2.5"), else the text."""
    s = text(v)
    if re.fullmatch(r"-?\d{1,19}", s) and str(int(s)) == s and -2 ** 63 <= int(s) < 2 ** 63:
        return int(s)
    if re.fullmatch(r"-?\d+\.\d+", s) and repr(float(s)) == s:
        return float(s)
    return s


def numbers_in(sql):
    """A quoted literal of a script that reads as a number ('5') becomes the number."""
    def repl(m):
        v = m.group(0) if m.group(1) is None else stored(m.group(1))
        return m.group(0) if isinstance(v, str) else "(" + text(v) + ")"

    return re.sub(r"\"(?:[^\"]|\"\")*\"|--[^\n]*|/\*.*?\*/|'((?:[^']|'')*)'", repl, sql, flags=re.S)


def resolve_script(script, con, table, names):
    """[@Name] -> the quoted column; makes the table and the named columns when missing."""
    fields = []

    def field_of(name):
        if is_id(name):
            return "id"
        if name in table_columns(con, table) or name == "":
            return name
        if name in names:
            return names[name]
        app_names = app_field_names(table)
        if name in app_names:
            return app_names[name]
        raise ServerError("Unknown column " + name + " in table " + table)

    def repl(m):
        f = field_of(m.group(1))
        fields.append(f)
        return "id" if f == "id" else qi(f)

    sql = numbers_in(re.sub(r"\[@([^\]]*)\]", repl, script))
    return sql, fields


def search_rows(con, table, kind, what, search1, search2, column_ids, script, names):
    """Returns the matching rows (sqlite3.Row) and the table's columns, or None when no table."""
    cols = table_columns(con, table)
    if not cols:
        return None, {}
    if script:
        sql, fields = resolve_script(script, con, table, names)
        cols = ensure_table(con, table, fields)
        if sql.lstrip().lower().startswith("select"):
            return con.execute(sql).fetchall(), cols
        return con.execute("SELECT * FROM " + qi(table) + " WHERE " + sql).fetchall(), cols
    if kind == "table":
        return con.execute("SELECT * FROM " + qi(table) + " ORDER BY id").fetchall(), cols
    fields = [f for f in column_ids if f != ""]
    what = what or "Equal"
    params = []
    if what == "Unique":
        group = ", ".join(col_expr(cols, f) for f in fields) or "id"
        sql = "SELECT *, MIN(id) FROM " + qi(table) + " GROUP BY " + group + " ORDER BY " + group
        return [r for r in con.execute(sql).fetchall()], cols
    conds = []
    n1, n2 = to_number(search1), to_number(search2)
    for f in fields:
        c = col_expr(cols, f)
        if what == "Equal":
            conds.append(c + " = ?")
            params.append(stored(search1))
        elif what == "Not Equal":
            conds.append(c + " <> ?")
            params.append(stored(search1))
        elif what == "Containing":
            conds.append(c + " LIKE ?")
            params.append("%" + search1 + "%")
        elif what in ("Less than", "Greater than"):
            op = "<" if what == "Less than" else ">"
            if n1 is not None:
                conds.append("(" + c + " <> '' AND CAST(" + c + " AS REAL) " + op + " ?)")
                params.append(n1)
            else:
                conds.append(c + " " + op + " ?")
                params.append(search1)
        elif what == "Between":
            if n1 is not None and n2 is not None:
                conds.append("(" + c + " <> '' AND CAST(" + c + " AS REAL) > ? AND CAST(" + c + " AS REAL) < ?)")
                params += [n1, n2]
            else:
                conds.append("(" + c + " > ? AND " + c + " < ?)")
                params += [search1, search2]
        else:
            raise ServerError("Unknown search function " + what)
    sql = "SELECT * FROM " + qi(table)
    if conds:
        sql += " WHERE " + " OR ".join(conds)
    sql += " ORDER BY id"
    if kind == "Search":
        sql += " LIMIT 1"
    return con.execute(sql, params).fetchall(), cols


def row_value(row, field):
    keys = row.keys()
    if is_id(field):
        return text(row["id"]) if "id" in keys else ""
    return text(row[field]) if field in keys else ""


def row_id(row, n):
    return text(row["id"]) if "id" in row.keys() else str(n + 1)


def save_rows(con, table, kind, rows):
    fields = set()
    for r in rows:
        fields.update(k for k in r.keys() if not is_id(k) and k != "")
    ensure_table(con, table, sorted(fields))
    newid = ""
    for r in rows:
        values = {k: stored(v) for k, v in r.items() if not is_id(k) and k != ""}
        rid = text(r.get("id", r.get("0", r.get("ItemNom", ""))))
        exists = rid != "" and con.execute("SELECT 1 FROM " + qi(table) + " WHERE id = ?", (rid,)).fetchone()
        if kind == "insert" or (kind == "updateadd" and not exists):
            names = list(values.keys())
            if kind == "updateadd" and re.fullmatch(r"\d+", rid):
                names_sql = ["id"] + [qi(k) for k in names]
                params = [int(rid)] + [values[k] for k in names]
            else:
                names_sql = [qi(k) for k in names]
                params = [values[k] for k in names]
            if names_sql:
                cur = con.execute("INSERT INTO " + qi(table) + " (" + ", ".join(names_sql) + ") VALUES ("
                                  + ", ".join("?" * len(names_sql)) + ")", params)
            else:
                cur = con.execute("INSERT INTO " + qi(table) + " DEFAULT VALUES")
            newid = str(cur.lastrowid)
        elif kind in ("update", "updateadd"):
            if not exists:
                raise ServerError("Row " + rid + " not found in table " + table)
            if values:
                con.execute("UPDATE " + qi(table) + " SET " + ", ".join(qi(k) + " = ?" for k in values)
                            + " WHERE id = ?", list(values.values()) + [rid])
            newid = rid
        else:
            raise ServerError("Unknown save type " + kind)
    return newid


def save_script(con, table, script, names):
    ensure_table(con, table, [])
    sql, fields = resolve_script(script, con, table, names)
    ensure_table(con, table, fields)
    newid = ""
    for statement in split_sql(sql):
        cur = con.execute(statement)
        if statement.lstrip().lower().startswith("insert") and cur.lastrowid:
            newid = str(cur.lastrowid)
    return newid


def operation(con, table, kind, field):
    kind = kind.lower()
    cols = table_columns(con, table)
    if kind == "numrows":
        return str(con.execute("SELECT COUNT(*) FROM " + qi(table)).fetchone()[0]) if cols else "0"
    if not cols:
        return "0" if kind in ("sum", "distinct") else ""
    c = col_expr(cols, field)
    if kind == "distinct":
        return str(con.execute("SELECT COUNT(*) FROM (SELECT DISTINCT " + c + " FROM " + qi(table) + ")").fetchone()[0])
    values = [v for (v,) in con.execute("SELECT " + c + " FROM " + qi(table) + " ORDER BY id") if v is not None and text(v) != ""]
    numbers = [to_number(v) for v in values]
    numeric = all(n is not None for n in numbers)
    if kind == "sum":
        if not numeric:
            raise ServerError("Column " + field + " holds values that are not numbers")
        return fmt_number(sum(numbers))
    if kind == "average":
        if not numeric:
            raise ServerError("Column " + field + " holds values that are not numbers")
        return fmt_number(sum(numbers) / len(numbers)) if numbers else ""
    if kind in ("min", "max"):
        if not values:
            return ""
        pick = min if kind == "min" else max
        if numeric:
            return text(values[numbers.index(pick(numbers))])
        return pick(text(v) for v in values)
    raise ServerError("Unknown operation " + kind)


def cmd_search(req, ctx):
    table = check_table_id(req.get("table"))
    kind = req.get("type", "Search")
    columns = [str(c.get("FieldName", "")) for c in req.get("Columns", [])]
    with LOCK:
        con = cds_connect()
        try:
            rows, cols = search_rows(con, table, kind, req.get("what", ""), text(req.get("search1", "")),
                                     text(req.get("search2", "")), text(req.get("columnId", "")).split(";"),
                                     req.get("script", ""), {})
            types = {f: data_type(con, table, cols, f) for f in columns}
            con.commit()
        finally:
            con.close()
    out = [dict([("id", row_id(r, n))] + [(f, row_value(r, f)) for f in columns]) for n, r in enumerate(rows or [])]
    reply = {"Rows": out, "DataTypes": types}
    if not out and kind != "table":
        reply["error"] = "Not found"
    return reply


def cmd_save(req, ctx):
    table = check_table_id(req.get("table"))
    kind = req.get("type", "insert")
    with LOCK:
        con = cds_connect()
        try:
            if kind == "script":
                newid = save_script(con, table, req.get("script", ""), {})
            else:
                newid = save_rows(con, table, kind, req.get("Rows", []))
            con.commit()
        finally:
            con.close()
    return {"newid": newid}


def cmd_operation(req, ctx):
    table = check_table_id(req.get("table"))
    with LOCK:
        con = cds_connect()
        try:
            result = operation(con, table, req.get("type", ""), text(req.get("columnId", "")))
        finally:
            con.close()
    return {"Rows": [{"id": "0", "Result": result}]}


OLD_OPERATIONS = {"NumRows": "numrows", "Sum": "sum", "Min": "min", "Max": "max", "Average": "average",
                  "Distinct": "distinct"}


def old_api(inner):
    """The old API: inner is the request object; returns the reply object."""
    kind = inner.get("Type", "")
    table = check_table_id(inner.get("CDS_database_id") or inner.get("Function_name"))
    lines = inner.get("Lines") or []
    first = (lines[0].get("columns") or []) if lines else []
    names = {c.get("DbPublicName", ""): c.get("CDSInternalName", "") for c in first if c.get("DbPublicName")}
    with LOCK:
        con = cds_connect()
        try:
            if kind in ("Search", "MultiSearch"):
                search_type = inner.get("Search_type", "") or "Equal"
                phrase = text(inner.get("Search_Phrase", ""))
                phrase2 = ""
                if search_type == "Between":
                    phrase, _, phrase2 = phrase.partition(";")
                script = inner.get("Search_ScriptString", "") if inner.get("Search_Script") else ""
                rows, cols = search_rows(con, table, kind, search_type, phrase, phrase2,
                                         text(inner.get("Search_ColumnID", "")).split(";"), script, names)
                con.commit()
                if not rows:
                    return {"Error": True, "Message": "Not found", "Lines": []}
                if not first:
                    first = [{"DbPublicName": c, "CDSInternalName": c} for c in cols if c != "id"]
                out = []
                for n, r in enumerate(rows):
                    columns = [{"DbInternalName": "Unique_Id", "DbPublicName": "Unique_Id", "CDSInternalName": "0",
                                "DataValue": row_id(r, n)}]
                    for c in first:
                        fid = c.get("CDSInternalName", "")
                        columns.append({"DbInternalName": fid, "DbPublicName": c.get("DbPublicName", ""),
                                        "CDSInternalName": fid, "DataValue": row_value(r, fid)})
                    out.append({"columns": columns})
                return {"Error": False, "Message": "", "Lines": out}
            if kind == "Save":
                update = bool(inner.get("Save_UpdateRow"))
                out = []
                for line in lines:
                    row = {c.get("CDSInternalName", ""): c.get("DataValue", "") for c in line.get("columns") or []
                           if not is_id(c.get("CDSInternalName", ""))}
                    if update:
                        row["id"] = text(inner.get("Save_update_Row_string", ""))
                    newid = save_rows(con, table, "update" if update else "insert", [row])
                    out.append({"columns": [{"DbInternalName": "Unique_Id", "DbPublicName": "Unique_Id",
                                             "CDSInternalName": "0", "DataValue": newid}]})
                con.commit()
                return {"Error": False, "Message": "", "Lines": out}
            if kind == "Operation":
                op = OLD_OPERATIONS.get(inner.get("Search_type", ""))
                if op is None:
                    raise ServerError("Unknown operation " + text(inner.get("Search_type")))
                result = operation(con, table, op, text(inner.get("Search_ColumnID", "")))
                return {"Error": False, "Message": "", "Lines": [{"columns": [
                    {"DbInternalName": "Result", "DbPublicName": "Result", "CDSInternalName": "Result",
                     "DataValue": result}]}]}
            raise ServerError("Unknown request type " + kind)
        finally:
            con.close()


COMMANDS = {"ping": cmd_ping, "getapp": cmd_getapp, "status": cmd_status, "getclient": cmd_getclient,
            "csv": cmd_csv, "crc": cmd_crc, "tbl": cmd_tbl, "SendImg": cmd_sendimg,
            "Search": cmd_search, "Save": cmd_save, "Operation": cmd_operation}
UPLOADS = {"img": upload_img, "db": upload_db}


# ------------------------------------------------------------------ HTTP

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "StubServer/1.0"

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def reply(self, body, content_type="application/json; charset=utf-8", headers=()):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.read_body()
        upload = self.headers.get("cmd")
        if upload:
            self.note = "upload " + upload + " " + (self.headers.get("filename") or self.headers.get("appid") or "")
            try:
                if upload not in UPLOADS:
                    raise ServerError("Unknown command " + upload)
                data = UPLOADS[upload](self.headers, body)
                self.reply(data, "application/octet-stream", [("status", "ok")])
            except Exception as e:
                self.note += " -> " + str(e)
                self.reply(b"", "application/octet-stream", [("error", header_text(e))])
            return
        self.note = ""
        try:
            req = json.loads(body.decode("utf-8-sig"))
            if not isinstance(req, dict):
                raise ServerError("The request is not a JSON object")
            if "Object" in req:
                try:
                    inner = json.loads(req["Object"])
                    self.note = "Object " + str(inner.get("Type")) + " " + str(inner.get("CDS_database_id"))
                    result = old_api(inner)
                except (ServerError, sqlite3.Error, ValueError, TypeError, AttributeError) as e:
                    self.note += " -> " + str(e)
                    result = {"Error": True, "Message": str(e), "Lines": []}
                reply = {"error": "", "Object": json.dumps(result)}
            else:
                cmd = req.get("cmd", "")
                if "msg" in req:
                    state_set("msg", str(req.get("appid", "")), str(req["msg"]))
                self.note = str(cmd) + " " + str(req.get("type") or req.get("filename") or req.get("app") or "")
                if cmd not in COMMANDS:
                    raise ServerError("Unknown command " + str(cmd))
                host = self.headers.get("Host") or ("127.0.0.1:" + str(self.server.server_port))
                reply = COMMANDS[cmd](req, {"server_url": "http://" + host + "/"})
                reply.setdefault("error", "")
        except Exception as e:
            self.note += " -> " + str(e)
            reply = {"error": str(e)}
        self.reply(json.dumps(reply).encode("utf-8"))

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s %s\n" % (self.log_date_time_string(), fmt % args, getattr(self, "note", "")))


def header_text(e):
    return re.sub(r"[\r\n]+", " ", str(e)).encode("latin-1", "replace").decode("latin-1")


def main():
    global DATA, PAGE_LINES
    parser = argparse.ArgumentParser(description="Stand-in for the client's server, on 127.0.0.1.")
    parser.add_argument("--port", type=int, required=True, help="port on 127.0.0.1 (0: any free port)")
    parser.add_argument("--data", required=True, help="data folder (see the top of this file)")
    parser.add_argument("--page-lines", type=int, default=1000, help="lines of an import table per csv reply")
    args = parser.parse_args()
    DATA = os.path.abspath(args.data)
    PAGE_LINES = max(1, args.page_lines)
    os.makedirs(path("uploads"), exist_ok=True)
    httpd = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    httpd.daemon_threads = True
    print("Serving %s on http://127.0.0.1:%d/" % (DATA, httpd.server_port), flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        httpd.server_close()


if __name__ == "__main__":
    main()
