#!/usr/bin/env python3
# Stand-in for the fr.wikipedia.org search API (/w/api.php, generator=search) that Recherche calls, which can't be reached
# here. It ranks the pages of pages.json beside it by how many of the query's words they hold, case and accents folded.
# Start: python3 stubs/wikipedia/server.py PORT, then METIS_WIKIPEDIA_API=http://127.0.0.1:PORT/w/api.php
import json, os, re, sys, unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PAGES = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "pages.json"), encoding="utf-8"))

def words(text):
    folded = "".join(c for c in unicodedata.normalize("NFKD", text.lower()) if not unicodedata.combining(c))
    return set(re.findall(r"\w+", folded))

def search(query, limit):
    asked = words(query)
    ranked = sorted(((len(asked & words(p["title"] + " " + p["extract"])), i) for i, p in enumerate(PAGES)), key=lambda r: -r[0])
    pages = {}
    for index, (held, i) in enumerate([r for r in ranked if r[0] > 0][:limit], 1):
        page = PAGES[i]
        pages[str(100 + i)] = {"pageid": 100 + i, "ns": 0, "title": page["title"], "index": index, "extract": page["extract"],
                               "fullurl": "https://fr.wikipedia.org/wiki/" + page["title"].replace(" ", "_")}
    return {"batchcomplete": ""} | ({"query": {"pages": pages}} if pages else {})

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def do_GET(self):
        url = urlsplit(self.path)
        args = {k: v[0] for k, v in parse_qs(url.query).items()}
        status, value = (200, search(args.get("gsrsearch", ""), int(args.get("gsrlimit", 10)))) if url.path == "/w/api.php" else (404, {"error": "not found"})
        body = json.dumps(value, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
