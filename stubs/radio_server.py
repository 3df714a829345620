"""Stand-in for the radio server that LastFM.cs talks to (handshake, stream, control, adjust, now playing).
It streams the .mp3 files of FOLDER, in name order, round and round at 128 kbit/s, and reads artist,
track and album from each file's ID3v1 tag.
Usage: python3 stubs/radio_server.py --port PORT --user NAME --password PASS FOLDER"""
import argparse, base64, hashlib, os, re, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

RATE = 16000  # bytes a second at 128 kbit/s
CHUNK = RATE // 10


class Session:
    def __init__(self, tracks):
        self.tracks, self.index, self.offset, self.open = tracks, 0, 0, False
        self.loved, self.banned = [], []

    def track(self):
        return self.tracks[self.index]

    def next(self):
        self.index, self.offset = (self.index + 1) % len(self.tracks), 0


def load_tracks(folder):
    tracks = []
    for name in sorted(n for n in os.listdir(folder) if n.lower().endswith(".mp3")):
        data = open(os.path.join(folder, name), "rb").read()
        tag = data[-128:] if data[-128:-125] == b"TAG" else bytes(128)
        text = lambda a, b: tag[a:b].split(b"\0")[0].decode("latin-1").strip()
        tracks.append({"data": data, "track": text(3, 33), "artist": text(33, 63), "album": text(63, 93)})
    return tracks


class Handler(BaseHTTPRequestHandler):
    def answer(self, **fields):
        body = "".join("%s=%s\n" % item for item in fields.items()).encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        session = sessions.get(query.get("session") or url.path.strip("/"))
        host = self.headers.get("Host", "localhost").split(":")[0]
        if url.path == "/radio/handshake.php":
            if query.get("username") != args.user or query.get("passwordmd5", "").lower() != hashlib.md5(args.password.encode()).hexdigest():
                return self.answer(session="FAILED")
            key = base64.urlsafe_b64encode(secrets.token_bytes(16)).decode()
            sessions[key] = Session(tracks)
            self.answer(session=key, stream_url="http://%s:%d/%s" % (host, args.port, key), base_url=host, base_path="/radio")
        elif url.path == "/radio/control.php":
            command = query.get("command")
            if session is None or command not in ("skip", "love", "ban"):
                return self.answer(response="FAILED")
            with lock:
                if command == "love":
                    session.loved.append(session.track()["track"])
                if command == "ban":
                    session.banned.append(session.track()["track"])
                if command in ("skip", "ban"):
                    session.next()
            self.answer(response="OK")
        elif url.path == "/radio/adjust.php":
            station = re.fullmatch(r"lastfm://artist/(.+)/similarartists", query.get("url", ""))
            chosen = [t for t in tracks if station and t["artist"].lower() == station.group(1).lower()]
            if session is None or not chosen:
                return self.answer(response="FAILED", error="No such station")
            with lock:
                session.tracks, session.index, session.offset = chosen, 0, 0
            self.answer(response="OK", url=query["url"], stationname=chosen[0]["artist"] + " Radio")
        elif url.path == "/radio/np.php":
            if session is None or not session.open:
                return self.answer(streaming="false")
            track = session.track()
            self.answer(streaming="true", artist=track["artist"], track=track["track"], album=track["album"],
                        album_url="", trackduration=len(track["data"]) // RATE)
        elif session is not None:
            self.stream(session)
        else:
            self.send_error(403)

    def stream(self, session):
        self.send_response(200)
        self.end_headers()
        session.open, start, sent = True, time.monotonic(), 0
        try:
            while True:
                with lock:
                    data = session.track()["data"][session.offset:session.offset + CHUNK]
                    session.offset += len(data)
                    if session.offset >= len(session.track()["data"]):
                        session.next()
                self.wfile.write(data)
                sent += len(data)
                time.sleep(max(0, start + sent / RATE - time.monotonic()))
        except OSError:
            pass
        finally:
            session.open = False


parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--user", required=True)
parser.add_argument("--password", required=True)
parser.add_argument("folder")
args = parser.parse_args()
tracks, sessions, lock = load_tracks(args.folder), {}, threading.Lock()
ThreadingHTTPServer(("localhost", args.port), Handler).serve_forever()
