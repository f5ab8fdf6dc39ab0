#!/usr/bin/env python3
"""Stand-in for the OpenAI-compatible chat services (DeepSeek, OpenAI, Qwen ...), for trying
地图J翻译器 on a machine that cannot reach them. Not a model: it answers
POST /v1/chat/completions with the four sections 【触发时机】【做了什么】【数值与公式】【备注】
filled from the 中文伪触发器 it was sent (lines under 【事件】/【条件】/【动作】 and the numbers).
A request without "Authorization: Bearer <key>" gets 401 and an OpenAI-style error body.

    python3 stubs/chat_server.py --port 8808 --key test-key
    # in the program: 服务 = 自定义, 接口地址 = http://127.0.0.1:8808/v1, key = test-key
"""
import argparse, json, re, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NUM = re.compile(r"(?<![\w#'$])-?\d+(?:\.\d+)?(?![\w'])")


def sections(text):
    """【名】 heading -> the lines under it (until the next 【…】 heading)."""
    out, cur = {}, None
    for line in text.splitlines():
        m = re.match(r"^【(.+?)】(.*)$", line.strip())
        if m:
            cur = m.group(1)
            out[cur] = [m.group(2).strip()] if m.group(2).strip() else []
        elif cur is not None and line.strip():
            out[cur].append(line.strip())
    return out


def answer(user, model):
    s = sections(user)
    if "事件" not in s and "动作" not in s:          # e.g. 测试连接
        return "OK（本地替身 %s，收到 %d 字）" % (model, len(user))
    name = (s.get("触发器") or ["（未命名）"])[0]
    evs = s.get("事件") or ["（没有事件）"]
    acts = [a for a in s.get("动作", []) if a != "（无）"]
    conds = [c for c in s.get("条件", []) if c != "（无）"]
    nums = []
    for line in conds + acts:
        for n in NUM.findall(line):
            if n not in nums:
                nums.append(n)
    out = ["【触发时机】", "当「" + "」或「".join(evs) + "」时触发" +
           ("，且满足：" + "；".join(conds) if conds else "，没有额外条件") + "。", "",
           "【做了什么】"]
    out += ["%d. %s" % (i + 1, a) for i, a in enumerate(acts[:8])] or ["（动作为空）"]
    if len(acts) > 8:
        out.append("……另有 %d 条动作" % (len(acts) - 8))
    out += ["", "【数值与公式】"]
    if nums:
        out.append("出现的数值：" + "、".join(nums[:12]))
        out += ["- " + l for l in (conds + acts) if NUM.search(l)][:6]
    else:
        out.append("没有写死的数值。")
    out += ["", "【备注】", "这是本地替身服务（%s）按收到的 %s 拼出的说明，不是真正的模型回答；"
            "共 %d 个事件、%d 条条件、%d 条动作。" % (model, name, len(evs), len(conds), len(acts))]
    return "\n".join(out)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    key = None
    count = 0

    def send_json(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, code, msg, kind="invalid_request_error"):
        self.send_json(code, {"error": {"message": msg, "type": kind}})

    def do_GET(self):
        self.error(404, "stub only answers POST /v1/chat/completions")

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.rstrip("/") != "/v1/chat/completions":
            return self.error(404, "Unknown path %s" % self.path)
        if self.key and self.headers.get("Authorization", "") != "Bearer " + self.key:
            return self.error(401, "Incorrect API key provided (stub expects the key it was started with)")
        try:
            req = json.loads(raw.decode("utf-8"))
            user = [m for m in req["messages"] if m.get("role") == "user"][-1]["content"]
        except (ValueError, KeyError, IndexError, TypeError) as e:
            return self.error(400, "Bad request body: %s" % e)
        model = req.get("model") or "stub-model"
        Handler.count += 1
        text = answer(user, model)
        self.send_json(200, {
            "id": "chatcmpl-stub-%d" % Handler.count, "object": "chat.completion",
            "created": int(time.time()), "model": model,
            "choices": [{"index": 0, "finish_reason": "stop",
                         "message": {"role": "assistant", "content": text}}],
            "usage": {"prompt_tokens": len(raw) // 3, "completion_tokens": len(text), "total_tokens": len(raw) // 3 + len(text)}})


if __name__ == "__main__":
    ap = argparse.ArgumentParser(description="OpenAI-compatible chat stand-in")
    ap.add_argument("--port", type=int, default=8808)
    ap.add_argument("--key", default="", help="required Bearer key (empty = no check)")
    a = ap.parse_args()
    Handler.key = a.key
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("chat stub on http://127.0.0.1:%d/v1 (key %s)" % (a.port, a.key or "not checked"), file=sys.stderr)
    srv.serve_forever()
