# Stand-in for the speech model's own listening (shared by moss_engine.py and funasr_server.py).
# No real recognition happens here: the WAV is measured and every segment is derived from those
# measurements alone, so the same stretch of speech gives the same segment wherever it sits.
#
#   regions  20 ms frames, voiced when frame RMS (full scale 1.0) >= 0.018 (the service's own
#            threshold); voiced runs closer than 0.25 s are joined, runs under 0.2 s dropped.
#   speaker  median pitch of the region (normalised autocorrelation on a 4 kHz copy), put in
#            0.9-octave bands with an edge at 155 Hz (edges ... 83, 155, 290, 540 Hz):
#            under 83 Hz S01, 83-155 S02, 155-290 S03, 290-540 S04, ... So 120 Hz -> S02,
#            220 Hz -> S03; wide bands keep one voice on one label despite its intonation.
#            Regions with no periodic frame use half their zero-crossing rate.
#   text     one syllable per ~0.25 s of region; each syllable is taken from its own stretch:
#            consonant from its mean frame energy (4 dB steps), vowel from its median pitch
#            (3-semitone steps); a bridged pause inside a stretch or 3 syllables end a word.
#            Language "zh*" gives one CJK character per syllable instead.
import array
import math
import statistics
import sys
import wave
from dataclasses import dataclass, field
from itertools import accumulate
from operator import mul

FRAME_S = 0.02
VOICE_RMS = 0.018
MAX_GAP_S = 0.25
MIN_REGION_S = 0.2
SYLLABLE_S = 0.25
PITCH_RATE = 4000          # pitch is measured on a copy decimated to about this rate
PITCH_WINDOW_S = 0.032
F0_MIN, F0_MAX = 60.0, 400.0
BAND_EDGE_HZ, BAND_OCTAVES = 155.0, 0.9

ENERGY_STEP_DB, PITCH_STEP_ST = 4.0, 3.0
CONSONANTS = "bdgklmnprstvz"
VOWELS = "aeiou"
CJK = "的一是在不了有和人这中大为上个国我以要他时来用们生到作地于出就分对成会可主发年动同工也能下过子说"


@dataclass
class Segment:
    start: float
    end: float
    speaker: str
    pitch_hz: float
    energy_db: float
    syllables: list = field(default_factory=list)   # (syllable, starts_new_word)
    cjk: bool = False

    def render(self, count=None):
        """Text of the first `count` syllables (all when None)."""
        sylls = self.syllables if count is None else self.syllables[:count]
        if self.cjk:
            return "".join(s for s, _ in sylls) + ("。" if count is None else "")
        words = []
        for syl, new_word in sylls:
            if new_word or not words:
                words.append(syl)
            else:
                words[-1] += syl
        text = " ".join(words)
        text = text[:1].upper() + text[1:]
        return text + ("." if count is None else "")

    @property
    def text(self):
        return self.render()


def read_wav(path):
    """Samples as signed 16-bit ints (mono, channels averaged) and the sample rate."""
    with wave.open(path, "rb") as w:
        channels, width, rate = w.getnchannels(), w.getsampwidth(), w.getframerate()
        raw = w.readframes(w.getnframes())
    if width == 2:
        samples = array.array("h")
        samples.frombytes(raw[: len(raw) // 2 * 2])
        if sys.byteorder == "big":
            samples.byteswap()
    elif width == 1:
        samples = array.array("h", ((b - 128) << 8 for b in raw))
    elif width == 4:
        wide = array.array("i")
        wide.frombytes(raw[: len(raw) // 4 * 4])
        if sys.byteorder == "big":
            wide.byteswap()
        samples = array.array("h", (v >> 16 for v in wide))
    else:
        raise ValueError(f"unsupported sample width {width * 8} bit")
    if channels > 1:
        cols = [samples[k::channels] for k in range(channels)]
        samples = array.array("h", (sum(t) // channels for t in zip(*cols)))
    return samples, rate


def frame_rms(x, frame_len):
    out = []
    for s in range(0, len(x), frame_len):
        a = x[s:s + frame_len]
        out.append(math.sqrt(sum(map(mul, a, a)) / len(a)) / 32768.0)
    return out


def voiced_regions(rms):
    """[first_frame, end_frame) of each voiced run after joining short gaps and dropping blips."""
    runs, start = [], None
    for i, r in enumerate(rms + [0.0]):
        if r >= VOICE_RMS and start is None:
            start = i
        elif r < VOICE_RMS and start is not None:
            runs.append([start, i])
            start = None
    merged = []
    for run in runs:
        if merged and (run[0] - merged[-1][1]) * FRAME_S < MAX_GAP_S - 1e-9:
            merged[-1][1] = run[1]
        else:
            merged.append(run)
    return [r for r in merged if (r[1] - r[0]) * FRAME_S >= MIN_REGION_S - 1e-9]


def frame_pitch(x, centre, rate):
    """Pitch in Hz of the window around sample `centre`, 0.0 when it is not periodic."""
    d = max(1, rate // PITCH_RATE)
    r = rate / d
    lo, hi = int(r / F0_MAX), int(math.ceil(r / F0_MIN))
    width = int(r * PITCH_WINDOW_S)
    need = (width + hi + 2) * d
    start = max(0, min(centre - need // 2, len(x) - need))
    seg = x[start:start + need]
    if len(seg) < need:
        return 0.0
    y = list(map(sum, zip(*(seg[k::d] for k in range(d))))) if d > 1 else list(seg)
    mean = sum(y) / len(y)
    y = [v - mean for v in y]
    a = y[:width]
    e0 = sum(map(mul, a, a))
    if e0 <= 0:
        return 0.0
    sq = list(accumulate(map(mul, y, y), initial=0))
    corr = {}
    for lag in range(lo - 1, hi + 2):
        eb = sq[lag + width] - sq[lag]
        corr[lag] = sum(map(mul, a, y[lag:lag + width])) / math.sqrt(e0 * eb) if eb > 0 else 0.0
    best = max(corr[lag] for lag in range(lo, hi + 1))
    if best < 0.5:
        return 0.0
    # the shortest lag that is a peak close to the best one (avoids picking 2x or 3x the period)
    lag = next((l for l in range(lo, hi + 1)
                if corr[l] >= 0.85 * best and corr[l] >= corr[l - 1] and corr[l] >= corr[l + 1]), None)
    if lag is None:                       # best value at the edge of the range: not a voice pitch
        return 0.0
    den = corr[lag - 1] - 2 * corr[lag] + corr[lag + 1]
    delta = 0.5 * (corr[lag - 1] - corr[lag + 1]) / den if den < 0 else 0.0
    return r / (lag + delta)


def zero_crossing_pitch(x, rate):
    crossings = sum(1 for a, b in zip(x, x[1:]) if (a < 0) != (b < 0))
    return crossings / 2.0 / (len(x) / rate) if len(x) > 1 else 0.0


def speaker_label(pitch_hz):
    """Band 0 is everything under the band just below BAND_EDGE_HZ."""
    band = math.floor(math.log2(pitch_hz / BAND_EDGE_HZ) / BAND_OCTAVES) + 2 if pitch_hz > 0 else 0
    return "S%02d" % (min(max(band, 0), 98) + 1)


def _db(v):
    return 20.0 * math.log10(max(v, 1e-6))


def _semitones(hz):
    return 12.0 * math.log2(hz / 55.0)


def _syllable(energy, pitch, cjk):
    eq = int(math.floor(_db(energy) / ENERGY_STEP_DB))
    pq = int(math.floor(_semitones(pitch) / PITCH_STEP_ST))
    if cjk:
        return CJK[(eq % 8) * 5 + pq % 5]
    return CONSONANTS[eq % len(CONSONANTS)] + VOWELS[pq % len(VOWELS)]


def analyse(samples, rate, language=None, on_progress=None):
    """List of Segment, one per voiced region, in time order."""
    frame_len = max(1, int(round(rate * FRAME_S)))
    rms = frame_rms(samples, frame_len)
    regions = voiced_regions(rms)
    cjk = (language or "").lower().startswith("zh")
    duration = len(samples) / rate
    segments = []
    for n, (f0, f1) in enumerate(regions):
        # pitch of each voiced frame
        pitch = {}
        for f in range(f0, f1):
            if rms[f] >= VOICE_RMS:
                p = frame_pitch(samples, f * frame_len + frame_len // 2, rate)
                if p > 0:
                    pitch[f] = p
        if pitch:
            region_pitch = statistics.median(pitch.values())
        else:
            region_pitch = zero_crossing_pitch(samples[f0 * frame_len:f1 * frame_len], rate)
        region_rms = sum(rms[f0:f1]) / (f1 - f0)
        seg = Segment(start=round(f0 * FRAME_S, 2), end=round(min(f1 * FRAME_S, duration), 2),
                      speaker=speaker_label(region_pitch), pitch_hz=region_pitch,
                      energy_db=_db(region_rms), cjk=cjk)
        count = max(1, int(round((f1 - f0) * FRAME_S / SYLLABLE_S)))
        bounds = [f0 + int(round(k * (f1 - f0) / count)) for k in range(count + 1)]
        in_word = 0
        for a, b in zip(bounds, bounds[1:]):
            part_pitch = [pitch[f] for f in range(a, b) if f in pitch]
            energy = sum(rms[a:b]) / (b - a)
            syl = _syllable(energy, statistics.median(part_pitch) if part_pitch else region_pitch, cjk)
            paused = min(rms[a:b]) < VOICE_RMS      # a bridged gap inside this stretch
            new_word = in_word == 0 or in_word >= 3 or paused
            in_word = 1 if new_word else in_word + 1
            seg.syllables.append((syl, new_word))
        segments.append(seg)
        if on_progress:
            on_progress((n + 1) / len(regions))
    return segments


def tagged_line(seg, count=None):
    """`[0.40] [S01] text [1.70]`; a cut segment (count given) has no end tag."""
    head = f"[{seg.start:.2f}] [{seg.speaker}] {seg.render(count)}"
    return head if count is not None else f"{head} [{seg.end:.2f}]"
