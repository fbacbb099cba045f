#!/usr/bin/env python3
# Stand-in for YouTube's servers: answers, on loopback, the requests that YoutubeExplode makes for
# the videos in DATA (default videos.json beside this file). Usage: youtube.py PORT [DATA]
import hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qsl

DATA = json.load(open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "videos.json")))
DETAILS = ("title", "author", "channelId", "lengthSeconds", "viewCount", "keywords", "shortDescription")

def player(vid, host):
    d = DATA.get(vid)
    if d is None:
        return {"playabilityStatus": {"status": "ERROR", "reason": "Video unavailable"}}
    url = lambda f: dict(f, url=f"http://{host}/videoplayback?v={vid}&itag={f['itag']}")
    return {"playabilityStatus": {"status": "OK"}, "videoDetails": dict({k: d[k] for k in DETAILS}, videoId=vid),
            "microformat": {"playerMicroformatRenderer": {"uploadDate": d["uploadDate"]}},
            "streamingData": {k: [url(f) for f in d[k]] for k in ("formats", "adaptiveFormats")}}

class Handler(BaseHTTPRequestHandler):
    def send(self, body, kind="text/html", status=200):
        body = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        q = dict(parse_qsl(url.query))
        d = DATA.get(q.get("v"))
        if url.path == "/watch":
            head = d and (f'<meta property="og:url" content="https://www.youtube.com/watch?v={q["v"]}">'
                          f'<meta itemprop="uploadDate" content="{d["uploadDate"]}"><script>var ytInitialPlayerResponse = '
                          f'{json.dumps(player(q["v"], self.headers["Host"]))};</script>'
                          f'<script>var ytInitialData = [{{"label":"{d["likes"]:,} likes"}}, {{"label":"{d["dislikes"]:,} dislikes"}}];</script>')
            self.send(f'<html><head>{head or ""}</head><body><div id="player"></div></body></html>')
        elif url.path == "/sw.js_data":
            self.send(")]}'" + json.dumps([[None, None, [[[None] * 13 + ["CgtTdGFuZEluVmlzaXRvcg"]]]]]), "application/json")
        elif url.path == "/videoplayback" and d:
            # The stream's bytes follow from the id and itag; range is FROM-TO, both inclusive.
            size = next(int(f["contentLength"]) for f in d["formats"] + d["adaptiveFormats"] if str(f["itag"]) == q["itag"])
            data = (hashlib.sha256((q["v"] + q["itag"]).encode()).digest() * (size // 32 + 1))[:size]
            start, end = map(int, q.get("range", f"0-{size - 1}").split("-"))
            self.send(data[start:end + 1], "application/octet-stream")
        else:
            self.send("Not Found", "text/plain", 404)

    def do_POST(self):  # /youtubei/v1/player
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        self.send(json.dumps(player(body.get("videoId"), self.headers["Host"])), "application/json")

    def log_message(self, *args):
        pass

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
