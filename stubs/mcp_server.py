"""Stand-in for the shop's MCP server (the one that the AI connect JSON points at), for trying and
testing ShopManagerAi here. It answers the MCP initialize request (JSON-RPC 2.0 over HTTP POST) only
when the Authorization header equals the one that it was started with, and refuses otherwise.

Usage: python3 stubs/mcp_server.py PORT AUTHORIZATION   (PORT 0 takes a free port; it prints the port)"""
import http.server, json, sys

port, authorization = int(sys.argv[1]), sys.argv[2]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.headers.get("Authorization") != authorization:
            self.send_error(401)
            return
        try:
            request = json.loads(body)
        except ValueError:
            self.send_error(400)
            return
        if request.get("method") == "initialize":
            reply = {"jsonrpc": "2.0", "id": request.get("id"), "result": {
                "protocolVersion": request.get("params", {}).get("protocolVersion"), "capabilities": {},
                "serverInfo": {"name": "shopmanager-stand-in", "version": "0.1.0"}}}
        else:
            reply = {"jsonrpc": "2.0", "id": request.get("id"), "error": {"code": -32601, "message": "method not found"}}
        data = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
