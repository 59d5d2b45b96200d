#!/usr/bin/env python3
"""Stand-in internet radio station (SHOUTcast/Icecast-style ICY stream) for trying the
player's net radio without the internet.

    python3 stubs/radio/station.py AUDIOFILE [--port 8010] [--name NAME]

Serves AUDIOFILE's bytes in an endless loop at http://127.0.0.1:PORT/ to each client on its
own thread. A client that sends "Icy-MetaData: 1" gets "icy-metaint: 8192" and, after every
8192 audio bytes, an ICY metadata block; its StreamTitle is "<file stem> - loop N" and is
sent when it changes (an empty block otherwise). Ctrl-C stops it.
"""
import argparse
import http.server
import pathlib
import time

METAINT = 8192
TYPES = {".mp3": "audio/mpeg", ".wav": "audio/wav"}


def metablock(text):
    data = text.encode("utf-8")
    n = -(-len(data) // 16)
    return bytes([n]) + data.ljust(16 * n, b"\0")


def audio(path):
    """Endless (loop number, bytes) pieces of the file, starting again at its end."""
    loop = 0
    while True:
        loop += 1
        with open(path, "rb") as f:
            while chunk := f.read(METAINT):
                yield loop, chunk


class Station(http.server.BaseHTTPRequestHandler):
    path_ = name = None

    def do_GET(self):
        meta = self.headers.get("Icy-MetaData", "").strip() == "1"
        self.send_response(200)
        self.send_header("Content-Type", TYPES.get(self.path_.suffix.lower(), "application/octet-stream"))
        self.send_header("icy-name", self.name)
        if meta:
            self.send_header("icy-metaint", str(METAINT))
        self.end_headers()
        buf, last = b"", None
        try:
            for loop, chunk in audio(self.path_):
                buf += chunk
                while len(buf) >= METAINT:
                    out, buf = buf[:METAINT], buf[METAINT:]
                    if meta:
                        title = f"StreamTitle='{self.path_.stem} - loop {loop}';"
                        out += metablock(title if title != last else "")
                        last = title
                    self.wfile.write(out)
                    time.sleep(0.05)
        except (BrokenPipeError, ConnectionResetError):
            pass


def main():
    p = argparse.ArgumentParser(description="Stand-in internet radio station (ICY stream).")
    p.add_argument("audiofile")
    p.add_argument("--port", type=int, default=8010)
    p.add_argument("--name", help="icy-name (default: the file's stem)")
    a = p.parse_args()
    path = pathlib.Path(a.audiofile)
    if not path.is_file() or path.stat().st_size == 0:
        p.error(f"{path} is not a non-empty file")
    Station.path_, Station.name = path, a.name or path.stem
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), Station)
    print(f"Streaming {path} as '{Station.name}' at http://127.0.0.1:{server.server_address[1]}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        print("Stopped.")
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
