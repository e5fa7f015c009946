#!/usr/bin/env python3
"""Stand-in for the launcher's update server, which is not rebuilt here: lays out a folder the way
the launcher reads it, for python3's own web server to serve on this machine:

    python3 -m http.server 8378 --bind 127.0.0.1 --directory FOLDER
    (the launcher then takes --server http://127.0.0.1:8378)

Publish a game release, every file under GAME_DIR: blobs/<sha256>; releases/VERSION.json with
files {path: {size, sha256}}, exe and keep; channels/CHANNEL.json naming the version.
    python3 stubs/release.py FOLDER VERSION GAME_DIR [--channel early-access] [--exe ROS_Proto.exe] [--keep NAME ...]
Publish a launcher EXE: its blob, and channels/launcher.json with version, sha256 and size.
    python3 stubs/release.py FOLDER VERSION --launcher "ROS Launcher.exe"
"""
import argparse, hashlib, json, os

a = argparse.ArgumentParser()
a.add_argument('folder')
a.add_argument('version')
a.add_argument('game', nargs='?')
a.add_argument('--channel', default='early-access')
a.add_argument('--exe', default='ROS_Proto.exe')
a.add_argument('--keep', nargs='*', default=[])
a.add_argument('--launcher')
a = a.parse_args()


def blob(path):
    data = open(path, 'rb').read()
    sha = hashlib.sha256(data).hexdigest()
    write('blobs/' + sha, data)
    return {'size': len(data), 'sha256': sha}


def write(name, data):
    path = os.path.join(a.folder, name)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, 'wb') as f:
        f.write(data if isinstance(data, bytes) else json.dumps(data, indent=1).encode())


if a.launcher:
    write('channels/launcher.json', dict(blob(a.launcher), version=a.version))
else:
    files = {}
    for top, _, names in os.walk(a.game):
        for name in names:
            path = os.path.join(top, name)
            files[os.path.relpath(path, a.game).replace(os.sep, '/')] = blob(path)
    write('releases/%s.json' % a.version, {'files': files, 'exe': a.exe, 'keep': a.keep})
    write('channels/%s.json' % a.channel, {'version': a.version})
