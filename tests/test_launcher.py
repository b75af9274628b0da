# Runs the built launcher under mono against stubs/publish.py served by python3 -m http.server.
import hashlib, os, shutil, socket, subprocess, sys, tempfile, time, unittest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, "src", "bin", "Release", "net48", "GoldAndSilkSetup.exe")
FILES = {"GoldAndSilk.exe": b"", "data/level 1.dat": b"level one", "readme.txt": b"hello"}


class LauncherTest(unittest.TestCase):
    def setUp(self):
        self.tmp = tempfile.mkdtemp()
        self.addCleanup(shutil.rmtree, self.tmp)
        self.srv = os.path.join(self.tmp, "srv")
        self.game = os.path.join(self.tmp, "inst", "game")
        self.server = None
        self.addCleanup(self.stop)

    def publish(self, files, build):
        shutil.rmtree(self.srv, ignore_errors=True)
        for rel, data in files.items():
            self.write(os.path.join(self.srv, "files", rel), data)
        subprocess.run([sys.executable, os.path.join(ROOT, "stubs", "publish.py"), self.srv, str(build)], check=True)
        if self.server is None:
            with socket.socket() as s:
                s.bind(("127.0.0.1", 0))
                self.port = s.getsockname()[1]
            self.server = subprocess.Popen([sys.executable, "-m", "http.server", str(self.port), "--bind", "127.0.0.1",
                                            "--directory", self.srv], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
            for _ in range(100):
                try:
                    socket.create_connection(("127.0.0.1", self.port)).close()
                    break
                except OSError:
                    time.sleep(0.05)

    def stop(self):
        if self.server:
            self.server.terminate()
            self.server.wait()
            self.server = None

    def write(self, path, data):
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "wb") as f:
            f.write(data)

    def read(self, rel):
        with open(os.path.join(self.game, rel), "rb") as f:
            return f.read()

    def run_launcher(self, *args, lang="en_US.UTF-8", code=0):
        port = self.port if self.server else 1
        r = subprocess.run(["mono", EXE, "--base=http://127.0.0.1:%d/" % port, "--dir=" + os.path.dirname(self.game)] + list(args),
                           env=dict(os.environ, LANG=lang, LC_ALL=lang), stdin=subprocess.DEVNULL,
                           stdout=subprocess.PIPE, stderr=subprocess.STDOUT, timeout=120)
        out = r.stdout.decode("utf-8", "replace")
        self.assertEqual(r.returncode, code, out)
        return out

    def test_first_install(self):
        self.publish(FILES, 1)
        out = self.run_launcher()
        self.assertIn("Downloading the game", out)
        for rel, data in FILES.items():
            self.assertEqual(self.read(rel), data)
        self.assertTrue(os.path.isfile(os.path.join(self.game, ".gs_manifest")))
        self.assertIn(os.path.join(self.game, "GoldAndSilk.exe"), out.split("Starting the game")[1])

    def test_update_fetches_changes_and_removes_dropped_files(self):
        self.publish(FILES, 1)
        self.run_launcher()
        self.write(os.path.join(self.game, "save.dat"), b"my save")
        files = dict(FILES, **{"data/level 1.dat": b"level ONE, longer"})
        del files["readme.txt"]
        self.publish(files, 2)
        self.assertIn("downloading 1 changed files", self.run_launcher())
        self.assertEqual(self.read("data/level 1.dat"), b"level ONE, longer")
        self.assertFalse(os.path.exists(os.path.join(self.game, "readme.txt")))
        self.assertEqual(self.read("save.dat"), b"my save")
        self.assertIn("Up to date (version 2)", self.run_launcher())

    def test_verify_repairs_same_size_change(self):
        self.publish(FILES, 1)
        self.run_launcher()
        self.write(os.path.join(self.game, "readme.txt"), b"HELLO")
        self.assertIn("Up to date", self.run_launcher())
        self.assertEqual(self.read("readme.txt"), b"HELLO")
        self.assertIn("downloading 1 changed files", self.run_launcher("--verify"))
        self.assertEqual(self.read("readme.txt"), b"hello")

    def test_offline_and_bad_list(self):
        self.assertIn("Could not download the game", self.run_launcher(code=1))
        self.publish(FILES, 1)
        self.run_launcher()
        man = os.path.join(self.srv, "manifest.txt")
        with open(man) as f:
            lines = f.read().splitlines()
        for bad in (lines[1:2], lines[:1]):   # a file line without a build line; a build line without files
            with self.subTest(bad=bad):
                self.write(man, "\n".join(bad).encode())
                out = self.run_launcher()
                self.assertIn("The server list is empty", out)
                self.assertIn("Offline: starting the installed version", out)
                self.assertEqual(self.read("readme.txt"), b"hello")
                self.assertEqual(self.read("data/level 1.dat"), b"level one")
        self.stop()
        out = self.run_launcher()
        self.assertIn("Could not check for updates", out)
        self.assertIn("Offline: starting the installed version", out)

    def test_corrupt_download_keeps_installed_files(self):
        self.publish(FILES, 1)
        self.run_launcher()
        record = self.read(".gs_manifest")
        self.publish(dict(FILES, **{"readme.txt": b"hi v2"}), 2)
        self.write(os.path.join(self.srv, "files", "readme.txt"), b"HI V2")
        self.assertIn("file is corrupted", self.run_launcher(code=1))
        self.assertEqual(self.read("readme.txt"), b"hello")
        self.assertEqual(self.read(".gs_manifest"), record)

    def test_list_rules_skip_unsafe_and_malformed_lines(self):
        self.publish(FILES, 1)
        self.write(os.path.join(self.srv, "evil.txt"), b"evil")
        h = hashlib.sha256(b"evil").hexdigest()
        with open(os.path.join(self.srv, "manifest.txt"), "a") as f:
            f.write("# %s 4 comment.txt\n" % h)
            for bad in ("../evil.txt", "data/../../evil.txt", "/evil.txt", "\\evil.txt", "C:evil.txt"):
                f.write("%s 4 %s\n" % (h, bad))
            f.write("%s 4 short.txt\n%s four size.txt\n%s 4\n" % (h[:63], h, h))
        self.run_launcher()
        found = set()
        for top, dirs, names in os.walk(os.path.join(self.tmp, "inst")):
            found.update(os.path.relpath(os.path.join(top, n), self.game).replace(os.sep, "/") for n in names)
        self.assertEqual(found, set(FILES) | {".gs_manifest"})

    def test_link_reaches_game_as_one_argument(self):
        self.publish(FILES, 1)
        out = self.run_launcher('goldandsilk://join/room 7?name="Kim"')
        self.assertIn('GoldAndSilk.exe "goldandsilk://join/room 7?name=Kim"', out)

    def test_language(self):
        self.publish(FILES, 1)
        self.run_launcher()
        for lang, text in (("ko_KR.UTF-8", "최신 판입니다"), ("ja_JP.UTF-8", "最新バージョンです"), ("fr_FR.UTF-8", "Up to date")):
            with self.subTest(lang=lang):
                self.assertIn(text, self.run_launcher(lang=lang))


if __name__ == "__main__":
    unittest.main()
