#!/usr/bin/env python3
# Stand-in for the Muse companion host that UchinokoVoiceDialogue talks to over loopback HTTP,
# written from what the program calls (src/VoiceExtension.cs: Wire, Shelf; src/Dialogue.cs: RunTurn,
# PlayLocalTurn). It is not the real host: it keeps the voice-dialogue-knock-v1 shelf in memory,
# answers each voice_request on that shelf itself, and fakes clip jobs, receipts and playback on
# this PC. Python 3 standard library only; it binds 127.0.0.1 only. See --help for the options.
import argparse, datetime, hmac, json, os, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PROTOCOL, LOCAL = "muse.voice.knock.v1", "windows-local-v1"
DATA_PATH = "/extensions/voice-dialogue-knock-v1/data"
SHELF_LIMIT = 500      # GET answers the newest 500 items, the most Wire.Results accepts
CLIP_PLAYS = 0.5       # a clip job is "playing" this long after its ack, then "done"
RESULT_GAP = 0         # seconds from a two-stage "waiting" item to its "result"
PC_STATES = ((0.2, "accepted"), (0.45, "generating"), (1.0, "playing"))  # then "done"
JOBS = "/modules/voice/jobs/"
ROUTES = {DATA_PATH: "data", "/voice/receipt": "receipt", JOBS: "job", "/status": "status",
          "/voice/pc": "pc", "/voice/pc/volume": "volume"}   # GET and POST go to get_/post_<name>

lock = threading.Lock()
shelf = []             # {"dir", "body", "at"}, oldest first
requests = {}          # voice_request id -> clip id, or None while it has none
clips = {}             # clip id -> time.monotonic() of its ack
pc_jobs = {}           # PC playback request_id -> {"start", "volume"}
firsts = {"request": True, "two_stage": True}
opts = None


def log(text):
    print(text, flush=True)


def utc_now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def append(direction, body):
    item = {"dir": direction, "body": body, "at": utc_now()}  # stamped as it lands on the shelf
    with lock:
        shelf.append(item)
        del shelf[:-SHELF_LIMIT]
    return item


def post_out(rid, kind, **fields):
    # Not ASCII-escaped, because Wire.Results skips bodies over 8000 characters.
    append("out", json.dumps(dict(protocol=PROTOCOL, kind=kind, id=rid, **fields), ensure_ascii=False))
    detail = fields.get("reply_stage") or fields.get("clip_id") or ""
    log("posted %s%s %s" % (kind, detail and " " + str(detail), rid))


def reply_for(text):
    if opts.reply is not None:
        return opts.reply
    quoted = text if len(text) <= 120 else text[:120] + "…"
    return "「%s」ですね。%d文字、ちゃんと聞こえました。最後の字は「%s」でした。" % (
        quoted, len(text), text.strip()[-1:] or "？")


def answer_steps(request):
    """The answer to one voice_request: (seconds to wait first, action) steps in shelf order."""
    rid, text, reply = request["id"], request["text"], reply_for(request["text"])
    say = lambda stage, status, words: lambda: post_out(
        rid, "voice_reply", playback=LOCAL, reply_stage=stage, status=status, reply_text=words)
    steps = []
    pairs = [{"before": b, "after": a} for b, a in opts.correction if b in text]
    if request.get("want_correction_feedback") is True and pairs:
        steps.append((0, lambda: post_out(rid, "voice_correction", corrections=pairs)))
    if request.get("playback") == LOCAL:
        if request.get("two_stage") is True and opts.waiting is not None:
            with lock:
                late, firsts["two_stage"] = opts.late_result is not None and firsts["two_stage"], False
            steps += [(0, say("waiting", "", opts.waiting)),
                      (opts.late_result if late else RESULT_GAP, say("result", "ok", reply))]
        else:
            steps.append((0, say("", "ok", reply)))
        if not opts.clip_too:
            return steps

    def ack():
        with lock:
            clip = requests[rid] = len(clips) + 1
            clips[clip] = time.monotonic()
        post_out(rid, "ack", status="ok", clip_id=clip, played_at=utc_now())
    result = lambda: post_out(rid, "local_agent_result", status="ok", reply_text=reply)
    if opts.late_reply is None:
        return steps + [(0, result), (0, ack)]
    return steps + [(0, ack), (opts.late_reply, result)]


def run_steps(steps, inline):
    """Runs steps in order; from the first one that has to wait, the rest go to a thread."""
    for index, (wait, action) in enumerate(steps):
        if wait > 0 and inline:
            threading.Thread(target=run_steps, args=(steps[index:], False), daemon=True).start()
            return
        time.sleep(wait)
        action()


def take_request(body):
    """Answers an "in" item when it is a voice_request with a new id."""
    try:
        request = json.loads(body)
    except ValueError:
        return
    if not isinstance(request, dict) or request.get("protocol") != PROTOCOL or request.get("kind") != "voice_request":
        return
    rid, text = request.get("id"), request.get("text")
    if not isinstance(rid, str) or not rid or not isinstance(text, str):
        return log("voice_request ignored: id and text must be strings")
    yes = lambda key: "yes" if request.get(key) else "no"
    log("voice_request %s text=%s | playback: %s, two_stage: %s, want_correction_feedback: %s, "
        "voice_waveform: %s, voice_traits: %s" % (rid, json.dumps(text, ensure_ascii=False),
            request.get("playback") or "-", yes("two_stage"), yes("want_correction_feedback"),
            yes("voice_waveform"), yes("voice_traits")))
    with lock:
        if rid in requests:
            return log("duplicate id, not answered again: " + rid)
        requests[rid] = None
        unanswered, firsts["request"] = opts.first_unanswered and firsts["request"], False
    if unanswered:
        return log("left unanswered (--first-unanswered): " + rid)
    steps = answer_steps(request)
    run_steps(steps, True)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, and Expect: 100-continue is answered

    def log_message(self, *args):   # no access log; requests are logged by what they carry
        pass

    def send(self, status, value):
        data = json.dumps(value, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        if status >= 400:           # a refused body may be unread, so the socket is not reused
            self.send_header("Connection", "close")
            self.close_connection = True
        self.end_headers()
        self.wfile.write(data)

    def read_json(self, *required):
        length = int(self.headers.get("Content-Length") or 0)
        value = json.loads(self.rfile.read(min(length, 1 << 20)).decode("utf-8"))
        if not isinstance(value, dict) or any(type(value.get(k)) is not t for k, t in required):
            raise ValueError("expected a JSON object with " + ", ".join(k for k, t in required))
        return value

    do_GET = do_POST = lambda self: self.route()

    def route(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        name = ROUTES.get(JOBS if url.path.startswith(JOBS) else url.path)
        handler = name and getattr(self, self.command.lower() + "_" + name, None)
        if not hmac.compare_digest(self.headers.get("Authorization", "").encode(),
                                   ("Bearer " + opts.token).encode()):
            return self.send(401, {"error": "unauthorized"})
        if not opts.pc and name in ("status", "pc", "volume"):
            return self.send(404, {"error": "no playback on this PC (start with --pc)"})
        try:
            answer = handler(url.path, query) if handler else None
            if answer is None:
                return self.send(404, {"error": "not found"})
            self.send(200, answer)
        except (ValueError, UnicodeDecodeError) as error:
            self.send(400, {"error": str(error)})

    def get_data(self, path, query):
        with lock:
            return {"items": shelf[-SHELF_LIMIT:]}

    def post_data(self, path, query):
        value = self.read_json(("dir", str), ("body", str))
        if value["dir"] not in ("in", "out"):
            raise ValueError('dir must be "in" or "out"')
        item = append(value["dir"], value["body"])
        if item["dir"] == "in":
            take_request(item["body"])
        return {"ok": True, "item": item}

    def get_receipt(self, path, query):
        rid = query.get("request_id") or ""
        with lock:
            clip = requests.get(rid)
        if clip:
            return {"request_id": rid, "state": "accepted", "clip_id": clip}
        return {"request_id": rid, "state": "missing"}

    def get_job(self, path, query):
        clip = path[len(JOBS):]
        with lock:
            acked = clips.get(int(clip)) if clip.isdigit() else None
        if acked is not None:
            return {"clip_id": int(clip), "state": "playing" if time.monotonic() - acked < CLIP_PLAYS else "done"}

    def get_status(self, path, query):
        return {"voice_pc": {"available": True, "volume_control": True}}

    def get_pc(self, path, query):
        if "request_id" not in query:
            return {"live_volume": True}
        with lock:
            job = pc_jobs.get(query["request_id"])
        elapsed = time.monotonic() - job["start"] if job else 0
        state = next((s for limit, s in PC_STATES if elapsed < limit), "done") if job else "missing"
        return {"request_id": query["request_id"], "state": state}

    def post_pc(self, path, query):
        value = self.read_json(("request_id", str), ("text", str), ("volume_percent", int))
        rid, volume = value["request_id"], value["volume_percent"]
        with lock:
            known = rid in pc_jobs
            pc_jobs.setdefault(rid, {"start": time.monotonic(), "volume": volume})
        if not known:
            log("pc_request %s volume=%d live_volume=%s text=%s" % (rid, volume,
                value.get("live_volume") is True, json.dumps(value["text"], ensure_ascii=False)))
        return self.get_pc(path, {"request_id": rid})

    def post_volume(self, path, query):
        value = self.read_json(("request_id", str), ("volume_percent", int))
        rid, volume = value["request_id"], value["volume_percent"]
        with lock:
            job = pc_jobs.get(rid)
            if job:
                job["volume"] = volume
        if not job:
            return None   # 404: PlayPcCore tries again on the next poll
        log("pc_volume %s %d" % (rid, volume))
        return {"ok": True, "request_id": rid, "volume_percent": volume}


def main():
    global opts
    def pair(text):
        before, sep, after = (part.strip() for part in text.partition("="))
        if not (sep and before and after):
            raise argparse.ArgumentTypeError("expected BEFORE=AFTER")
        return before, after
    def seconds(text):
        if float(text) < 0:
            raise argparse.ArgumentTypeError("must be 0 or more")
        return float(text)
    parser = argparse.ArgumentParser(description="Stand-in for the Muse companion host (127.0.0.1 only).")
    add = parser.add_argument
    add("--profile", metavar="DIR", help="write config.json (token) and stage.port (bound port) here")
    add("--port", type=int, default=0, help="port to bind (default 0: any free port)")
    add("--token", help="bearer token (default: the one in DIR/config.json, else a new random one)")
    add("--pc", action="store_true", help="offer playback on this PC: /status, /voice/pc, /voice/pc/volume")
    add("--reply", metavar="TEXT", help="fixed reply text (default: built from the request text)")
    add("--waiting", metavar="TEXT", help="waiting text; requests with two_stage true then get two replies")
    add("--correction", type=pair, action="append", default=[], metavar="BEFORE=AFTER",
        help="correction pair offered when BEFORE is in the request text (repeatable)")
    add("--late-reply", type=seconds, metavar="S", help="clip route: post local_agent_result S seconds after the ack")
    add("--late-result", type=seconds, metavar="S", help="first answered two-stage request: result S seconds after waiting")
    add("--clip-too", action="store_true", help="windows-local-v1 requests: also answer by the clip route (ack and local_agent_result)")
    add("--first-unanswered", action="store_true", help="give the first voice_request no answer at all")
    opts = parser.parse_args()
    if not 0 <= opts.port <= 65535:
        parser.error("--port must be 0..65535")
    config, config_path = {}, opts.profile and os.path.join(opts.profile, "config.json")
    if opts.profile:
        os.makedirs(opts.profile, exist_ok=True)
        if os.path.exists(config_path):
            with open(config_path, encoding="utf-8") as f:
                config = json.load(f)
            if not isinstance(config, dict):
                parser.error(config_path + " does not hold a JSON object")
    opts.token = opts.token or config.get("token") or secrets.token_urlsafe(24)
    server = ThreadingHTTPServer(("127.0.0.1", opts.port), Handler)
    server.daemon_threads = True
    port = server.server_address[1]
    if opts.profile:
        config["token"] = opts.token
        with open(config_path, "w", encoding="utf-8") as f:
            json.dump(config, f, ensure_ascii=False)
        with open(os.path.join(opts.profile, "stage.port"), "w", encoding="ascii") as f:
            f.write(str(port))
    log("muse stand-in listening on 127.0.0.1:%d%s" % (port, " profile=" + opts.profile if opts.profile else ""))
    if not opts.profile:
        log("token: " + opts.token)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.stdout.reconfigure(errors="backslashreplace")
    main()
