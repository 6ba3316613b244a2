#!/usr/bin/python3
"""Stand-in for the cloud assistant APIs that Py Editor's CloudProvider calls, for tests.

One loopback server answers both request shapes CloudProvider sends:
  Anthropic: GET /v1/models, POST /v1/messages (server-sent events); key in x-api-key,
             plus anthropic-version: 2023-06-01.
  Gemini:    GET /v1beta/models, POST /v1beta/models/{model}:streamGenerateContent?alt=sse;
             key in x-goog-api-key.
A request with any other key is refused as the services refuse it (Anthropic 401, Gemini 400).
No model runs: a reply is built from the request (the model and the last user message).

Start: /usr/bin/python3 stubs/cloud_assistant_server.py --key KEY [--port N]   (first output line: its URL)
Point the app at it: CloudProvider sends to the real hosts, so pass AssistantProviders.Create an
HttpClient whose handler sends those requests to this URL (tests/PyEditor.Tests/AssistantTests.cs).
"""
import argparse
import json
import re
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

ANTHROPIC_MODELS = [{"type": "model", "id": "claude-stand-in-1", "display_name": "Stand-in 1", "created_at": "2025-01-10T00:00:00Z"},
                    {"type": "model", "id": "claude-stand-in-2", "display_name": "Stand-in 2", "created_at": "2025-08-20T00:00:00Z"}]
GEMINI_MODELS = [{"name": "models/gemini-stand-in-flash", "supportedGenerationMethods": ["generateContent", "countTokens"]},
                 {"name": "models/gemini-stand-in-flash-tts", "supportedGenerationMethods": ["generateContent"]},
                 {"name": "models/text-embedding-stand-in", "supportedGenerationMethods": ["embedContent"]}]


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send_json(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def events(self, events):
        # HTTP/1.0 without a length: the stream ends when the connection closes.
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.end_headers()
        for name, data in events:
            self.wfile.write((f"event: {name}\n" if name else "").encode() + b"data: " + json.dumps(data).encode() + b"\n\n")
            self.wfile.flush()

    def refused(self):
        """The services' answer to a missing or wrong key, or None when the key is right."""
        if urlsplit(self.path).path.startswith("/v1beta/"):
            if self.headers.get("x-goog-api-key") != self.server.key:
                return 400, {"error": {"code": 400, "message": "API key not valid. Please pass a valid API key.", "status": "INVALID_ARGUMENT"}}
        elif self.headers.get("x-api-key") != self.server.key:
            return 401, {"type": "error", "error": {"type": "authentication_error", "message": "invalid x-api-key"}}
        elif self.headers.get("anthropic-version") != "2023-06-01":
            return 400, {"type": "error", "error": {"type": "invalid_request_error", "message": "anthropic-version: header is required"}}
        return None

    def do_GET(self):
        if refusal := self.refused():
            return self.send_json(*refusal)
        path = urlsplit(self.path).path
        if path == "/v1/models":
            return self.send_json(200, {"data": ANTHROPIC_MODELS, "has_more": False})
        if path == "/v1beta/models":
            return self.send_json(200, {"models": GEMINI_MODELS})
        self.send_json(404, {"error": {"message": "not found"}})

    def do_POST(self):
        if refusal := self.refused():
            return self.send_json(*refusal)
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        path = urlsplit(self.path).path
        if path == "/v1/messages":
            return self.anthropic(request)
        if match := re.fullmatch(r"/v1beta/models/([^/:]+):streamGenerateContent", path):
            return self.gemini(match.group(1), request)
        self.send_json(404, {"error": {"message": "not found"}})

    def anthropic(self, request):
        model = request.get("model")
        if model not in [m["id"] for m in ANTHROPIC_MODELS]:
            return self.send_json(404, {"type": "error", "error": {"type": "not_found_error", "message": f"model: {model}"}})
        question = next((m["content"] for m in reversed(request.get("messages", [])) if m["role"] == "user"), "")
        words = re.findall(r"\S+\s*", f"{model} answers: {question}")
        self.events([("message_start", {"type": "message_start", "message": {"id": "msg_stand_in", "role": "assistant", "model": model, "content": []}}),
                     ("content_block_start", {"type": "content_block_start", "index": 0, "content_block": {"type": "text", "text": ""}})]
                    + [("content_block_delta", {"type": "content_block_delta", "index": 0, "delta": {"type": "text_delta", "text": w}}) for w in words]
                    + [("content_block_stop", {"type": "content_block_stop", "index": 0}),
                       ("message_delta", {"type": "message_delta", "delta": {"stop_reason": "end_turn"}, "usage": {"output_tokens": len(words)}}),
                       ("message_stop", {"type": "message_stop"})])

    def gemini(self, model, request):
        if "models/" + model not in [m["name"] for m in GEMINI_MODELS]:
            return self.send_json(404, {"error": {"code": 404, "message": f"models/{model} is not found.", "status": "NOT_FOUND"}})
        users = [c for c in request.get("contents", []) if c.get("role") == "user"]
        question = "".join(p.get("text", "") for p in users[-1]["parts"]) if users else ""
        self.events([(None, {"candidates": [{"content": {"role": "model", "parts": [{"text": w}]}}], "modelVersion": model})
                     for w in re.findall(r"\S+\s*", f"{model} answers: {question}")])


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--key", required=True)
    arguments = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    server.key = arguments.key
    print(f"http://127.0.0.1:{server.server_port}/", flush=True)
    server.serve_forever()
