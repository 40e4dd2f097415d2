"""Local stand-in for Twilio (Messages API), OpenAI (Responses API) and Anthropic
(Messages API), used for local runs. These are NOT the real services: nothing is
really sent, and the "AI" answers are simple word matches against the prompt data.

Start it with:  python3 stubs/external_services.py [--port 5099]
(default port 5099, or the STUB_PORT env var; listens on 127.0.0.1 only)
"""
import json
import os
import re
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

TWILIO_PATH = re.compile(r"^/2010-04-01/Accounts/[^/]+/Messages\.json$")
STOP_WORDS = set("""the and for are what which how who when where why did does have has was were
you your my mine our show tell give list about with this that there any all can could please me""".split())
NOT_FOUND = "That is not in your data."


def words(text):
    found = set()
    for word in re.findall(r"[a-z0-9]+", text.lower()):
        if len(word) < 3 or word in STOP_WORDS:
            continue
        found.add(word[:-1] if len(word) > 3 and word.endswith("s") else word)
    return found


def answer_from_prompt(prompt: str) -> str:
    data, question, in_data = [], "", False
    for line in prompt.splitlines():
        stripped = line.strip()
        if re.fullmatch(r"\[[^\]]*DATA\]", stripped):
            in_data = True
        elif stripped.startswith("Question:"):
            question = stripped[len("Question:"):].strip()
            in_data = False
        elif in_data and stripped:
            data.append(stripped)
    wanted = words(question)
    matches = [line for line in data if words(line) & wanted]
    return "From your data:\n" + "\n".join(matches) if matches else NOT_FOUND


class Handler(BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        pass  # quiet: only the [twilio]/[openai]/[claude] lines are printed

    def send_json(self, status, payload):
        body = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()

    def read_json(self):
        try:
            request = json.loads(self.read_body())
            if isinstance(request, dict):
                return request
        except ValueError:
            pass
        self.send_json(400, {"error": "body must be a JSON object"})
        return None

    def do_GET(self):
        self.send_json(404, {"error": f"no such endpoint: {self.command} {self.path}"})
    do_PUT = do_DELETE = do_PATCH = do_GET

    def do_POST(self):
        path = self.path.split("?")[0]
        auth = self.headers.get("Authorization", "")
        if TWILIO_PATH.match(path):
            if not auth.startswith("Basic "):
                return self.send_json(401, {"message": "Authenticate"})
            self.twilio(parse_qs(self.read_body()))
        elif path == "/v1/responses":
            if not auth.startswith("Bearer ") or not auth[7:].strip():
                return self.send_json(401, {"error": "missing Bearer token"})
            request = self.read_json()
            if request is not None:
                self.openai(request)
        elif path == "/v1/messages":
            if not self.headers.get("x-api-key", "").strip():
                return self.send_json(401, {"error": "missing x-api-key"})
            request = self.read_json()
            if request is not None:
                self.claude(request)
        else:
            self.do_GET()

    def twilio(self, form):
        field = lambda name: form.get(name, [None])[0]
        sid, to, sender, body = "SM" + uuid.uuid4().hex, field("To"), field("From"), field("Body")
        if body is not None:
            content = f"body={body}"
        else:
            content = f"content_sid={field('ContentSid')} variables={field('ContentVariables')}"
        print(f"[twilio] {sid}  from={sender} to={to}  {content}", flush=True)
        self.send_json(201, {"sid": sid, "status": "queued", "to": to, "from": sender, "body": body})

    def openai(self, request):
        prompt = str(request.get("input", ""))
        answer = answer_from_prompt(prompt)
        print(f"[openai] question={question_of(prompt)} -> {answer}", flush=True)
        content = [{"type": "output_text", "text": answer}]
        self.send_json(200, {"id": "resp_" + uuid.uuid4().hex, "object": "response",
                             "output": [{"type": "message", "role": "assistant", "content": content}]})

    def claude(self, request):
        messages = request.get("messages") or [{}]
        last = messages[-1] if isinstance(messages[-1], dict) else {}
        prompt = str(last.get("content", ""))
        answer = answer_from_prompt(prompt)
        print(f"[claude] question={question_of(prompt)} -> {answer}", flush=True)
        self.send_json(200, {"id": "msg_" + uuid.uuid4().hex, "type": "message", "role": "assistant",
                             "content": [{"type": "text", "text": answer}]})


def question_of(prompt):
    found = re.search(r"^\s*Question:(.*)$", prompt, re.MULTILINE)
    return found.group(1).strip() if found else ""


if __name__ == "__main__":
    port = int(os.environ.get("STUB_PORT", 5099))
    if "--port" in sys.argv:
        port = int(sys.argv[sys.argv.index("--port") + 1])
    print(f"Stand-in for Twilio/OpenAI/Anthropic (not the real services) on http://127.0.0.1:{port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
