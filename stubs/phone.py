#!/usr/bin/env python3
# Stand-in for the phone (a device with its own app): listens on 127.0.0.1 where the PC connects, requests video
# frames and saves them, sends head-tracking packets, and saves the MPEG-TS that ffmpeg pushes to port 7778.
import argparse
import os
import socket
import struct
import threading
import time


def accept(port):
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(1)
    return server


def read_exactly(connection, count):
    data = b""
    while len(data) < count:
        chunk = connection.recv(count - len(data))
        if not chunk:
            raise EOFError("the PC closed the connection")
        data += chunk
    return data


def video(server, frames, out):
    connection, _ = server.accept()
    for number in range(frames):
        connection.sendall(b"\x01")
        try:
            length = struct.unpack(">I", read_exactly(connection, 4))[0]
            payload = read_exactly(connection, length)
        except EOFError as error:
            print("video: %s" % error, flush=True)
            return
        if payload[:2] == b"\xff\xd8":
            name = os.path.join(out, "frame-%03d.jpg" % number)
            with open(name, "wb") as frame:
                frame.write(payload)
            print("video: %d bytes saved as %s" % (length, name), flush=True)
        else:
            with open(os.path.join(out, "video.ts"), "ab") as stream:
                stream.write(payload)
            print("video: %d bytes added to video.ts" % length, flush=True)
    connection.sendall(bytes([42]))
    connection.close()


def sensor(server, lines, version):
    connection, _ = server.accept()
    for line in lines:
        values = line.split()
        yaw, pitch, roll = (float(value) for value in values[:3])
        triggers, first, second = (int(value) for value in (values[3:] + ["0", "0", "0"])[:3])
        packet = bytearray(31 if version == 0 else 53)
        packet[0] = 0x21
        struct.pack_into("<fff", packet, 13, yaw, pitch, roll)
        if version == 0:
            struct.pack_into("bbb", packet, 28, first, second, 0)
        else:
            packet[2] = triggers
            struct.pack_into("bb", packet, 3, first, second)
        connection.sendall(packet)
        print("sensor: sent %s" % line, flush=True)
        time.sleep(1 / 60)
    stop = bytearray(31 if version == 0 else 53)
    stop[0] = 0x66
    connection.sendall(stop)
    connection.close()


def push(server, out):
    connection, _ = server.accept()
    with open(os.path.join(out, "push.ts"), "ab") as stream:
        while True:
            data = connection.recv(65536)
            if not data:
                break
            stream.write(data)
            stream.flush()
            print("push: %d bytes added to push.ts" % len(data), flush=True)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the phone")
    parser.add_argument("--video-port", type=int, default=7777)
    parser.add_argument("--sensor-port", type=int, default=5555)
    parser.add_argument("--push-port", type=int, default=7778)
    parser.add_argument("--frames", type=int, default=5, help="video frames to request")
    parser.add_argument("--out", default="received", help="folder for the frames, video.ts and push.ts")
    parser.add_argument("--sensor", help='file of "yaw pitch roll [triggers axis axis]" lines')
    parser.add_argument("--sensor-version", type=int, default=1)
    args = parser.parse_args()
    os.makedirs(args.out, exist_ok=True)
    lines = []
    if args.sensor:
        with open(args.sensor) as file:
            lines = [line.strip() for line in file if line.strip()]
    pushed = threading.Thread(target=push, args=(accept(args.push_port), args.out), daemon=True)
    workers = [threading.Thread(target=video, args=(accept(args.video_port), args.frames, args.out)),
               threading.Thread(target=sensor, args=(accept(args.sensor_port), lines, args.sensor_version))]
    print("phone: listening on 127.0.0.1 ports %d (video), %d (sensor), %d (push)"
          % (args.video_port, args.sensor_port, args.push_port), flush=True)
    pushed.start()
    for worker in workers:
        worker.start()
    for worker in workers:
        worker.join()
    print("phone: done", flush=True)


if __name__ == "__main__":
    main()
