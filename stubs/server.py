#!/usr/bin/env python3
"""Stand-in for the CloudMonitor server, for trying the player on this machine.

A plain HTTP server on 127.0.0.1 (port 8080, or the first argument) with the endpoints that the
player's services call. The monitors and their state stand in monitors.json beside this file,
which is read anew on each request, so a monitor can be changed while the player runs. A command
and a reload are handed out once and then cleared from the file; heartbeats are printed."""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

MONITORS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "monitors.json")


def load():
    with open(MONITORS, encoding="utf-8") as f:
        return json.load(f)


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body, kind="application/json"):
        data = (body if kind == "text/html" else json.dumps(body)).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        _, section, *rest = self.path.split("?")[0].split("/")
        name = unquote(rest[-1]) if rest else ""
        monitors = load()
        monitor = monitors.get(name)
        if section == "player":
            if monitor is None:
                return self.answer(404, "<h1>Monitor sconosciuto</h1>", "text/html")
            return self.answer(200, f"<h1>Monitor {name}</h1><p>Stato: {monitor['status']}</p>", "text/html")
        if rest[:1] == ["check"]:
            return self.answer(200, {"isValid": monitor is not None,
                                     "message": "" if monitor else "Codice monitor sconosciuto."})
        if rest[:1] == ["status"]:
            if monitor is None:
                return self.answer(200, {"ok": False})
            self.answer(200, {"ok": True, **monitor})
            if monitor.get("command") or monitor.get("reload"):
                monitor.update(command="", reload=False)
                with open(MONITORS, "w", encoding="utf-8") as f:
                    json.dump(monitors, f, indent=2)
            return
        self.answer(404, {"ok": False})

    def do_POST(self):
        payload = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if self.path != "/api/heartbeat":
            return self.answer(404, {"ok": False})
        print("heartbeat", json.dumps(payload), flush=True)
        known = payload.get("MonitorCode") in load()
        self.answer(200 if known else 404, {"ok": known})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    print(f"CloudMonitor server stand-in on http://127.0.0.1:{port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
