#!/usr/bin/env python3
"""Stand-in for a mail server (a POP3 mailbox and an SMTP relay) for trying the POP3 link.

Listens on 127.0.0.1 only. POP3 serves the .eml files of --mailbox (sorted by name, one message
each; its uid is the file name) to the one account --user/--password; DELE removes the file at
QUIT. SMTP takes any message and writes it to --outbox as <n>.eml. No TLS, no SMTP AUTH.

  python3 pop3smtp.py --mailbox DIR --outbox DIR [--pop3-port 11110] [--smtp-port 11025]
                      [--user test] [--password secret]
"""
import argparse, os, socketserver, threading

ARGS = None


class Pop3Handler(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + "\r\n").encode("latin-1"))

    def handle(self):
        self.files = files = sorted(f for f in os.listdir(ARGS.mailbox) if f.endswith(".eml"))
        deleted, user, authed = set(), None, False
        self.send("+OK POP3 stand-in ready")
        while True:
            raw = self.rfile.readline()
            if not raw:
                return
            parts = raw.decode("latin-1").strip().split(" ")
            cmd, args = parts[0].upper(), parts[1:]
            if cmd == "QUIT":
                for i in deleted:
                    os.remove(os.path.join(ARGS.mailbox, files[i]))
                self.send("+OK bye")
                return
            if cmd == "USER":
                user = args[0] if args else None
                self.send("+OK")
            elif cmd == "PASS":
                authed = user == ARGS.user and " ".join(args) == ARGS.password
                self.send("+OK logged in" if authed else "-ERR invalid user or password")
            elif not authed:
                self.send("-ERR not logged in")
            elif cmd == "NOOP" or cmd == "RSET":
                if cmd == "RSET":
                    deleted.clear()
                self.send("+OK")
            elif cmd == "STAT":
                live = [i for i in range(len(files)) if i not in deleted]
                self.send("+OK %d %d" % (len(live), sum(self.size(i) for i in live)))
            elif cmd in ("LIST", "UIDL"):
                self.send("+OK")
                for i in range(len(files)):
                    if i not in deleted:
                        self.send("%d %s" % (i + 1, self.size(i) if cmd == "LIST" else files[i][:-4]))
                self.send(".")
            elif cmd in ("RETR", "TOP", "DELE"):
                i = int(args[0]) - 1 if args and args[0].isdigit() else -1
                if i < 0 or i >= len(files) or i in deleted:
                    self.send("-ERR no such message")
                elif cmd == "DELE":
                    deleted.add(i)
                    self.send("+OK deleted")
                else:
                    self.send("+OK")
                    with open(os.path.join(ARGS.mailbox, files[i]), "rb") as f:
                        lines = f.read().decode("latin-1").replace("\r\n", "\n").split("\n")
                    if lines and lines[-1] == "":
                        lines.pop()
                    if cmd == "TOP":
                        body = int(args[1]) if len(args) > 1 else 0
                        end = lines.index("") if "" in lines else len(lines)
                        lines = lines[:end + 1 + body]
                    for line in lines:
                        self.send("." + line if line.startswith(".") else line)
                    self.send(".")
            else:
                self.send("-ERR unknown command")

    def size(self, i):
        return os.path.getsize(os.path.join(ARGS.mailbox, self.files[i]))


class SmtpHandler(socketserver.StreamRequestHandler):
    count = 0
    lock = threading.Lock()

    def send(self, line):
        self.wfile.write((line + "\r\n").encode("latin-1"))

    def handle(self):
        self.send("220 localhost SMTP stand-in ready")
        while True:
            raw = self.rfile.readline()
            if not raw:
                return
            line = raw.decode("latin-1").rstrip("\r\n")
            cmd = line[:4].upper()
            if cmd == "EHLO":
                self.send("250-localhost")
                self.send("250 8BITMIME")
            elif cmd in ("HELO", "MAIL", "RCPT", "RSET", "NOOP"):
                self.send("250 OK")
            elif cmd == "DATA":
                self.send("354 end with <CRLF>.<CRLF>")
                data = []
                while True:
                    l = self.rfile.readline()
                    if not l or l.rstrip(b"\r\n") == b".":
                        break
                    data.append(l[1:] if l.startswith(b"..") else l)
                with SmtpHandler.lock:
                    SmtpHandler.count += 1
                    name = os.path.join(ARGS.outbox, "%d.eml" % SmtpHandler.count)
                with open(name, "wb") as f:
                    f.write(b"".join(data))
                self.send("250 OK queued")
            elif cmd == "QUIT":
                self.send("221 bye")
                return
            else:
                self.send("502 command not implemented")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global ARGS
    p = argparse.ArgumentParser()
    p.add_argument("--mailbox", required=True)
    p.add_argument("--outbox", required=True)
    p.add_argument("--pop3-port", type=int, default=11110)
    p.add_argument("--smtp-port", type=int, default=11025)
    p.add_argument("--user", default="test")
    p.add_argument("--password", default="secret")
    ARGS = p.parse_args()
    os.makedirs(ARGS.mailbox, exist_ok=True)
    os.makedirs(ARGS.outbox, exist_ok=True)
    pop3 = Server(("127.0.0.1", ARGS.pop3_port), Pop3Handler)
    smtp = Server(("127.0.0.1", ARGS.smtp_port), SmtpHandler)
    threading.Thread(target=smtp.serve_forever, daemon=True).start()
    print("POP3 on 127.0.0.1:%d, SMTP on 127.0.0.1:%d" % (ARGS.pop3_port, ARGS.smtp_port), flush=True)
    pop3.serve_forever()


if __name__ == "__main__":
    main()
