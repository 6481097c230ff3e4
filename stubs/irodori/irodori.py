#!/usr/bin/env python3
"""Stand-in for the local Irodori TTS service; own code written from the program's client.

Usage: irodori.py [--port N] --voice ID [--voice ID ...]
Listens on http://127.0.0.1:N/ (default 8790; 0 picks a free port, printed at start).
  GET  /voices  -> 200 {"voices": [ids]}
  POST /tts     JSON {"text": ..., "voice_id": ...} -> 200 audio/wav (16-bit PCM mono, 44-byte
                header) spoken by espeak-ng's Japanese voice; 400 for bad JSON or empty text,
                404 for an unknown voice id, 500 if espeak-ng fails.
Other paths answer 404. Errors are JSON {"error": ...}. Each request is printed to stdout.
"""
import argparse, io, json, os, subprocess, sys, tempfile, wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


def speak(text):
    """Returns espeak-ng's Japanese speech for text as a standard 16-bit PCM mono WAV."""
    with tempfile.TemporaryDirectory() as tmp:
        path = os.path.join(tmp, "tts.wav")
        # The text goes through stdin so one starting with '-' is never read as an option.
        subprocess.run(["espeak-ng", "-v", "ja", "-w", path, "--stdin"], input=text.encode("utf-8"),
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE, timeout=60)
        with wave.open(path, "rb") as src:
            if src.getsampwidth() != 2 or src.getnchannels() != 1:
                raise ValueError("espeak-ng gave %d channels, %d bytes" % (src.getnchannels(), src.getsampwidth()))
            rate, frames = src.getframerate(), src.readframes(src.getnframes())
    out = io.BytesIO()  # rewritten so the header sizes are exact whatever espeak-ng wrote
    with wave.open(out, "wb") as dst:
        dst.setnchannels(1); dst.setsampwidth(2); dst.setframerate(rate); dst.writeframes(frames)
    return out.getvalue()


class Handler(BaseHTTPRequestHandler):
    voices = []

    def reply(self, status, body, ctype="application/json; charset=utf-8", note=""):
        if isinstance(body, dict):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print("%s %s -> %d %s" % (self.command, self.path, status, note), flush=True)

    def route(self):
        return urlsplit(self.path).path.rstrip("/")

    def do_GET(self):
        if self.route() == "/voices":
            self.reply(200, {"voices": self.voices})
        else:
            self.reply(404, {"error": "not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if 0 < length <= 1 << 20 else b""
        if self.route() != "/tts":
            return self.reply(404, {"error": "not found"})
        try:
            req = json.loads(raw.decode("utf-8"))
            text, voice = req.get("text"), req.get("voice_id")
        except (ValueError, AttributeError):
            return self.reply(400, {"error": "body must be a JSON object"})
        if not isinstance(text, str) or not text.strip():
            return self.reply(400, {"error": "text is empty"}, note="voice=%r" % voice)
        if voice not in self.voices:
            return self.reply(404, {"error": "unknown voice_id"}, note="voice=%r" % voice)
        try:
            wav = speak(text)
        except Exception as e:  # espeak-ng missing, failing or timing out
            return self.reply(500, {"error": "speech failed: %s" % e}, note="voice=%r" % voice)
        self.reply(200, wav, "audio/wav", "voice=%r chars=%d wav=%d bytes" % (voice, len(text), len(wav)))

    def log_message(self, fmt, *args):  # requests are printed by reply instead
        pass


def main():
    ap = argparse.ArgumentParser(description="Irodori TTS stand-in (espeak-ng, Japanese)")
    ap.add_argument("--port", type=int, default=8790)
    ap.add_argument("--voice", action="append", required=True, help="voice id to offer (repeatable)")
    args = ap.parse_args()
    Handler.voices = args.voice
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    print("irodori stand-in listening on http://127.0.0.1:%d/ voices=%s" % (server.server_address[1], args.voice), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
