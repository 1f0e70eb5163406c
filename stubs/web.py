# Stand-in for NVIDIA's and AMD's web services (driver lookup, product list, downloads, AMD pages, pci.ids): answers from the files it is given, not a copy of them.
# Run: python3 stubs/web.py PORT DIR, with NVSLIM_WEB_ROOT=http://127.0.0.1:PORT for the program (src/Http.cs).
# DIR/drivers.json: {"products": [{name, pfid, psid, devices: [device id]}],
#   "nvidia": [{version, name, date (YYYY-MM-DD), file, url?, admin_url?, id?, dch, whql, beta, studio, products: [pfid]}],
#   "amd": [{version, file, note, pages: [page path], previous}]}
# DIR/files/<name>: downloads, for any path ending in <name> (Range supported); DIR/pci.ids: the PCI ID list;
# DIR/static/<host>/<path>: any other answer, served as it is. Everything else: 404.
import datetime, html, json, os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DIR = os.path.realpath(sys.argv[2] if len(sys.argv) > 2 else ".")

def data():
    p = os.path.join(DIR, "drivers.json")
    if not os.path.exists(p): return {}
    with open(p, encoding="utf-8") as f: return json.load(f)

def inside(*parts):  # a path under DIR, or None when it would leave it or is not a file
    p = os.path.realpath(os.path.join(DIR, *parts))
    return p if p.startswith(DIR + os.sep) and os.path.isfile(p) else None

def flag(v): return "1" if v in (True, 1, "1") else "0"

def attrs(d, i):  # one driver entry in the shape the NVIDIA lookups send
    day = datetime.date.fromisoformat(d["date"])
    f = inside("files", d["file"])
    a = {"Success": "1", "ID": str(d.get("id", i + 1)), "Version": d["version"], "Name": d.get("name", ""),
         "ReleaseDateTime": day.strftime("%a %b ") + str(day.day) + day.strftime(", %Y"),
         "IsBeta": flag(d.get("beta")), "IsWHQL": flag(d.get("whql")), "IsDC": flag(d.get("dch")),
         "DownloadURLFileSize": "%.2f MB" % (os.path.getsize(f) / 1048576) if f else "",
         "DownloadURL": d.get("url") or "https://us.download.nvidia.com/Windows/%s/%s" % (d["version"], d["file"]),
         "DetailsURL": "https://www.nvidia.com/en-us/drivers/details/%s/" % d.get("id", i + 1)}
    if d.get("admin_url"): a["DownloadURLAdmin"] = d["admin_url"]
    return a

def newest(ds): return sorted(ds, key=lambda x: x[1]["date"], reverse=True)

class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, ctype="text/plain; charset=utf-8", extra=()):
        body = body.encode("utf-8") if isinstance(body, str) else body
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in extra: self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD": self.wfile.write(body)

    def do_GET(self):
        try: self.answer()
        except (ValueError, KeyError, TypeError) as e: self.send(500, "stand-in cannot answer: %r\n" % e)

    def answer(self):
        u = urllib.parse.urlsplit(self.path)
        q = {k.lower(): v[0] for k, v in urllib.parse.parse_qs(u.query).items()}
        host, _, path = u.path.lstrip("/").partition("/")
        path = "/" + path
        db = data()
        nv = list(enumerate(db.get("nvidia", [])))
        if host == "www.nvidia.com" and path == "/Download/API/lookupValueSearch.aspx" and q.get("typeid") == "3":
            rows = "".join('<LookupValue ParentID="%s"><Name>%s</Name><Value>%s</Value></LookupValue>'
                           % (p.get("psid", ""), html.escape(p["name"]), p["pfid"]) for p in db.get("products", []))
            return self.send(200, '<?xml version="1.0" encoding="utf-8"?><LookupValueSearch><LookupValues>'
                             + rows + "</LookupValues></LookupValueSearch>", "text/xml; charset=utf-8")
        if host == "gfwsl.geforce.com" and path.endswith("/AjaxDriverService.php") and q.get("func") == "DriverManualLookup":
            pick = [(i, d) for i, d in nv if int(q.get("pfid", -1)) in d.get("products", [])
                    and (q.get("beta") == "1" or flag(d.get("beta")) == "0")
                    and ("dch" not in q or flag(d.get("dch")) == q["dch"])
                    and flag(d.get("studio")) == q.get("upcrd", "0")]
            ids = [{"downloadInfo": attrs(d, i)} for i, d in newest(pick)[:int(q.get("numberofresults", 10))]]
            return self.send(200, json.dumps({"Success": "1" if ids else "0", "IDS": ids}), "application/json")
        m = re.match(r"/nvidia_web_services/.*\.getDispDrvrByDevid/(.+)$", path)
        if host == "gfwsl.geforce.com" and m:
            try: req = json.loads(urllib.parse.unquote(m.group(1)))
            except ValueError: return self.send(400, "bad lookup")
            dev = req.get("dIDa", [""])[0].split("_")[0].upper()
            pf = {p["pfid"] for p in db.get("products", []) if dev in [x.upper() for x in p.get("devices", [])]}
            pick = [(i, d) for i, d in nv if pf & set(d.get("products", [])) and flag(d.get("beta")) == "0"
                    and flag(d.get("dch")) == req.get("dch", "1") and flag(d.get("studio")) == req.get("upCRD", "0")]
            if not pick: return self.send(200, json.dumps({"Success": "0"}), "application/json")
            i, d = newest(pick)[0]
            return self.send(200, json.dumps({"Success": "1", "DriverAttributes": attrs(d, i)}), "application/json")
        m = re.match(r"/en/support/downloads/(drivers|previous-drivers)\.html/graphics/(.+)\.html$", path)
        if host == "www.amd.com" and m:
            amd = [a for a in db.get("amd", []) if m.group(2) in a.get("pages", [])]
            if amd and not inside("static", host, path.lstrip("/")):
                rows = "".join('<div><h3>AMD Software: Adrenalin Edition %s (%s)</h3><a href="https://drivers.amd.com/drivers/%s">'
                               "Download</a></div>\n" % (a["version"], html.escape(a.get("note", "WHQL Recommended")), a["file"])
                               for a in amd if bool(a.get("previous")) == (m.group(1) == "previous-drivers"))
                return self.send(200, "<html><body>\n" + rows + "</body></html>\n", "text/html; charset=utf-8")
        if host == "raw.githubusercontent.com" and path == "/pciutils/pciids/master/pci.ids" and inside("pci.ids"):
            return self.file(inside("pci.ids"))
        f = inside("static", host, path.lstrip("/")) or inside("files", os.path.basename(path))
        return self.file(f) if f else self.send(404, "not found")

    do_HEAD = do_GET

    def file(self, f):  # the whole file, or the part a "bytes=N-", "bytes=N-M" or "bytes=-N" Range asks for
        size = os.path.getsize(f)
        m = re.match(r"bytes=(\d*)-(\d*)$", self.headers.get("Range", "").strip())
        if m and not (m.group(1) or m.group(2)): m = None
        start, end = 0, size - 1
        if m and m.group(1): start, end = int(m.group(1)), min(int(m.group(2) or size - 1), size - 1)
        elif m: start = max(0, size - int(m.group(2)))
        if m and (start >= size or start > end):
            return self.send(416, "", extra=[("Content-Range", "bytes */%d" % size)])
        self.send_response(206 if m else 200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if m: self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        if self.command == "HEAD": return
        with open(f, "rb") as fh:
            fh.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = fh.read(min(left, 1 << 20))
                if not chunk: break
                self.wfile.write(chunk)
                left -= len(chunk)

if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
