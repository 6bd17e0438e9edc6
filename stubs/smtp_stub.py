#!/usr/bin/env python3
"""STAND-IN for an outside mail server (the SMTP host of Drasatro.EmailSenders.EmailSender).

Listens on 127.0.0.1:587 and speaks EHLO/HELO, STARTTLS, AUTH LOGIN and PLAIN (any credentials
are accepted), MAIL, RCPT, DATA, RSET, NOOP and QUIT. Each message it receives is written as one
file into the mailbox folder. TLS 1.0 is allowed, since Mono's SmtpClient speaks nothing newer.

usage: smtp_stub.py MAILBOX_DIR CERT_PEM KEY_PEM [PORT]
"""
import base64
import os
import socketserver
import ssl
import sys
import time

MAILBOX, CERT, KEY = sys.argv[1:4]
PORT = int(sys.argv[4]) if len(sys.argv) > 4 else 587

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(CERT, KEY)


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def read(self):
        line = self.rfile.readline()
        if not line:
            raise ConnectionError("client closed")
        return line.decode("utf-8", "replace").rstrip("\r\n")

    def starttls(self):
        self.connection = self.request = context.wrap_socket(self.request, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tls = True

    def auth(self, args):
        mechanism = args[0].upper() if args else ""
        if mechanism == "LOGIN":
            if len(args) < 2:
                self.reply("334 " + base64.b64encode(b"Username:").decode())
                self.read()
            self.reply("334 " + base64.b64encode(b"Password:").decode())
            self.read()
        elif mechanism == "PLAIN":
            if len(args) < 2:
                self.reply("334 ")
                self.read()
        else:
            return self.reply("504 Unrecognized authentication type")
        self.reply("235 Authentication successful")

    def data(self, sender, recipients):
        self.reply("354 End data with <CR><LF>.<CR><LF>")
        lines = []
        while True:
            line = self.read()
            if line == ".":
                break
            lines.append(line[1:] if line.startswith(".") else line)
        name = "%d-%d.eml" % (time.time_ns(), os.getpid())
        temporary = os.path.join(MAILBOX, "." + name)
        with open(temporary, "w", encoding="utf-8") as f:
            f.write("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (sender, ", ".join(recipients)))
            f.write("\r\n".join(lines) + "\r\n")
        os.rename(temporary, os.path.join(MAILBOX, name))
        self.reply("250 OK: queued as " + name)

    def handle(self):
        self.tls = False
        sender, recipients = None, []
        self.reply("220 localhost ESMTP stand-in")
        try:
            while True:
                words = self.read().split()
                verb, args = (words[0].upper(), words[1:]) if words else ("", [])
                if verb == "EHLO":
                    extensions = ["AUTH LOGIN PLAIN"] + ([] if self.tls else ["STARTTLS"])
                    self.wfile.write(b"250-localhost\r\n")
                    for extension in extensions[:-1]:
                        self.wfile.write(("250-" + extension + "\r\n").encode())
                    self.reply("250 " + extensions[-1])
                elif verb == "HELO":
                    self.reply("250 localhost")
                elif verb == "STARTTLS" and not self.tls:
                    self.reply("220 Ready to start TLS")
                    self.starttls()
                elif verb == "AUTH":
                    self.auth(args)
                elif verb == "MAIL":
                    sender, recipients = " ".join(args)[5:], []
                    self.reply("250 OK")
                elif verb == "RCPT":
                    recipients.append(" ".join(args)[3:])
                    self.reply("250 OK")
                elif verb == "DATA":
                    if sender is None or not recipients:
                        self.reply("503 Need MAIL and RCPT first")
                    else:
                        self.data(sender, recipients)
                        sender, recipients = None, []
                elif verb == "RSET":
                    sender, recipients = None, []
                    self.reply("250 OK")
                elif verb == "NOOP":
                    self.reply("250 OK")
                elif verb == "QUIT":
                    self.reply("221 Bye")
                    return
                else:
                    self.reply("502 Command not implemented")
        except (ConnectionError, ssl.SSLError, OSError) as error:
            print("session ended:", error, file=sys.stderr, flush=True)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    os.makedirs(MAILBOX, exist_ok=True)
    with Server(("127.0.0.1", PORT), Session) as server:
        print("SMTP stand-in on 127.0.0.1:%d, mailbox %s" % (PORT, MAILBOX), flush=True)
        server.serve_forever()
