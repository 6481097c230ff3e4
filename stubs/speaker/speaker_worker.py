# Stand-in for the speaker worker: plain numpy signal processing in place of the ONNX speaker and
# isolation models (the .onnx files beside it are empty placeholders), own code written from its
# callers (SpeakerWorker, VoiceEnrollment, SpeakerProfile, Program.PumpOnce/RunTurn/CheckIsolation).
# One JSON request per stdin line, one JSON reply per line on stdout, each with "ok". PCM is base64
# 16 kHz mono s16le. Ops: embed, verify, vx_start, vx_push.
#
# Voice vector (512 values, unit length) from the voiced frames (periodic and loud enough) only:
#   [0:256]   mean log power spectrum in 31.25 Hz bins, minus its local average over ~280 Hz
#             (fine spectral structure: harmonics, formant edges)                        weight .30
#   [256:384] mean log mel spectrum (128 bands), minus its local average over 21 bands
#             (formant envelope without the overall tilt)                                weight .30
#   [384:512] histogram of log F0 (50-500 Hz, Gaussian-smoothed), mean removed; in a mix a
#             frame's second, clearly separate pitch is counted too                      weight .40
# Each block is scaled to unit length times sqrt(weight), so a cosine of two vectors is the
# weighted sum of the block cosines.
import base64, json, sys
import numpy as np

SR, HOP, WIN, NFFT = 16000, 320, 640, 1024
LMIN, LMAX = SR // 420, SR // 60
LAGS = np.arange(LMIN, LMAX + 1)
WEIGHTS = (.30, .30, .40)
PITCH_BINS, PITCH_SD = np.linspace(0, np.log2(10), 128), .15   # log2(F0 / 50 Hz), octaves
HANN = np.hanning(WIN)

def melbank(n=128):
    mel = lambda f: 2595 * np.log10(1 + f / 700.0)
    hz = 700 * (10 ** (np.linspace(mel(50), mel(7900), n + 2) / 2595) - 1) / (SR / NFFT)
    k = np.arange(NFFT // 2 + 1)
    # Low bands are widened to at least 1.5 bins each side so none falls between FFT bins.
    return np.array([np.clip(np.minimum((k - a) / (b - a), (c - k) / (c - b)), 0, None)
                     for a, b, c in ((min(a, b - 1.5), b, max(c, b + 1.5)) for a, b, c in zip(hz, hz[1:], hz[2:]))])
MEL = melbank()

def pcm_of(text):
    raw = base64.b64decode(text or "")
    return np.frombuffer(raw[:len(raw) // 2 * 2], "<i2").astype(np.float64) / 32768.0

def analyse(x, lead):
    """Per 20 ms frame (40 ms window, the previous 320 samples given as lead): RMS, power
    spectrum, periodicity (best normalized autocorrelation), pitch period in samples and the
    normalized autocorrelation over lags LMIN..LMAX."""
    x = np.concatenate([lead, x])
    n = max(0, (len(x) - WIN) // HOP + 1)
    f = x[np.arange(WIN)[None, :] + HOP * np.arange(n)[:, None]]
    f = f - f.mean(1, keepdims=True)
    rms = np.sqrt((f ** 2).mean(1))
    power = np.abs(np.fft.rfft(f * HANN, NFFT)) ** 2
    ac = np.fft.irfft(np.abs(np.fft.rfft(f, NFFT)) ** 2, NFFT)[:, LMIN:LMAX + 1]
    r = ac / (((f ** 2).sum(1, keepdims=True) + 1e-9) * (WIN - LAGS) / WIN)
    best = r.max(1) if n else rms
    # The shortest lag whose local peak comes near the best one, so a period's multiples
    # (octave-down errors) don't win.
    peak = (r[:, 1:-1] > r[:, :-2]) & (r[:, 1:-1] >= r[:, 2:]) & (r[:, 1:-1] >= .88 * best[:, None])
    lag = np.where(peak.any(1), peak.argmax(1) + 1, r.argmax(1)) + LMIN
    return rms, power, best, lag, r

def voiced(rms, best, floor):
    return (rms > floor) & (best > .5)

def smooth(v, w):
    return v - np.convolve(np.pad(v, w // 2, mode="edge"), np.ones(w) / w, "valid")

def pitch_hist(lag, sd=PITCH_SD):
    h = np.exp(-.5 * ((np.log2(SR / 50.0 / lag)[:, None] - PITCH_BINS[None, :]) / sd) ** 2).sum(0)
    return h / max(h.sum(), 1e-9)

def voice_lags(best, lag, r):
    """Pitch periods of voiced frames: each frame's own, plus the strongest peak that is neither a
    multiple nor a fraction of it when that comes near (a second voice in a mix)."""
    ratio = np.maximum(LAGS[None, :] / lag[:, None], lag[:, None] / LAGS[None, :])
    other = np.where(np.abs(ratio - np.round(ratio)) < .12, -1, r)
    j = other.argmax(1); r2 = other[np.arange(len(j)), j]
    return np.concatenate([lag, (j + LMIN)[(r2 >= .4) & (r2 >= .6 * best)]])

def embed(x):
    rms, power, best, lag, r = analyse(x, np.zeros(HOP))
    v = voiced(rms, best, max(.003, .05 * np.percentile(rms, 95))) if len(rms) else rms > 0
    if v.sum() < 20: return None                        # under 0.4 s of voice
    logp = np.log(power[v] + 1e-10)
    blocks = [smooth(logp[:, 1:513].reshape(-1, 256, 2).mean(2).mean(0), 9),
              smooth(np.log(power[v] @ MEL.T + 1e-10).mean(0), 21),
              pitch_hist(voice_lags(best[v], lag[v], r[v]))]
    blocks[2] = blocks[2] - blocks[2].mean()
    return np.concatenate([b / (np.linalg.norm(b) + 1e-12) * np.sqrt(w) for b, w in zip(blocks, WEIGHTS)])

class Stream:
    """Isolation: keeps the frames whose short context (the last CONTEXT voiced frames) holds a
    frame led by the reference voice (its own pitch in the reference's range) and zeroes the rest;
    up to HANG - 1 unvoiced frames after a kept one are kept too (consonants), and half a second
    without voice starts a new context. Output frames match the input frames one to one, DELAY
    frames late, so that the DELAY frames before a kept one are kept too (an onset)."""
    CONTEXT, HANG, DELAY = 8, 6, 8
    def __init__(self, ref):
        rms, power, best, lag, r = analyse(ref, np.zeros(HOP))
        v = voiced(rms, best, max(.003, .05 * np.percentile(rms, 95))) if len(rms) else rms > 0
        if v.sum() < 25: raise ValueError("reference has too little voice")
        density = pitch_hist(voice_lags(best[v], lag[v], r[v]), .08)   # narrower than in the vector
        weight = np.interp(np.log2(SR / 50.0 / LAGS), PITCH_BINS, density / density.max())
        # A voice falls below its reading pitch at a phrase's end: the range reaches 0.3 octave lower.
        self.weight = np.array([weight[(LAGS >= L * 2 ** -.3) & (LAGS <= L)].max() for L in LAGS])
        self.floor = max(.003, .05 * np.percentile(rms[v], 50))
        self.lead, self.delayed, self.history, self.hang, self.gap = np.zeros(HOP), np.zeros(HOP * self.DELAY), [], 0, 0
    def push(self, x):
        rms, power, best, lag, r = analyse(x, self.lead)
        self.lead = np.concatenate([self.lead, x])[-HOP:]
        y = np.concatenate([self.delayed, x]); self.delayed = y[len(x):]
        out, D = np.zeros(len(x)), self.DELAY
        for i in range(len(rms)):
            if rms[i] > self.floor and best[i] > .45:
                self.history = (self.history + [self.weight[lag[i] - LMIN] >= .5])[-self.CONTEXT:]
                self.hang, self.gap = (self.HANG + D if max(self.history) else max(0, min(self.hang - 1, D))), 0
            else:
                self.hang, self.gap = max(0, self.hang - 1), self.gap + 1
                if self.gap >= 25: self.history = []    # half a second without voice: new context
            if self.hang > 0: out[i * HOP:(i + 1) * HOP] = y[i * HOP:(i + 1) * HOP]
        return out

def reply(req, state):
    op = req.get("op")
    if op == "embed":
        v = embed(pcm_of(req.get("pcm")))
        return {"ok": False, "error": "too little voice"} if v is None else {"ok": True, "vector": [round(float(t), 7) for t in v]}
    if op == "verify":
        v, p = embed(pcm_of(req.get("pcm"))), np.asarray(req.get("profile") or [], dtype=np.float64)
        if len(p) != 512 or not np.linalg.norm(p) > 0: return {"ok": False, "error": "profile"}
        if v is None: return {"ok": True, "match": False, "score": 0.0}
        score = float(v @ p / np.linalg.norm(p))
        return {"ok": True, "match": score >= float(req.get("threshold", .5)), "score": round(score, 4)}
    if op == "vx_start":
        state["stream"] = Stream(pcm_of(req.get("pcm")))
        return {"ok": True}
    if op == "vx_push":
        if "stream" not in state: return {"ok": False, "error": "no stream"}
        x = pcm_of(req.get("pcm"))
        if len(x) % HOP or len(x) > HOP * 50: return {"ok": False, "error": "pcm must be 1 to 50 whole 640-byte frames"}
        y = np.clip(np.round(state["stream"].push(x) * 32768), -32768, 32767).astype("<i2")
        return {"ok": True, "pcm": base64.b64encode(y.tobytes()).decode("ascii")}
    return {"ok": False, "error": "unknown op: %s" % op}

def main():
    state = {}
    for line in sys.stdin:
        if not line.strip(): continue
        try: out = reply(json.loads(line), state)
        except Exception as e: out = {"ok": False, "error": "%s: %s" % (type(e).__name__, e)}
        sys.stdout.write(json.dumps(out) + "\n"); sys.stdout.flush()

if __name__ == "__main__":
    main()
