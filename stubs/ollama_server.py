#!/usr/bin/python3
"""Stand-in for an Ollama server, for tests and for trying the app where Ollama can't be had.

It answers on 127.0.0.1 the endpoints Py Editor's OllamaClient and OllamaProvider call:
GET /api/version, GET /api/tags, POST /api/pull (NDJSON progress), DELETE /api/delete and
POST /api/chat (NDJSON stream). It holds, in memory, only the models pulled into it. No model
runs: a chat reply is built from the request (model, context length, number of messages and
the last user message).

Start: /usr/bin/python3 stubs/ollama_server.py [--port 11434]   (its first output line is its URL)
Point the app at it: Settings > AI Assistant > Ollama URL (AppSettings.OllamaUrl) = that URL.
"""
import argparse
import hashlib
import json
import re
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

models = {}
lock = threading.Lock()


def full_name(name):
    # Ollama stores a name without a tag as name:latest.
    return name if ":" in name.rsplit("/", 1)[-1] else name + ":latest"


def now():
    return datetime.now(timezone.utc).isoformat()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")

    def send_json(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def stream(self, lines):
        # HTTP/1.0 without a length: the stream ends when the connection closes.
        self.send_response(200)
        self.send_header("Content-Type", "application/x-ndjson")
        self.end_headers()
        for line in lines:
            self.wfile.write(json.dumps(line).encode() + b"\n")
            self.wfile.flush()

    def do_GET(self):
        if self.path == "/api/version":
            return self.send_json(200, {"version": "0.0.0-stand-in"})
        if self.path == "/api/tags":
            with lock:
                return self.send_json(200, {"models": list(models.values())})
        self.send_json(404, {"error": "404 page not found"})

    def do_POST(self):
        if self.path == "/api/pull":
            return self.stream(self.pull(full_name(self.body().get("model", ""))))
        if self.path == "/api/chat":
            return self.chat(self.body())
        self.send_json(404, {"error": "404 page not found"})

    def do_DELETE(self):
        name = full_name(self.body().get("model", ""))
        with lock:
            found = models.pop(name, None) if self.path == "/api/delete" else None
        if found is None:
            return self.send_json(404, {"error": f"model '{name}' not found"})
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def pull(self, name):
        # The "download" is a layer whose digest and size follow from the name.
        digest = "sha256:" + hashlib.sha256(name.encode()).hexdigest()
        total = (1 + int(digest[7:9], 16) % 8) * 1048576
        yield {"status": "pulling manifest"}
        for part in range(5):
            yield {"status": f"pulling {digest[7:19]}", "digest": digest, "total": total, "completed": total * part // 4}
        yield {"status": "verifying sha256 digest"}
        yield {"status": "writing manifest"}
        base, tag = name.rsplit(":", 1)
        with lock:
            models[name] = {"name": name, "model": name, "modified_at": now(), "size": total, "digest": digest[7:],
                            "details": {"format": "gguf", "family": base.rsplit("/", 1)[-1], "parameter_size": tag,
                                        "quantization_level": "Q4_K_M"}}
        yield {"status": "success"}

    def chat(self, request):
        model = full_name(request.get("model", ""))
        with lock:
            held = model in models
        if not held:
            return self.send_json(404, {"error": f'model "{request.get("model")}" not found, try pulling it first'})
        messages = request.get("messages", [])
        question = next((m["content"] for m in reversed(messages) if m.get("role") == "user"), "")
        context = (request.get("options") or {}).get("num_ctx", "default")
        reply = f"{model} (context {context}) read {len(messages)} messages. You asked: {question}"
        pieces = [{"model": model, "created_at": now(), "message": {"role": "assistant", "content": word}, "done": False}
                  for word in re.findall(r"\S+\s*", reply)]
        pieces.append({"model": model, "created_at": now(), "message": {"role": "assistant", "content": ""},
                       "done": True, "done_reason": "stop"})
        self.stream(pieces)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=11434)
    server = ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler)
    print(f"http://127.0.0.1:{server.server_port}/", flush=True)
    server.serve_forever()
