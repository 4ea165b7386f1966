# Stand-in for the OpenAI-compatible LLM server that ValneRo reaches through `llm.base_url`
# (src/Llm/LlmClient.cs; by default an Ollama-style server at http://localhost:11434/v1).
# A real model can't be run here, so this server builds every reply from the request itself:
#   - GET  /v1/models             -> {"object":"list","data":[{"id":<model>,"object":"model"}]}
#   - POST /v1/chat/completions   -> plain JSON, or SSE chunks ending "data: [DONE]" when "stream": true
# How a reply is built (no canned answers):
#   - refine: the user message is a run of tagged segments "[3.50][S01]text[12.00]"; the same
#     segments come back with every tag unchanged and only the text tidied;
#   - JSON template: the system (else user) prompt holds a JSON object; a JSON object with the
#     same keys and value types is returned, each value filled from the transcript lines in the
#     user message (titles from first words, lists built line by line with speaker and time,
#     Markdown fields with headings built from the lines);
#   - anything else (e.g. the connection test) is echoed back.
# Python 3 standard library only. Usage: python3 stubs/llm_server.py --port 11434 [--model NAME]

import argparse
import json
import math
import re
import sys
import time
import uuid
from collections import Counter, OrderedDict
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEFAULT_MODEL = "qwen2.5:7b"

# ---------------------------------------------------------------------------------------------
# Transcript lines in the user message
# ---------------------------------------------------------------------------------------------

# "[12.0s - 15.3s] S01: text"  (LlmClient.FormatTranscriptForPrompt)
RE_TURN = re.compile(r"^\s*\[(\d+(?:\.\d+)?)s\s*-\s*(\d+(?:\.\d+)?)s\]\s*(.*?):\s(.*)$")
# "- S01: text"  (daily digest, project dossier, ambient combined text)
RE_BULLET = re.compile(r"^\s*-\s+([^:\n]{0,40}?):\s(.*)$")
# "### [09:30] title (类型: ambient, 关联项目: X)"  (daily digest recording heading)
RE_REC_HEAD = re.compile(r"^\s*#{2,4}\s*\[(\d{1,2}:\d{2})\]\s*(.*?)\s*(?:\((?:类型|type)[:：].*\))?\s*$")

CJK = re.compile(r"[\u3400-\u9fff\uf900-\ufaff]")
SENT_PUNCT = "，。！？；：,.!?;:、"
END_PUNCT = set("。！？.!?…；;」』”\"')）】")

RE_DECIDE = re.compile(r"决定|确定|定了|定下|同意|就这么|就按|按这个|敲定|共识|通过|拍板|结论|采用|选定|\bdecid\w*|\bagree\w*|\bsettled\b|\bapprov\w*|\bgo with\b", re.I)
RE_ACTION = re.compile(r"需要|要做|要把|要去|得去|负责|安排|准备|跟进|完成|提交|记得|下周|明天|之前|截止|尽快|回头|will |need|todo|to do|should|must|plan to|let's", re.I)
RE_QUESTION = re.compile(r"\?|？|吗|是否|怎么|为什么|如何|多少|哪|what|why|how|whether|which", re.I)
RE_SCOPE_OUT = re.compile(r"不做|不要|不需要|暂不|先不|延后|排除|不包括|以后再|不在|不用|out of scope|won't|not now|later", re.I)
RE_CONSTRAINT = re.compile(r"\d|必须|不能|不得|至少|最多|以内|要求|限制|兼容|性能|延迟|延时|幂等|毫秒|秒|must|limit|latency", re.I)
RE_DATA = re.compile(r"字段|数据|接口|协议|格式|口径|表|json|api|schema|id\b|编号|参数", re.I)
RE_PLAN = re.compile(r"方案|可以|建议|打算|改成|改为|用|换成|approach|option|propose", re.I)
RE_MEMO = re.compile(r"提醒|记得|别忘|注意|约好|\d+点|\d+号|周[一二三四五六日天]|明天|后天|今晚|remember|remind", re.I)
RE_DUE = re.compile(r"(今天|今晚|明天|后天|大后天|本周[一二三四五六日天]?|下周[一二三四五六日天]?|周[一二三四五六日天]|月底|年底|\d{1,2}月\d{1,2}[日号]|\d{1,2}[日号]|\d{1,2}[点:：]\d{0,2}|tomorrow|today|tonight|next week|by \w+day)", re.I)

STOP_CHARS = set("的了是我你他她它们这那个就在有和也都吧啊呢吗嗯哦呀么还要会说到对把被给让去来上下不没很就好")
EN_STOP = {"the", "and", "with", "without", "that", "this", "have", "will", "from", "they", "them", "there",
           "what", "when", "were", "been", "into", "about", "here", "just", "like", "also", "then", "than",
           "some", "your", "our", "you", "are", "was", "for", "not", "but", "can", "let", "its", "it's"}
STOP_WORDS = {"大家", "今天", "觉得", "一下", "什么", "没有", "可以", "然后", "就是", "所以", "因为", "现在", "时候", "问题", "首先"}


def fmt_hms(sec):
    sec = max(0, int(round(sec or 0)))
    return "%02d:%02d:%02d" % (sec // 3600, (sec % 3600) // 60, sec % 60)


def clip(s, n):
    s = (s or "").strip()
    return s if len(s) <= n else s[:n].rstrip() + "…"


def first_words(text, max_chars=15, min_chars=4):
    """The opening words of a line: up to the first sentence break, else cut to max_chars."""
    t = re.sub(r"\s+", " ", (text or "").strip())
    t = t.lstrip(SENT_PUNCT + " -*#>")
    for i, ch in enumerate(t):
        if ch in SENT_PUNCT and i >= min_chars:
            t = t[:i]
            break
    if CJK.search(t):
        return t[:max_chars].strip()
    words = t.split(" ")
    out = ""
    for w in words:
        if len(out) + len(w) + 1 > max(max_chars, 24):
            break
        out = (out + " " + w).strip()
    return out or t[:max_chars]


def extract_lines(user):
    """Reads the transcript lines LlmClient puts in a user message, as dicts with
    speaker, text, start/end seconds (turn format) or clock (digest headings) and group."""
    text = user or ""
    # Project dossier: only the part after the new discussion marker is transcript.
    m = re.search(r"【本次讨论转写文本】[:：]?", text)
    if m:
        text = text[m.end():]
    lines = []
    clock = None
    group = None
    for raw in text.splitlines():
        if re.match(r"^\s*##\s*今日已确认入库", raw):
            break  # what follows are stored memo documents, not transcript
        mh = RE_REC_HEAD.match(raw)
        if mh:
            clock, group = mh.group(1), mh.group(2).strip()
            continue
        mt = RE_TURN.match(raw)
        if mt:
            txt = mt.group(4).strip()
            if txt:
                lines.append({"speaker": mt.group(3).strip(), "text": txt,
                              "start": float(mt.group(1)), "end": float(mt.group(2)),
                              "clock": None, "group": group})
            continue
        mb = RE_BULLET.match(raw)
        if mb:
            txt = mb.group(2).strip()
            if txt:
                lines.append({"speaker": mb.group(1).strip(), "text": txt, "start": None,
                              "end": None, "clock": clock, "group": group})
            continue
    if lines:
        return lines
    # No transcript-shaped lines: take the plain lines after the header part.
    body = text
    m = re.search(r"[:：]\s*\n\s*\n", body)
    if m:
        body = body[m.end():]
    for raw in body.splitlines():
        s = raw.strip()
        if not s or s.startswith("【") or s.startswith("以下是") or re.match(r"^#+\s", s):
            continue
        s = s.lstrip("-*> ").strip()
        if s:
            lines.append({"speaker": "", "text": s, "start": None, "end": None,
                          "clock": None, "group": None})
    return lines


def join_sentences(lines):
    out = []
    for ln in lines:
        t = ln["text"]
        if t[-1:] not in END_PUNCT:
            t += "。" if CJK.search(t) else "."
        if out and not CJK.search(t[:1]) and not CJK.search(out[-1][-1:]):
            out.append(" ")
        out.append(t)
    return "".join(out)


def line_time(ln):
    if ln.get("start") is not None:
        return fmt_hms(ln["start"])
    return ln.get("clock") or ""


def line_label(ln):
    spk = ln.get("speaker") or ""
    t = line_time(ln)
    if spk and t:
        return "%s（%s）" % (spk, t)
    return spk or t


def line_point(ln, bold=False):
    lab = line_label(ln)
    if not lab:
        return ln["text"]
    return ("**%s**：%s" if bold else "%s：%s") % (lab, ln["text"])


def keywords(lines, n):
    counts = Counter()
    first = {}
    pos = 0
    for ln in lines:
        t = ln["text"]
        for w in re.findall(r"[A-Za-z][A-Za-z0-9_+#\-]{2,}", t):
            if w.lower() in EN_STOP:
                continue
            counts[w] += 1
            first.setdefault(w, pos)
            pos += 1
        for run in re.findall(r"[\u3400-\u9fff]+", t):
            for size in (2, 3, 4):
                for i in range(len(run) - size + 1):
                    g = run[i:i + size]
                    if g[0] in STOP_CHARS or g[-1] in STOP_CHARS or g in STOP_WORDS:
                        continue
                    counts[g] += 1
                    first.setdefault(g, pos)
                    pos += 1
    ranked = sorted(counts, key=lambda w: (-counts[w], -len(w), first[w]))
    out = []
    for w in ranked:
        if any(w in o or o in w for o in out):
            continue
        out.append(w)
        if len(out) >= n:
            break
    for ln in lines:  # too few words: speakers are tags too
        if len(out) >= n:
            break
        if ln["speaker"] and ln["speaker"] not in out:
            out.append(ln["speaker"])
    return out


def split_groups(lines, max_groups):
    if not lines:
        return []
    k = max(1, min(max_groups, (len(lines) + 1) // 2))
    size = int(math.ceil(len(lines) / float(k)))
    return [lines[i:i + size] for i in range(0, len(lines), size)]


def speakers_by_weight(lines):
    c = Counter(ln["speaker"] for ln in lines if ln["speaker"])
    order = []
    for ln in lines:
        if ln["speaker"] and ln["speaker"] not in order:
            order.append(ln["speaker"])
    return sorted(order, key=lambda s: (-c[s], order.index(s))), c


def select(lines, regex):
    return [ln for ln in lines if regex.search(ln["text"])]


def due_of(text):
    m = RE_DUE.search(text)
    return m.group(1) if m else None


def decision_text(ln):
    """"**topic**：line" where topic is what follows the decision word in its clause
    (e.g. "我们决定先迁移数据库" -> "先迁移数据库"), else the line's first words."""
    topic = ""
    for clause in re.split(r"[%s]" % re.escape(SENT_PUNCT), ln["text"]):
        m = RE_DECIDE.search(clause)
        if m:
            rest = clause[m.end():].strip()
            topic = rest if len(rest) >= 2 else clause.strip()
            break
    if not topic:
        topic = first_words(ln["text"], 8, 4)
    topic = re.sub(r"[\s\"'“”‘’（）()\[\]【】*]", "", topic) if CJK.search(topic) else topic.strip()
    topic = topic[:8] if CJK.search(topic) else " ".join(topic.split(" ")[:4])
    if not topic or topic == "决策主题":
        topic = ln.get("speaker") or "结论"
    tail = "（%s）" % line_label(ln) if line_label(ln) else ""
    return "**%s**：%s%s" % (topic, ln["text"], tail)


# ---------------------------------------------------------------------------------------------
# JSON template detection and filling
# ---------------------------------------------------------------------------------------------

def match_brace(s, i):
    depth = 0
    in_str = False
    esc = False
    for j in range(i, len(s)):
        ch = s[j]
        if in_str:
            if esc:
                esc = False
            elif ch == "\\":
                esc = True
            elif ch == '"':
                in_str = False
            continue
        if ch == '"':
            in_str = True
        elif ch == "{":
            depth += 1
        elif ch == "}":
            depth -= 1
            if depth == 0:
                return j
    return -1


def lenient_json(cand):
    fixed = re.sub(r",\s*([}\]])", r"\1", cand)
    try:
        return json.loads(fixed, object_pairs_hook=OrderedDict)
    except ValueError:
        pass
    keys = re.findall(r'"([A-Za-z_][A-Za-z0-9_]*)"\s*:', cand)
    if not keys:
        return None
    return OrderedDict((k, "") for k in keys)


def find_json_template(text):
    """First {...} in the text that reads as a JSON object with keys."""
    if not text:
        return None
    i = text.find("{")
    while i != -1:
        end = match_brace(text, i)
        if end > i:
            cand = text[i:end + 1]
            try:
                obj = json.loads(cand, object_pairs_hook=OrderedDict)
            except ValueError:
                obj = lenient_json(cand)
            if isinstance(obj, dict) and obj:
                return obj
        i = text.find("{", i + 1)
    return None


class Ctx(object):
    def __init__(self, system, user, lines):
        self.system = system or ""
        self.user = user or ""
        self.lines = lines
        m = re.search(r"【日期】[:：]\s*(\S+)", self.user) or re.search(r"\(时间[:：]\s*(\d{4}-\d{2}-\d{2})", self.user) \
            or re.search(r"(\d{4}-\d{2}-\d{2})", self.user)
        self.date = m.group(1) if m else time.strftime("%Y-%m-%d")
        m = re.search(r"【录音总时间范围】[:：]\s*(.+)", self.user)
        self.time_range = m.group(1).strip() if m else ""
        m = re.search(r"(?:原始音频标题|原始录音标题|【本次新录音标题】)[:：]\s*(.+?)(?:\s*\(时间[:：].*\))?\s*$", self.user, re.M)
        self.source_title = m.group(1).strip() if m else ""
        m = re.search(r"项目《(.+?)》", self.system)
        self.project = m.group(1) if m else ""
        m = re.search(r"【项目当前需求共识】[:：]\s*(.*?)\s*【项目当前架构决议】", self.user, re.S)
        self.cur_requirements = m.group(1).strip() if m else ""
        m = re.search(r"【项目当前架构决议】[:：]\s*(.*?)\s*【本次新录音标题】", self.user, re.S)
        self.cur_decisions = m.group(1).strip() if m else ""
        self.is_meeting = "会议" in self.system[:200]

    def title(self):
        if self.lines:
            return first_words(self.lines[0]["text"], 15)
        return self.source_title or self.date


def allows_empty(tmpl):
    # only notes on the list itself count, not those on an object's fields (e.g. an owner "若无填null")
    s = json.dumps([e for e in tmpl if not isinstance(e, dict)] if isinstance(tmpl, list) else tmpl, ensure_ascii=False)
    return tmpl == [] or "若无" in s or "空数组" in s


def pick_lines(key, tmpl, lines):
    """Which transcript lines feed a list-valued key."""
    k = key.lower()
    table = [
        ("decision", RE_DECIDE), ("todo", RE_ACTION), ("action", RE_ACTION),
        ("question", RE_QUESTION), ("scope_out", RE_SCOPE_OUT), ("constraint", RE_CONSTRAINT),
        ("data_contract", RE_DATA), ("contract", RE_DATA),
    ]
    for name, rx in table:
        if name in k:
            got = select(lines, rx)
            if name in ("todo", "action"):
                got = [ln for ln in got if not RE_QUESTION.search(ln["text"])]
            if got:
                return got
            if allows_empty(tmpl) or name in ("question", "scope_out", "data_contract", "contract", "constraint"):
                return []
            return lines[-1:]  # decisions / todos: the closing line of the talk
    return lines


def fill_string(key, tmpl, ctx, item):
    k = key.lower()
    lines = item["lines"]
    tl = tmpl if isinstance(tmpl, str) else ""
    first = lines[0] if lines else None
    joined = join_sentences(lines)

    if k.endswith("_md") or k == "changelog_entry" or "markdown" in tl.lower():
        return build_markdown(k, tl, ctx, item)
    if k == "scene":
        if "|" in tl:
            opts = [o.strip() for o in tl.split("|") if o.strip()]
            spk = {ln["speaker"] for ln in ctx.lines if ln["speaker"]}
            if len(spk) > 1:
                for o in opts:
                    if "对话" in o or "讨论" in o:
                        return o
            return opts[0]
        return tl if re.match(r"^[A-Za-z_\-]+$", tl or "") else ("meeting" if ctx.is_meeting else "日常记录")
    if k == "title":
        if "YYYY-MM-DD" in tl:
            return ("%s %s" % (ctx.date, first_words(first["text"], 15) if first else "")).strip()
        if item.get("title"):
            return item["title"]
        return first_words(first["text"], 15) if first else ctx.title()
    if k == "category":
        m = re.search(r"[（(]如[:：]\s*(.*?)[）)]\s*$", tl)
        return m.group(1).strip() if m and m.group(1).strip() else ""
    if k in ("speaker", "owner", "name"):
        return item.get("speaker") or (first["speaker"] if first and first["speaker"] else None)
    if k == "role":
        if item.get("rank") is None:
            return None
        return "主要发言人" if item["rank"] == 0 else "参与讨论者"
    if k == "due":
        d = due_of(first["text"]) if first else None
        return d
    if k in ("time_str",):
        if first and first["start"] is not None:
            return fmt_hms(first["start"])
        return (line_time(first) if first else "") or fmt_hms(0)
    if k == "time":
        if item.get("clock"):
            return item["clock"]
        if ctx.time_range:
            return ctx.time_range
        if first and first["start"] is not None:
            return "%s - %s" % (fmt_hms(first["start"]), fmt_hms(lines[-1]["end"]))
        return line_time(first) if first else ""
    if k == "event" or k == "topic":
        if item.get("title"):
            return item["title"]
        return first_words(first["text"], 15) if first else ""
    if k == "takeaway":
        return lines[-1]["text"] if lines else ""
    if k == "content":
        return first["text"] if first else ""
    if k == "brief":
        return clip(joined, 50)
    if k == "background":
        return clip(joined, 250)
    if k in ("summary", "business_goal", "goal", "description"):
        return clip(joined, 100)
    return first["text"] if first else ""


def object_items(key, tmpl_elem, tmpl_list, ctx, lines):
    """The item groups behind a list of objects."""
    k = key.lower()
    if "speaker" in k:
        order, cnt = speakers_by_weight(lines)
        return [{"lines": [ln for ln in lines if ln["speaker"] == s], "speaker": s, "rank": i}
                for i, s in enumerate(order[:6])]
    if "chapter" in k:
        return [{"lines": g} for g in split_groups(lines, 5)]
    if "section" in k:
        return [{"lines": g} for g in split_groups(lines, 4)]
    if "timeline" in k:
        heads = []
        for ln in lines:
            if ln.get("group") is not None and (not heads or heads[-1]["group_key"] != (ln["clock"], ln["group"])):
                heads.append({"group_key": (ln["clock"], ln["group"]), "clock": ln["clock"], "title": ln["group"], "lines": []})
            if heads and ln.get("group") is not None:
                heads[-1]["lines"].append(ln)
        if heads:
            return heads
        return [{"lines": g} for g in split_groups(lines, 6)]
    picked = pick_lines(key, tmpl_list, lines)
    return [{"lines": [ln], "speaker": ln["speaker"] or None} for ln in picked[:10]]


def fill_list(key, tmpl, ctx, item):
    lines = item["lines"]
    k = key.lower()
    if tmpl == []:
        return []
    elem = tmpl[0]
    if isinstance(elem, dict):
        return [fill_value(key, elem, ctx, sub, list_key=key) for sub in object_items(key, elem, tmpl, ctx, lines)
                if sub["lines"]]
    if isinstance(elem, str) or elem is None:
        if k == "tags":
            return keywords(ctx.lines, max(2, len(tmpl)))
        if k == "quotes":
            return [ln["text"] for ln in lines[:3]]
        if k == "views":
            return [ln["text"] for ln in lines[:4]]
        if "insight" in k:
            order, cnt = speakers_by_weight(lines)
            total = sum(cnt.values()) or 1
            out = []
            for s in order[:3]:
                own = [ln for ln in lines if ln["speaker"] == s]
                out.append("%s 发言 %d 次（占 %d%%），首次发言于 %s：%s" % (
                    s, cnt[s], round(100.0 * cnt[s] / total), line_time(own[0]) or "开头", first_words(own[0]["text"], 20)))
            if not out and lines:
                out.append("共 %d 条记录，开头为：%s" % (len(lines), first_words(lines[0]["text"], 20)))
            return out
        picked = pick_lines(key, tmpl, lines)
        if "decision" in k:
            return [decision_text(ln) for ln in picked[:8]]
        if k == "details":
            return [line_point(ln, bold=True) for ln in picked[:8]]
        return [line_point(ln) for ln in picked[:12]]
    if isinstance(elem, (int, float)) and not isinstance(elem, bool):
        return [ln["start"] or 0.0 for ln in lines[:12]]
    return []


def fill_value(key, tmpl, ctx, item, list_key=None):
    if isinstance(tmpl, dict):
        out = OrderedDict()
        for k2, v2 in tmpl.items():
            out[k2] = fill_value(k2, v2, ctx, item)
        return out
    if isinstance(tmpl, list):
        return fill_list(key, tmpl, ctx, item)
    if isinstance(tmpl, bool):
        return bool(item["lines"])
    if isinstance(tmpl, (int, float)):
        first = item["lines"][0] if item["lines"] else None
        if "sec" in key.lower() or "start" in key.lower():
            v = first["start"] if first and first["start"] is not None else 0.0
            return float(v)
        if "end" in key.lower():
            v = item["lines"][-1]["end"] if item["lines"] and item["lines"][-1]["end"] is not None else 0.0
            return float(v)
        return len(item["lines"]) if isinstance(tmpl, int) else float(len(item["lines"]))
    if tmpl is None:
        return None
    return fill_string(key, tmpl, ctx, item)


# ---------------------------------------------------------------------------------------------
# Markdown fields
# ---------------------------------------------------------------------------------------------

def md_bullets(lines, limit=20, bold=True):
    return ["- " + line_point(ln, bold=bold) for ln in lines[:limit]]


def md_todos(lines):
    return ["- [ ] %s - %s" % (ln["text"], ln["speaker"] or "待定") for ln in lines[:10]]


def section_body(heading, ctx, lines):
    h = heading
    if re.search(r"背景|概览|议题|概述|总体", h):
        para = join_sentences(lines[:3])
        spk = [s for s in speakers_by_weight(lines)[0]]
        if spk:
            para += "（涉及：%s）" % "、".join(spk[:5])
        return [para] if lines else []
    if re.search(r"共识|决定|决议|结论", h):
        return ["- " + decision_text(ln) for ln in select(lines, RE_DECIDE)[:10]]
    if re.search(r"方案|应对", h):
        return md_bullets(select(lines, RE_PLAN), 10)
    if re.search(r"行动|Action|待办|承诺", h, re.I):
        return md_todos([ln for ln in select(lines, RE_ACTION) if not RE_QUESTION.search(ln["text"])])
    if re.search(r"备忘|提醒|灵感", h):
        got = select(lines, RE_MEMO)
        return md_bullets(got, 12)
    if re.search(r"流水|脉络|时间线", h):
        items = object_items("timeline", {}, [], ctx, lines)
        out = []
        for it in items:
            t = it.get("clock") or ctx.time_range or (line_time(it["lines"][0]) if it["lines"] else "")
            ev = it.get("title") or first_words(it["lines"][0]["text"], 15)
            out.append("- **%s** %s：%s" % (t, ev, it["lines"][-1]["text"]) if t else "- %s：%s" % (ev, it["lines"][-1]["text"]))
        return out
    return md_bullets(lines, 20)


def prompt_skeleton(system):
    """Headings the system prompt lays out, e.g. "- ## 1. 核心议题与讨论背景（...）"."""
    heads = []
    for raw in system.splitlines():
        m = re.match(r"^\s*-\s*(#{1,3})\s+(.+?)\s*$", raw)
        if m:
            text = re.sub(r"\s*[（(][^（()）]*[）)]\s*$", "", m.group(2)).strip()
            heads.append((len(m.group(1)), text))
    return heads


def build_markdown(key, tmpl_text, ctx, item):
    lines = item["lines"] if item.get("lines") is not None else ctx.lines
    if key == "changelog_entry":
        out = ["### %s (来自《%s》)" % (ctx.date, ctx.source_title or ctx.title())]
        out += ["- %s" % line_point(ln) for ln in lines[:8]]
        return "\n".join(out)
    if key == "requirements_md":
        out = []
        cur = ctx.cur_requirements
        if cur:
            out.append(cur)
        else:
            out.append("# 《%s》需求共识" % (ctx.project or ctx.title()))
        out.append("")
        out.append("## %s 《%s》" % (ctx.date, ctx.source_title or ctx.title()))
        out += md_bullets(lines, 20)
        return "\n".join(out)
    if key == "decisions_md":
        dec = select(lines, RE_DECIDE)
        cur = ctx.cur_decisions
        if not dec:
            return cur
        out = [cur] if cur else ["# 《%s》架构决议" % (ctx.project or ctx.title())]
        out.append("")
        out.append("## %s 《%s》" % (ctx.date, ctx.source_title or ctx.title()))
        out += ["- " + decision_text(ln) for ln in dec[:10]]
        return "\n".join(out)

    title = ctx.title()
    out = ["# %s" % title, ""]
    if ctx.time_range:
        out += ["> 时间范围：%s" % ctx.time_range, ""]
    # Headings named in the template value, e.g. "包含：一、全天工作脉络与讨论流水；二、..."
    heads = [(2, h.strip()) for h in re.findall(r"([一二三四五六七八九十]+、[^；;，,。）)\n]+)", tmpl_text or "")]
    if not heads:
        heads = [h for h in prompt_skeleton(ctx.system) if h[0] >= 2]
    if heads:
        for level, h in heads:
            body = section_body(h, ctx, lines)
            if not body:
                continue  # the prompts ask to leave out sections with nothing to say
            out += ["#" * level + " " + h, ""] + body + [""]
    else:
        # No layout given: one heading per stretch of talk, named after its first words.
        for g in split_groups(lines, 4):
            out += ["## " + first_words(g[0]["text"], 15), ""] + md_bullets(g, 12) + [""]
        todos = [ln for ln in select(lines, RE_ACTION) if not RE_QUESTION.search(ln["text"])]
        if todos:
            out += ["## 待办", ""] + md_todos(todos) + [""]
    if len(out) <= 2 and lines:
        out += md_bullets(lines, 20)
    return "\n".join(out).strip() + "\n"


# ---------------------------------------------------------------------------------------------
# Refine
# ---------------------------------------------------------------------------------------------

RE_SEG = re.compile(r"(\[\d+(?:\.\d+)?\]\s*\[[^\]\[]*\])(.*?)(\[\d+(?:\.\d+)?\])", re.S)
RE_SEG_START = re.compile(r"^\s*\[\d+(?:\.\d+)?\]\s*\[")
# stand-alone fillers (at the start or after a pause/punctuation, followed by one), and doubled phrases
FILLERS = re.compile(r"(?<![^\s，,。！？\]])(?:嗯+|呃+|啊+|um+|uh+)(?:[，,、]\s*|\s+|$)|那个那个|就是说就是说|然后然后", re.I)


def tidy(text):
    t = re.sub(r"\s+", " ", text).strip()
    # a pause (space) between CJK characters becomes a comma; none next to CJK punctuation
    t = re.sub(r"(?<=[\u3400-\u9fff])\s+(?=[\u3400-\u9fff])", "，", t)
    t = re.sub(r"\s*([，。！？、；：])\s*", r"\1", t)
    t = re.sub(r"(?<=[\u3400-\u9fff]),\s*", "，", t)
    t2 = FILLERS.sub("", t)
    t2 = re.sub(r"^[，,、\s]+", "", t2)
    t2 = re.sub(r"(?<=[\s\]])[，,、]\s*", "", t2)
    t2 = re.sub(r"([，,])\s*[，,]+", r"\1", t2).strip()
    if t2:
        t = t2
    # doubled words from stutter, e.g. "我我我们" -> "我们"
    t = re.sub(r"([\u3400-\u9fff])(?<![哈呵嘿嘻])\1{2,}", r"\1", t)
    if t and t[-1] not in END_PUNCT and t[-1] not in "，,、：:":
        t += "。" if CJK.search(t) else "."
    elif t and t[-1] in "，,、：:":
        t = t[:-1] + ("。" if CJK.search(t) else ".")
    return t


def is_refine(user):
    return bool(user and RE_SEG_START.match(user) and RE_SEG.search(user))


def refine(user):
    out = []
    pos = 0
    for m in RE_SEG.finditer(user):
        out.append(user[pos:m.start()].strip())
        out.append(m.group(1) + tidy(m.group(2)) + m.group(3))
        pos = m.end()
    out.append(user[pos:].strip())
    return "".join(out)


# ---------------------------------------------------------------------------------------------
# Request handling
# ---------------------------------------------------------------------------------------------

def msg_text(content):
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        return "\n".join(p.get("text", "") for p in content if isinstance(p, dict))
    return "" if content is None else str(content)


def build_reply(messages):
    system = "\n".join(msg_text(m.get("content")) for m in messages if isinstance(m, dict) and m.get("role") == "system")
    users = [msg_text(m.get("content")) for m in messages if isinstance(m, dict) and m.get("role") == "user"]
    user = users[-1] if users else ""
    if is_refine(user):
        return refine(user), "refine"
    tmpl = find_json_template(system)
    if tmpl is None and not system:
        tmpl = find_json_template(user) if re.search(r"JSON", user, re.I) else None
    if tmpl is not None:
        lines = extract_lines(user)
        ctx = Ctx(system, user, lines)
        obj = fill_value("", tmpl, ctx, {"lines": lines})
        return json.dumps(obj, ensure_ascii=False, indent=2), "json"
    return user, "echo"


def count_tokens(s):
    return len(CJK.findall(s or "")) + len(re.findall(r"[A-Za-z0-9]+", s or "")) + 1


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "llm-stub/1.0"
    model = DEFAULT_MODEL
    verbose = False

    def log_message(self, fmt, *args):
        if self.verbose:
            sys.stderr.write("[llm-stub] " + (fmt % args) + "\n")

    def _send_json(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _error(self, code, message, etype="invalid_request_error"):
        self._send_json(code, {"error": {"message": message, "type": etype, "code": code}})

    def _path(self):
        p = self.path.split("?", 1)[0].rstrip("/")
        return p[3:] if p.startswith("/v1") else p

    def _read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            parts = []
            while True:
                size = int(self.rfile.readline().strip().split(b";")[0] or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    break
                parts.append(self.rfile.read(size))
                self.rfile.readline()
            return b"".join(parts)
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n > 0 else b""

    def do_GET(self):
        p = self._path()
        if p in ("/models",):
            self._send_json(200, {"object": "list", "data": [
                {"id": self.model, "object": "model", "created": int(time.time()), "owned_by": "llm-stub"}]})
        elif p in ("", "/", "/health"):
            self._send_json(200, {"status": "ok", "model": self.model})
        else:
            self._error(404, "not found: " + self.path)

    def do_POST(self):
        p = self._path()
        body = self._read_body()
        if p != "/chat/completions":
            self._error(404, "not found: " + self.path)
            return
        try:
            req = json.loads(body.decode("utf-8") or "{}")
        except ValueError as e:
            self._error(400, "invalid JSON body: %s" % e)
            return
        messages = req.get("messages")
        if not isinstance(messages, list) or not messages:
            self._error(400, "'messages' must be a non-empty array")
            return
        content, kind = build_reply(messages)
        model = req.get("model") or self.model
        prompt_tokens = sum(count_tokens(msg_text(m.get("content"))) for m in messages if isinstance(m, dict))
        completion_tokens = count_tokens(content)
        cid = "chatcmpl-" + uuid.uuid4().hex[:24]
        created = int(time.time())
        if self.verbose:
            sys.stderr.write("[llm-stub] %s reply (%d chars, stream=%s)\n" % (kind, len(content), bool(req.get("stream"))))
        if req.get("stream") is True:
            self._stream(cid, created, model, content)
            return
        self._send_json(200, {
            "id": cid, "object": "chat.completion", "created": created, "model": model,
            "choices": [{"index": 0, "message": {"role": "assistant", "content": content}, "finish_reason": "stop"}],
            "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": completion_tokens,
                      "total_tokens": prompt_tokens + completion_tokens},
        })

    def _chunk(self, data):
        self.wfile.write(("%x\r\n" % len(data)).encode("ascii") + data + b"\r\n")
        self.wfile.flush()

    def _stream(self, cid, created, model, content):
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream; charset=utf-8")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Transfer-Encoding", "chunked")
        self.end_headers()

        def event(delta, finish=None):
            obj = {"id": cid, "object": "chat.completion.chunk", "created": created, "model": model,
                   "choices": [{"index": 0, "delta": delta, "finish_reason": finish}]}
            self._chunk(("data: " + json.dumps(obj, ensure_ascii=False) + "\n\n").encode("utf-8"))

        try:
            event({"role": "assistant", "content": ""})
            step = 24
            for i in range(0, len(content), step):
                event({"content": content[i:i + step]})
            event({}, "stop")
            self._chunk(b"data: [DONE]\n\n")
            self._chunk(b"")
        except (BrokenPipeError, ConnectionResetError):
            pass


def main(argv=None):
    ap = argparse.ArgumentParser(description="OpenAI-compatible LLM stand-in for ValneRo")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=11434)
    ap.add_argument("--model", default=DEFAULT_MODEL, help="model id listed by /v1/models")
    ap.add_argument("--verbose", action="store_true", help="log requests to stderr")
    args = ap.parse_args(argv)
    Handler.model = args.model
    Handler.verbose = args.verbose
    srv = ThreadingHTTPServer((args.host, args.port), Handler)
    srv.daemon_threads = True
    sys.stderr.write("llm stand-in on http://%s:%d/v1 (model %s)\n" % (args.host, args.port, args.model))
    sys.stderr.flush()
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        srv.server_close()


if __name__ == "__main__":
    main()
