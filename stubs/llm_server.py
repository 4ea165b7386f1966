# Stand-in for the OpenAI-compatible LLM server that ValneRo reaches through `llm.base_url`
# (src/Llm/LlmClient.cs; by default an Ollama-style server at http://localhost:11434/v1).
# A real model can't be run here, so this server builds every reply from the request itself:
#   - GET  /v1/models             -> {"object":"list","data":[{"id":<model>,"object":"model"}]}
#   - POST /v1/chat/completions   -> plain JSON, or SSE chunks ending "data: [DONE]" when "stream": true;
#                                    both carry a rough token `usage`
# How a reply is built (no canned answers, no reading of what the words mean):
#   - JSON template: the system prompt holds a JSON object; an object with the same keys and value
#     types comes back, filled from the transcript lines of the user message
#     ("[12.0s - 15.3s] S01: text" or "- S01: text"): a string gets the lines' text (cut at 80
#     characters), a list one element per line (each filled from that line), an object each of
#     its values, a number the first line's start second, and a Markdown string (one that says
#     "Markdown" or starts with "#") a bullet list of the lines;
#   - refine: tagged segments "[3.50][S01]text[12.00]" in the user message come back with the
#     tags unchanged and the text tidied (spaces collapsed, a closing full stop);
#   - anything else (e.g. the connection test) is echoed back.
# Python 3 standard library only. Usage: python3 stubs/llm_server.py --port 11434 [--model NAME]

import argparse
import json
import re
import sys
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LINE = re.compile(r"^\s*(?:\[(\d+(?:\.\d+)?)s\s*-\s*\d+(?:\.\d+)?s\]|-)\s*([^:\n]+?): (.+)$", re.M)
SEGMENT = re.compile(r"(\[\d+(?:\.\d+)?\]\s*\[[^\]\[]*\])(.*?)(\[\d+(?:\.\d+)?\])", re.S)


def transcript_lines(user):
    """(start second or None, speaker, text) for each transcript line; else each non-blank line."""
    found = [(float(m.group(1)) if m.group(1) else None, m.group(2).strip(), m.group(3).strip())
             for m in LINE.finditer(user)]
    return found or [(None, "", s.strip()) for s in user.splitlines() if s.strip()]


def find_template(text):
    """The first {...} in the text that parses as a JSON object."""
    decoder = json.JSONDecoder()
    i = text.find("{")
    while i >= 0:
        try:
            obj, _ = decoder.raw_decode(text, i)
            if isinstance(obj, dict) and obj:
                return obj
        except ValueError:
            pass
        i = text.find("{", i + 1)
    return None


def fill(tmpl, lines):
    """A value of the template's type, made from the lines."""
    if isinstance(tmpl, dict):
        return {k: fill(v, lines) for k, v in tmpl.items()}
    if isinstance(tmpl, list):
        return [fill(tmpl[0], [ln]) for ln in lines] if tmpl else []
    if isinstance(tmpl, bool):
        return bool(lines)
    if isinstance(tmpl, (int, float)):
        return type(tmpl)(lines[0][0] or 0) if lines else type(tmpl)(0)
    if isinstance(tmpl, str):
        if "markdown" in tmpl.lower() or tmpl.lstrip().startswith("#"):
            return "\n".join("- %s: %s" % (spk, text) if spk else "- " + text for _, spk, text in lines)
        return clip(" ".join(text for _, _, text in lines))
    return tmpl


def clip(text, n=80):
    """Plain strings stay short: titles and categories become file and folder names."""
    return text if len(text) <= n else text[:n].rstrip() + "…"


def tidy(text):
    t = " ".join(text.split())
    if t and t[-1] not in "。！？.!?":
        t += "." if t[-1].isascii() else "。"
    return t


def build_reply(messages):
    def text_of(role):
        return "\n".join(m.get("content") or "" for m in messages
                         if isinstance(m, dict) and m.get("role") == role and isinstance(m.get("content"), str))
    system, user = text_of("system"), text_of("user")
    tmpl = find_template(system)
    if tmpl is not None:
        return json.dumps(fill(tmpl, transcript_lines(user)), ensure_ascii=False)
    segments = SEGMENT.findall(user)
    if segments:
        return "".join(start + tidy(text) + end for start, text, end in segments)
    return user


def tokens(text):
    return len(text) // 4 + 1  # a rough count, as the usage numbers only need to be there


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    model = "qwen2.5:7b"

    def log_message(self, fmt, *args):
        pass

    def _send(self, code, body, ctype="application/json; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _json(self, code, obj):
        self._send(code, json.dumps(obj, ensure_ascii=False))

    def do_GET(self):
        if self.path.split("?")[0].rstrip("/") == "/v1/models":
            self._json(200, {"object": "list", "data": [{"id": self.model, "object": "model", "owned_by": "stand-in"}]})
        else:
            self._json(404, {"error": {"message": "not found: " + self.path}})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.split("?")[0].rstrip("/") != "/v1/chat/completions":
            self._json(404, {"error": {"message": "not found: " + self.path}})
            return
        try:
            req = json.loads(body or b"{}")
            messages = req["messages"]
            content = build_reply(messages)
            prompt = sum(tokens(m["content"]) for m in messages if isinstance(m.get("content"), str))
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            self._json(400, {"error": {"message": "bad request: %s" % e}})
            return
        usage = {"prompt_tokens": prompt, "completion_tokens": tokens(content),
                 "total_tokens": prompt + tokens(content)}
        head = {"id": "chatcmpl-" + uuid.uuid4().hex[:24], "created": int(time.time()), "model": req.get("model") or self.model}
        if req.get("stream") is not True:
            self._json(200, dict(head, object="chat.completion", usage=usage, choices=[
                {"index": 0, "message": {"role": "assistant", "content": content}, "finish_reason": "stop"}]))
            return
        # The whole event stream is sent at once, as one body of "data:" lines.
        def event(delta, finish=None, **extra):
            chunk = dict(head, object="chat.completion.chunk", choices=[{"index": 0, "delta": delta, "finish_reason": finish}], **extra)
            return "data: " + json.dumps(chunk, ensure_ascii=False) + "\n\n"
        events = [event({"role": "assistant", "content": ""})]
        events += [event({"content": content[i:i + 24]}) for i in range(0, len(content), 24)]
        events += [event({}, "stop", usage=usage), "data: [DONE]\n\n"]
        self._send(200, "".join(events), "text/event-stream; charset=utf-8")


def main():
    ap = argparse.ArgumentParser(description="OpenAI-compatible LLM stand-in for ValneRo")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=11434)
    ap.add_argument("--model", default=Handler.model, help="model id listed by /v1/models")
    args = ap.parse_args()
    Handler.model = args.model
    srv = ThreadingHTTPServer((args.host, args.port), Handler)
    srv.daemon_threads = True
    sys.stderr.write("llm stand-in on http://%s:%d/v1 (model %s)\n" % (args.host, args.port, args.model))
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
