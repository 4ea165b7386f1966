#!/usr/bin/env python3
# Stand-in for a FunASR-style HTTP server (the BaseUrl of a `funasr-http` backend). Segments are
# computed from the uploaded WAV with the same measurements as moss_engine.py (asr_analysis.py).
#
#   python3 stubs/funasr_server.py [--host 127.0.0.1] [--port 10095]
#
#   GET  /docs                       200, a small HTML page (the backend's health probe)
#   POST /v1/audio/transcriptions    multipart/form-data: `file` (WAV), optional `language`;
#        200 {"text": "...", "raw_text": "[0.40] [S02] ... [1.70] ...",
#             "sentence_info": [{"text": "...", "start": 400, "end": 1700, "spk": "S02"}]}
#        start/end are integer milliseconds and spk a string, as FunasrHttpBackend's Sentence
#        reads them; 400 {"error": ...} when there is no file part or it is not a readable WAV.
import argparse
import json
import os
import sys
import tempfile
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

sys.dont_write_bytecode = True      # no __pycache__ left in stubs/
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import asr_analysis  # noqa: E402

DOCS = b"""<!doctype html><html><head><meta charset="utf-8"><title>funasr-server stand-in</title></head>
<body><h1>funasr-server stand-in</h1>
<p><code>POST /v1/audio/transcriptions</code> (multipart/form-data, field <code>file</code>: WAV)
returns <code>text</code>, <code>raw_text</code> and <code>sentence_info</code>
[{text, start, end, spk}] with times in milliseconds.</p></body></html>
"""


def form_fields(content_type, body):
    """name -> bytes of each part of a multipart/form-data body."""
    msg = BytesParser(policy=HTTP).parsebytes(
        b"Content-Type: " + content_type.encode("latin-1") + b"\r\n\r\n" + body)
    fields = {}
    if msg.is_multipart():
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            if name:
                fields[name] = part.get_payload(decode=True) or b""
    return fields


def transcribe(wav_bytes, language):
    fd, path = tempfile.mkstemp(suffix=".wav")
    try:
        with os.fdopen(fd, "wb") as f:
            f.write(wav_bytes)
        samples, rate = asr_analysis.read_wav(path)
    finally:
        os.unlink(path)
    segments = asr_analysis.analyse(samples, rate, language)
    joiner = "" if (language or "").lower().startswith("zh") else " "
    return {
        "text": joiner.join(s.text for s in segments),
        "raw_text": " ".join(asr_analysis.tagged_line(s) for s in segments),
        "sentence_info": [{"text": s.text, "start": int(round(s.start * 1000)),
                           "end": int(round(s.end * 1000)), "spk": s.speaker} for s in segments],
    }


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):   # quiet
        pass

    def reply(self, status, body, content_type="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.split("?")[0].rstrip("/") == "/docs":
            self.reply(200, DOCS, "text/html; charset=utf-8")
        else:
            self.reply(404, {"error": "not found"})

    def read_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            chunks = []
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():   # trailer lines
                        pass
                    return b"".join(chunks)
                chunks.append(self.rfile.read(size))
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        body = self.read_body()
        if self.path.split("?")[0] != "/v1/audio/transcriptions":
            self.reply(404, {"error": "not found"})
            return
        content_type = self.headers.get("Content-Type", "")
        if not content_type.startswith("multipart/form-data"):
            self.reply(400, {"error": "expected multipart/form-data"})
            return
        fields = form_fields(content_type, body)
        if "file" not in fields:
            self.reply(400, {"error": "missing form field 'file'"})
            return
        language = fields.get("language", b"").decode("utf-8", "replace").strip() or None
        try:
            result = transcribe(fields["file"], language)
        except Exception as ex:  # wave.Error, EOFError, ValueError
            self.reply(400, {"error": f"cannot read audio: {ex}"})
            return
        self.reply(200, result)


def main():
    ap = argparse.ArgumentParser(description="funasr-server stand-in")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=10095)
    args = ap.parse_args()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print(f"funasr-server stand-in on http://{args.host}:{args.port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
