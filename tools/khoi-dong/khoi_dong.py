"""The assistant's launcher, run by the window: `test` checks the AI connection against the shop's
MCP server, `start --ui-origin ORIGIN` starts the engine. Each prints one JSON object on stdout."""
import http.server, json, os, socket, subprocess, sys, time, urllib.error, urllib.request

# Every address here is on this machine, so no proxy is asked.
opener = urllib.request.build_opener(urllib.request.ProxyHandler({}))


def test():
    """Sends an MCP initialize request (JSON-RPC 2.0 over HTTP POST) with the shop's Authorization."""
    body = json.dumps({"jsonrpc": "2.0", "id": 1, "method": "initialize", "params": {
        "protocolVersion": "2025-03-26", "capabilities": {}, "clientInfo": {"name": "ShopManagerAi", "version": "0.1.0"}}}).encode()
    request = urllib.request.Request(os.environ["SM_MCP_URL"], body, {
        "Content-Type": "application/json", "Accept": "application/json, text/event-stream", "Authorization": os.environ["SM_MCP_AUTH"]})
    try:
        with opener.open(request, timeout=15) as response:
            text = response.read().decode("utf-8")
    except urllib.error.HTTPError as error:
        return {"ok": False, "error": "refused", "status": error.code}
    except OSError:
        return {"ok": False, "error": "unreachable"}
    # A server may answer as an event stream, whose data line holds the reply.
    lines = [line[5:] for line in text.splitlines() if line.startswith("data:")]
    try:
        reply = json.loads(lines[0] if lines else text)
    except ValueError:
        return {"ok": False, "error": "invalid_reply"}
    if not isinstance(reply, dict) or "result" not in reply:
        return {"ok": False, "error": "refused"}
    return {"ok": True, "server": reply["result"].get("serverInfo", {})}


def start(origin):
    """Starts the engine as a process of its own on a free port and waits until it answers."""
    with socket.socket() as probe:
        probe.bind(("127.0.0.1", 0))
        port = probe.getsockname()[1]
    # The engine gets none of this launcher's output streams: the window reads them to the end.
    engine = subprocess.Popen([sys.executable, "-s", os.path.abspath(__file__), "engine", origin, str(port)],
                              stdin=subprocess.PIPE, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, start_new_session=True)
    engine.stdin.write(b"start\n")
    engine.stdin.close()
    url = "http://127.0.0.1:%d" % port
    for _ in range(200):
        try:
            with opener.open(url + "/health", timeout=1) as response:
                if json.load(response).get("ok"):
                    return {"ok": True, "pid": engine.pid, "url": url}
        except (OSError, ValueError):
            pass
        if engine.poll() is not None:
            break
        time.sleep(0.1)
    engine.kill()
    return {"ok": False, "error": "engine_not_ready"}


def engine(origin, port):
    """The engine: answers GET /health on 127.0.0.1 for the UI's origin until it is ended."""
    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path != "/health":
                self.send_error(404)
                return
            body = b'{"ok": true}'
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(body)))
            self.send_header("Access-Control-Allow-Origin", origin)
            self.send_header("Vary", "Origin")
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, *args):
            pass
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    # Only the window starts the launcher: it sets the gate and writes "start" first.
    if os.environ.get("SM_LAUNCHER_GATE") != "1" or sys.stdin.readline().strip() != "start":
        sys.exit(2)
    command = sys.argv[1:]
    if command == ["test"]:
        print(json.dumps(test()))
    elif len(command) == 3 and command[:2] == ["start", "--ui-origin"]:
        print(json.dumps(start(command[2])))
    elif len(command) == 3 and command[0] == "engine":
        engine(command[1], int(command[2]))
    else:
        sys.exit(2)
