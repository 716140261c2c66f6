#!/usr/bin/env python3
"""Stand-in for the relay server of 网络棋战 (NetSession's relay mode, setting NetServer).

One JSON object per line over TCP. A client's first line is {"t":"room","op":"create"|"join"|"watch",...}:
create answers {"ok":true,"code":"123456"} and later {"paired":true} when the guest arrives; join and
watch answer {"ok":true} or {"ok":false,"error":why}. Player lines go to the other player and the watchers with
"from":"host"|"guest"; watcher chat goes to everyone with "from":"watcher" and the watcher's name;
a watcher's arrival or "resync" sends {"t":"sync_req","to":id} to the host, whose {"t":"sync","to":id}
goes back to that watcher alone. Ping is answered here; a player leaving ends the room.

Usage: python3 relay.py PORT   (listens on 127.0.0.1 only)
"""
import asyncio
import json
import random
import sys

ROOM_MINUTES = 30
rooms = {}


class Client:
    def __init__(self, writer, role, name):
        self.writer, self.role, self.name = writer, role, name

    def send(self, msg):
        if not self.writer.is_closing():
            self.writer.write((json.dumps(msg, ensure_ascii=False) + "\n").encode())

    def close(self):
        self.writer.close()


class Room:
    def __init__(self, code, host):
        self.code, self.host, self.guest = code, host, None
        self.watchers = {}
        self.pending = set()        # watchers still waiting for the host's sync
        self.next_id = 1

    def everyone(self):
        return [c for c in (self.host, self.guest, *self.watchers.values()) if c]

    def ask_sync(self, wid):
        self.pending.add(wid)
        self.host.send({"t": "sync_req", "to": wid})

    def watcher_list(self, **change):
        msg = {"t": "watchers", "names": [w.name for w in self.watchers.values()], **change}
        for c in self.everyone():
            c.send(msg)

    def end(self, leaver):
        rooms.pop(self.code, None)
        for c in self.everyone():
            if c is not leaver:
                c.send({"t": "bye"})
                c.close()


def parse(line):
    try:
        msg = json.loads(line)
    except ValueError:
        return None
    return msg if isinstance(msg, dict) else None


def expire(room):
    if rooms.get(room.code) is room and room.guest is None:
        room.host.send({"paired": False})
        room.end(None)


async def handle(reader, writer):
    room = client = None
    wid = 0
    try:
        hello = parse(await reader.readline())
        if not hello or hello.get("t") != "room":
            return
        op, name = hello.get("op"), str(hello.get("name") or "")
        if op == "create":
            code = f"{random.randrange(1_000_000):06d}"
            while code in rooms:
                code = f"{random.randrange(1_000_000):06d}"
            client = Client(writer, "host", name)
            room = rooms[code] = Room(code, client)
            client.send({"ok": True, "code": code})
            asyncio.get_running_loop().call_later(ROOM_MINUTES * 60, expire, room)
        elif op in ("join", "watch"):
            found = rooms.get(str(hello.get("code") or ""))
            # A room takes one guest; watching starts once both players are in.
            if not found or (found.guest is None) != (op == "join"):
                why = ("没有这个房间，请核对房间号" if not found
                       else "房间里已经有对手了" if op == "join" else "对手还没进房间，暂时不能观战")
                Client(writer, "", "").send({"ok": False, "error": why})
                return
            room = found
            if op == "join":
                client = room.guest = Client(writer, "guest", name)
                client.send({"ok": True})
                room.host.send({"paired": True})
            else:
                client = Client(writer, "watcher", name)
                client.send({"ok": True})
                wid, room.next_id = room.next_id, room.next_id + 1
                room.watchers[wid] = client
                room.watcher_list(joined=name)
                room.ask_sync(wid)
        else:
            return

        while line := await reader.readline():
            msg = parse(line)
            if msg is None:
                continue
            t = msg.get("t")
            if t == "ping":
                client.send({"t": "pong"})
                continue
            if t == "pong":
                continue
            if t == "bye":
                break
            if client.role == "watcher":
                if t == "chat":
                    msg.update({"from": "watcher", "name": client.name})
                    for c in room.everyone():
                        if c is not client:
                            c.send(msg)
                elif t == "resync":
                    room.ask_sync(wid)
                continue
            msg["from"] = client.role
            if t == "sync":
                target = room.watchers.get(msg.get("to"))
                if client is room.host and target:
                    room.pending.discard(msg.get("to"))
                    target.send(msg)
                continue
            for c in room.everyone():
                if c is not client:
                    c.send(msg)
            # A sync request made while the host was still in the lobby went unanswered; the game
            # has started once a player is ready, so ask again.
            if t == "start_ready":
                for w in list(room.pending):
                    room.ask_sync(w)
    except (ConnectionError, asyncio.LimitOverrunError, ValueError):
        pass
    finally:
        if client and room:
            if client.role == "watcher":
                room.watchers.pop(wid, None)
                room.pending.discard(wid)
                room.watcher_list(left=client.name)
            elif rooms.get(room.code) is room:
                room.end(client)
        writer.close()


async def main(port):
    server = await asyncio.start_server(handle, "127.0.0.1", port, limit=1 << 20)
    async with server:
        await server.serve_forever()


if __name__ == "__main__":
    asyncio.run(main(int(sys.argv[1])))
