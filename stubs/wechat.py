#!/usr/bin/env python3
"""Stand-in for the WeChat public-account API (token, thumbnail upload, news upload, mass send),
which can't be reached here. It serves on 127.0.0.1; the settings weChat.service.api and
weChat.service.fileApi point the site at it. Usage: wechat.py PORT APPID SECRET"""
import json, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


class WeChat(ThreadingHTTPServer):
    def __init__(self, port, appid, secret):
        super().__init__(("127.0.0.1", port), Handler)
        self.appid, self.secret = appid, secret
        self.tokens, self.thumbs, self.news, self.sent = set(), {}, {}, []


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, value):
        data = json.dumps(value, separators=(",", ":")).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/cgi-bin/token" and query.get("appid") == self.server.appid and query.get("secret") == self.server.secret:
            token = secrets.token_hex(8)
            self.server.tokens.add(token)
            return self.answer({"access_token": token, "expires_in": 7200})
        self.answer({"errcode": 40013, "errmsg": "invalid appid"})

    def do_POST(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if query.get("access_token") not in self.server.tokens:
            return self.answer({"errcode": 40001, "errmsg": "invalid credential"})
        if url.path == "/cgi-bin/media/upload":
            media = secrets.token_hex(8)
            self.server.thumbs[media] = body
            return self.answer({"type": query.get("type"), "thumb_media_id": media})
        if url.path == "/cgi-bin/media/uploadnews":
            news = json.loads(body)
            if not all(a.get("thumb_media_id") in self.server.thumbs for a in news["articles"]):
                return self.answer({"errcode": 40007, "errmsg": "invalid media_id"})
            media = secrets.token_hex(8)
            self.server.news[media] = news
            return self.answer({"type": "news", "media_id": media})
        if url.path == "/cgi-bin/message/mass/sendall":
            message = json.loads(body)
            if message["mpnews"]["media_id"] not in self.server.news:
                return self.answer({"errcode": 40007, "errmsg": "invalid media_id"})
            self.server.sent.append(message)
            return self.answer({"errcode": 0, "errmsg": "send job submission success", "msg_id": len(self.server.sent)})
        self.answer({"errcode": 40066, "errmsg": "invalid url"})


def start(port, appid, secret):
    server = WeChat(port, appid, secret)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server


if __name__ == "__main__":
    WeChat(int(sys.argv[1]), sys.argv[2], sys.argv[3]).serve_forever()
