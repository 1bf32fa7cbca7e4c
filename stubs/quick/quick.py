"""STAND-IN for the on-device translator (quick/quick.py beside the app, with its model in quick/model).

No translation model can be had on the test machines, so this speaks QuickSidecar's line protocol and
nothing more: a first line with a "ready" key, then one {"id", "ar"} line for each {"id", "text"} line
read, id an integer and ar a string, after DRATAFEN_FAKE_SERVER_MS milliseconds when that is set.
The answer is no translation but is written in Arabic letters only, so the engine takes it as an
on-device answer: each Latin letter of the text becomes one Arabic letter by the fixed table below,
and digits, spaces and punctuation stay as they are. Each text thus gets its own answer.
Usage: python quick.py MODEL_DIR
"""
import json
import os
import sys
import time

# One Arabic letter for each Latin letter, the same for a capital and a small one.
LETTERS = dict(zip("abcdefghijklmnopqrstuvwxyz", "ابسدعفجهيذكلمنوطقرصتؤظخشىز"))
TABLE = str.maketrans({**LETTERS, **{k.upper(): v for k, v in LETTERS.items()}})


def main():
    # QuickSidecar writes and reads UTF-8 whatever the machine's locale.
    sys.stdin.reconfigure(encoding="utf-8")
    sys.stdout.reconfigure(encoding="utf-8")
    model = sys.argv[1] if len(sys.argv) > 1 else ""
    delay = int(os.environ.get("DRATAFEN_FAKE_SERVER_MS") or 0) / 1000.0
    print(json.dumps({"ready": True, "model": os.path.basename(model.rstrip("/\\")), "stand_in": True}), flush=True)
    for line in sys.stdin:
        try:
            req = json.loads(line)
            rid, text = int(req["id"]), str(req["text"])
        except (ValueError, KeyError, TypeError):
            continue
        if delay:
            time.sleep(delay)
        print(json.dumps({"id": rid, "ar": text.translate(TABLE)}, ensure_ascii=False), flush=True)


if __name__ == "__main__":
    main()
