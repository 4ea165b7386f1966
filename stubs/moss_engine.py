#!/usr/bin/env python3
# Stand-in for the MOSS speech engine executable (`Engine` of a moss-cpp-cli backend), run by
# MossCppCliBackend once per request. It does not recognise words: each voiced region of the WAV
# becomes one tagged line whose speaker and text come from measurements of that region
# (see asr_analysis.py).
#
#   moss_engine.py --model <path> --audio <wav> --threads <n> --device <dev>
#                  [--max-new-tokens <n>] [--language <lang>] [--auth-token <token>]
#
# stdout  one line per region: `[0.40] [S01] text [1.70]`; when the token budget runs out
#         inside a region, that region is printed cut, without its end tag.
# stderr  `progress: 0.25` lines; `repetition_detected` when one text comes 3+ times in a row;
#         `token_limit_reached` when the budget stopped the output; then one line
#         `metrics: key=value ...` (keys: EngineResourceMetrics properties in snake_case).
# tokens  a line costs 3 tag tokens (start, speaker, end) + 1 per syllable of its text.
# exit    0 done (also when cut by the budget), 2 model file missing or audio unreadable,
#         3 no licence token.
import argparse
import os
import resource
import struct
import sys
import time

sys.dont_write_bytecode = True      # no __pycache__ left in stubs/
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import asr_analysis  # noqa: E402

TAG_TOKENS = 3
AUDIO_TOKENS_PER_SEC = 12.5   # one audio token per 80 ms of input
AUDIO_CHUNK_SEC = 30.0


def say(line):
    print(line, file=sys.stderr, flush=True)


def gguf_tensor_count(path):
    """Tensor count from a GGUF header, 0 when the file is not GGUF."""
    with open(path, "rb") as f:
        head = f.read(16)
    if len(head) == 16 and head[:4] == b"GGUF":
        return struct.unpack("<Q", head[8:16])[0]
    return 0


def main():
    ap = argparse.ArgumentParser(description="MOSS engine stand-in")
    ap.add_argument("--model", required=True)
    ap.add_argument("--audio", required=True)
    ap.add_argument("--threads", type=int, default=1)
    ap.add_argument("--device", default="cpu")
    ap.add_argument("--max-new-tokens", type=int, default=0)
    ap.add_argument("--language", default="auto")
    ap.add_argument("--auth-token", default="")
    args = ap.parse_args()
    for stream in (sys.stdout, sys.stderr):      # the service reads both as UTF-8
        stream.reconfigure(encoding="utf-8")

    if not args.auth_token.strip():
        say("error: licence token missing (--auth-token), refusing to run")
        return 3
    if not os.path.isfile(args.model):
        say(f"error: model file not found: {args.model}")
        return 2
    started = time.monotonic()
    try:
        samples, rate = asr_analysis.read_wav(args.audio)
    except Exception as ex:  # wave.Error, OSError, EOFError, ValueError
        say(f"error: cannot read audio {args.audio}: {ex}")
        return 2
    duration = len(samples) / rate if rate else 0.0
    say("progress: 0.05")

    reported = [0.05]

    def on_progress(fraction):
        p = 0.05 + 0.75 * fraction
        if p - reported[0] >= 0.2 or fraction >= 1.0:
            reported[0] = p
            say(f"progress: {p:.2f}")

    segments = asr_analysis.analyse(samples, rate, args.language, on_progress)

    budget = args.max_new_tokens
    generated, stop_reason, run, last_text = 0, "eos", 0, None
    for seg in segments:
        cost = TAG_TOKENS + len(seg.syllables)
        if budget > 0 and generated + cost > budget:
            room = budget - generated - (TAG_TOKENS - 1)   # a cut line has no end tag
            if room > 0:
                print(asr_analysis.tagged_line(seg, room), flush=True)
                generated += TAG_TOKENS - 1 + room
            stop_reason = "max_tokens"
            break
        print(asr_analysis.tagged_line(seg), flush=True)
        generated += cost
        run = run + 1 if seg.text == last_text else 1
        last_text = seg.text
        if run == 3:                     # said once, at the first run of three
            say("repetition_detected")
            run = -10**9
    if stop_reason == "max_tokens":
        say("token_limit_reached")
    say("progress: 1.00")

    elapsed = time.monotonic() - started
    peak_rss_mb = resource.getrusage(resource.RUSAGE_SELF).ru_maxrss / 1024.0  # KiB on Linux
    metrics = {
        # a path with spaces is printed as is: MossCppCliBackend joins "="-less pieces back on
        "model_path": os.path.abspath(args.model),
        "tensor_count": gguf_tensor_count(args.model),
        "weights_mb": f"{os.path.getsize(args.model) / 1048576:.1f}",
        "backend_device": args.device.replace(" ", "_") or "cpu",
        "audio_duration_sec": f"{duration:.2f}",
        "audio_chunks": -(-int(duration * 1000) // int(AUDIO_CHUNK_SEC * 1000)),
        "audio_tokens": int(duration * AUDIO_TOKENS_PER_SEC + 0.999),
        "generated_tokens": generated,
        "decode_elapsed_sec": f"{elapsed:.3f}",
        "speed_tps": f"{generated / elapsed if elapsed > 0 else 0.0:.1f}",
        "stop_reason": stop_reason,
        "peak_rss_mb": f"{peak_rss_mb:.1f}",
    }
    say("metrics: " + " ".join(f"{k}={v}" for k, v in metrics.items()))
    return 0


if __name__ == "__main__":
    sys.exit(main())
