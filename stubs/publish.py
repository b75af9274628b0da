#!/usr/bin/env python3
# Stand-in for the update server's publishing side: writes FOLDER/manifest.txt from the files
# under FOLDER/files, in the form that Launcher.Parse reads. Serve FOLDER with
#   python3 -m http.server PORT --bind 127.0.0.1 --directory FOLDER
# Usage: publish.py FOLDER BUILD [LAUNCHER_BUILD]
import hashlib, os, sys

def sha(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()

folder, build = sys.argv[1], sys.argv[2]
lines = ["build " + build]
setup = os.path.join(folder, "GoldAndSilkSetup.exe")
if len(sys.argv) > 3 and os.path.isfile(setup):
    lines.append("launcher %s %s %d" % (sys.argv[3], sha(setup), os.path.getsize(setup)))
files = os.path.join(folder, "files")
for top, dirs, names in os.walk(files):
    for name in sorted(names):
        path = os.path.join(top, name)
        rel = os.path.relpath(path, files).replace(os.sep, "/")
        lines.append("%s %d %s" % (sha(path), os.path.getsize(path), rel))
with open(os.path.join(folder, "manifest.txt"), "w", encoding="utf-8", newline="\n") as f:
    f.write("\n".join(lines) + "\n")
