# Stand-in for the update server www.fenlalio.example, which these machines cannot reach.
# Serves the files of FOLDER as /VERSION/NAME on 127.0.0.1:PORT, with a Last-Modified header
# from each file's modification time, and 404 for a name it lacks. jvnotify reaches it through
# http_proxy=http://127.0.0.1:PORT, so the request line holds the absolute URL.
# Usage: python3 update_server.py FOLDER PORT [BYTES_PER_SECOND]
# BYTES_PER_SECOND stands for a slow internet link, so that a download lasts long enough to be seen.
import email.utils
import http.server
import os
import sys
import time
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        file = os.path.join(sys.argv[1], path.lstrip("/"))
        if not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Last-Modified", email.utils.formatdate(os.path.getmtime(file), usegmt=True))
        self.end_headers()
        step = max(1, RATE // 10) if RATE else max(1, len(data))
        try:
            for i in range(0, len(data), step):
                self.wfile.write(data[i:i + step])
                if RATE: time.sleep(0.1)
        except (BrokenPipeError, ConnectionResetError):
            pass  # jvnotify's date check reads the headers and closes


RATE = int(sys.argv[3]) if len(sys.argv) > 3 else 0
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
