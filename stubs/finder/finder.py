#!/usr/bin/env python3
"""Stand-in for the IncubatorFinder Windows service that BioUpdate polls.

Listens on 127.0.0.1:13013 and answers "Refresh" with the devices of a list file: one device a
line, name, second field and address separated by tabs. The file is read again on every request;
an empty file gives "NONE". Each line is sent ending in "\n".

    python3 stubs/finder/finder.py devices.txt
"""
import socket
import sys
import threading


def answer(conn, list_path):
    with conn:
        conn.settimeout(5)
        try:
            request = conn.recv(256).decode("ascii", "replace")
        except OSError:
            return
        if request.strip() != "Refresh":
            return
        try:
            with open(list_path, encoding="utf-8") as f:
                lines = [l.rstrip("\r\n") for l in f if l.strip()]
        except OSError:
            lines = []
        reply = "".join(l + "\n" for l in lines) if lines else "NONE"
        conn.sendall(reply.encode("ascii"))


def main():
    list_path = sys.argv[1]
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", 13013))
    server.listen(8)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=answer, args=(conn, list_path), daemon=True).start()


if __name__ == "__main__":
    main()
