using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

// ============================================================================
//  Gold and Silk 런처 — 누구나 ZIP을 받아 압축을 풀 필요가 없게 하는 프로그램
//
//  여기 GoldAndSilkSetup.exe 하나가:
//    1) 서버에서 판(game 폴더)과 판의 목록(manifest)을 받아 검산하고 틀린 것만 다시 받고,
//    2) 런처 자신도 새판으로 바꾸고,
//    3) 게임을 띄우고,
//    4) 다음 부터는 주소창의 goldandsilk:// 를 받아 바로 띄웁니다.
//  라이브러리는 닷넷에 든 것만 씁니다.
// ============================================================================
internal static class Launcher
{
    const int LauncherBuild = 1;                  // 런처의 판
    const string ExeName = "GoldAndSilkLauncher.exe";
    const string GameExe = "GoldAndSilk.exe";

    static string Base = "https://updates.example/dl/win";
    static string InstallDir;   // 비어 있으면 LocalApplicationData 의 GoldAndSilk
    static string GameDir;

    static long done, total;
    static Mutex single;        // 같은 설치 폴더의 중복 실행을 막는 뮤텍스

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr h, string text, string caption, uint type);

    static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

    // ---- 말 ------------------------------------------------------------------------
    static int LangIx = -1;
    /// <summary>현재 UI 언어에 맞는 문구를 돌려줍니다(한국어·일본어, 그 밖에는 영어).</summary>
    private static string T(string ko, string ja, string en)
    {
        if (LangIx < 0)
        {
            string c = "en";
            try { c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } catch { }
            // The language is chosen on the first call and cached. Any language other than Korean
            // or Japanese falls back to English.
            LangIx = c == "ko" ? 0 : c == "ja" ? 1 : 2;
        }
        return LangIx == 0 ? ko : LangIx == 1 ? ja : en;
    }

    static void Say(string s) { try { Console.WriteLine(s); } catch { } }
    static void Fatal(string s)
    {
        Say(s);
        if (IsWindows)
            try { MessageBoxW(IntPtr.Zero, s, "Gold and Silk", 0x10); } catch { }
        else Say("(error)");
        Environment.Exit(1);
    }

    // ---- 시작 ----------------------------------------------------------------------
    static int Main(string[] args)
    {
        try { Console.OutputEncoding = Encoding.UTF8; Console.Title = "Gold and Silk"; } catch { }
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
        // If the runtime rejects TLS 1.3, TLS 1.2 stays in effect.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { } // 오래된 .NET 대비

        string deep = null;
        bool verify = false;
        foreach (string a in args)
        {
            if (a.StartsWith("goldandsilk:", StringComparison.OrdinalIgnoreCase)) deep = a;
            else if (a == "--verify") verify = true;
            else if (a.StartsWith("--base=")) Base = a.Substring(7).TrimEnd('/');
            else if (a.StartsWith("--dir=")) InstallDir = a.Substring(6);
        }
        if (InstallDir == null)
            InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoldAndSilk");
        GameDir = Path.Combine(InstallDir, "game");

        Say("Gold and Silk  ·  황금과 비단  ·  黄金と絹");
        Say("");

        bool first;
        // The mutex name comes from InstallDir.GetHashCode(), so two launchers pointed at the same
        // folder share one name. The mutex is disposed only after the game process has started and
        // the short wait has passed, or released just before a self-update starts the new launcher.
        using (single = new Mutex(true, "GoldAndSilkLauncher_" + InstallDir.GetHashCode(), out first)) // 게임까지 다 켜질 때까지 붙잡음 — 같은 설치 폴더의 중복 실행을 막습니다
        {
            if (!first)
            {
                Say(T("이미 실행 중입니다.", "すでに起動しています。", "Already running."));
                Thread.Sleep(1500);
                return 0;
            }

            try
            {
                Directory.CreateDirectory(GameDir);
                string self = InstallSelf();
                bool updated = Update(verify, self, args);   // 목록을 못 받아도(오프라인) 깔려 있는 판으로 시작한다

                string game = Path.Combine(GameDir, GameExe);
                if (!File.Exists(game))
                    Fatal(T("게임을 받지 못했습니다. 인터넷 연결을 확인하고 다시 실행해 주세요.",
                            "ゲームをダウンロードできませんでした。インターネット接続を確認して、もう一度実行してください。",
                            "Could not download the game. Check your connection and run this again."));
                if (!updated)
                {
                    Say(T("서버에 닿지 않아 깔려 있는 판으로 시작합니다.", "サーバーに接続できないため、インストール済みのバージョンで起動します。", "Offline: starting the installed version."));
                    Thread.Sleep(1200);
                }

                Say(T("게임을 시작합니다…", "ゲームを起動します…", "Starting the game…"));
                var psi = new ProcessStartInfo(game) { WorkingDirectory = GameDir, UseShellExecute = false };
                // Quotes are removed from the deep link before it is wrapped in quotes, so the
                // link always reaches the game as one argument.
                if (deep != null) psi.Arguments = "\"" + deep.Replace("\"", "") + "\"";
                if (IsWindows) Process.Start(psi);
                else Say("(윈도우가 아니라 실행하지 않음) " + game + " " + (psi.Arguments ?? ""));
                Thread.Sleep(800);
            }
            catch (Exception e)
            {
                Fatal(T("문제가 생겼습니다:", "問題が発生しました:", "Something went wrong:") + "\n" + e.Message);
            }
        }
        return 0;
    }

    // ---- 런처 자신 -----------------------------------------------------------------
    // 이 exe가 어디 있든 설치 폴더에 둔 정식 사본으로 정하고, 바로가기·주소 규칙을 그것에 겁니다.
    static string InstallSelf()
    {
        string self = Process.GetCurrentProcess().MainModule.FileName;
        string real = Path.Combine(InstallDir, ExeName);

        // 지난 갱신 때 남긴 옛 사본은 — 실행 중이 아니면 — 여기서 걷어 냅니다.
        try { string oldCopy = real + ".old"; if (File.Exists(oldCopy)) File.Delete(oldCopy); } catch { }

        if (!IsWindows) return self; // 다른 OS 에서는 프로토콜·바로가기 없이 자기 자리에서 실행합니다

        bool same = string.Equals(Path.GetFullPath(self), Path.GetFullPath(real), StringComparison.OrdinalIgnoreCase);
        if (!same)
        {
            try { File.Copy(self, real, true); } catch { }
            // If the copy fails, the protocol and shortcuts point at the running exe instead of a
            // file that does not exist.
            if (!File.Exists(real)) real = self; // 복사가 막혀 있으면 이 판으로 이어서 합니다
        }

        // goldandsilk:// — 이 실행 파일을 여는 방식으로
        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\goldandsilk"))
            {
                k.SetValue("", "URL:Gold and Silk"); k.SetValue("URL Protocol", "");
                // %1 is quoted so a link with spaces arrives as one argument, which Main picks up
                // by its goldandsilk: prefix.
                using (var c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + real + "\" \"%1\"");
            }
        }
        catch (Exception e) { Say(T("goldandsilk:// 주소를 잇지 못했습니다: ", "goldandsilk:// を登録できませんでした: ", "Could not register goldandsilk://: ") + e.Message); }

        // Shortcuts are created only when running from a copy other than the installed one, which
        // normally means the first run from the setup file.
        if (!same)
        {
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Gold and Silk.lnk"), real);
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Gold and Silk.lnk"), real);
        }
        return real;
    }

    static void Shortcut(string lnk, string target)
    {
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object o = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type ot = o.GetType();
            ot.InvokeMember("TargetPath", BindingFlags.SetProperty, null, o, new object[] { target });
            ot.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, o, new object[] { Path.GetDirectoryName(target) });
            ot.InvokeMember("Description", BindingFlags.SetProperty, null, o, new object[] { "Gold and Silk" });
            ot.InvokeMember("Save", BindingFlags.InvokeMethod, null, o, null);
        }
        catch { } // 바로가기는 편의입니다
    }

    // ---- 목록 ----------------------------------------------------------------------
    // "build <빌드>" / "launcher <빌드> <sha256> <크기>" / "<sha256> <크기> <상대 경로>" / 빈 줄·'#'은 무시
    class Entry { public string hash, path; public long size; }
    static List<Entry> Parse(string text, out int build, out int lBuild, out string lHash, out long lSize)
    {
        build = 0; lBuild = 0; lHash = null; lSize = 0;
        var list = new List<Entry>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // The line is split into at most 3 parts, so a relative path that contains spaces
            // stays whole in parts[2].
            var parts = line.Split(new[] { ' ' }, 3);
            if (parts[0] == "build" && parts.Length >= 2) { int.TryParse(parts[1], out build); continue; }
            if (parts[0] == "launcher")
            {
                // The launcher line is split on every space because it has four fixed fields. If
                // any field is missing, the build stays 0 and the hash stays null, which turns the
                // self-update off.
                var p = line.Split(' ');
                if (p.Length >= 4) { int.TryParse(p[1], out lBuild); lHash = p[2]; long.TryParse(p[3], out lSize); }
                continue;
            }
            long sz;
            // A file line needs a 64-character first field and a numeric size. Anything else is
            // skipped silently, so a malformed line never aborts the whole parse.
            if (parts.Length < 3 || parts[0].Length != 64 || !long.TryParse(parts[1], out sz)) continue;
            string rel = parts[2].Replace('\\', '/');
            // Paths with "..", a leading slash or a drive colon are dropped, so every entry stays
            // under GameDir.
            if (rel.Contains("..") || rel.StartsWith("/") || rel.Contains(":")) continue; // 목록 파일이지만 믿지 않습니다
            list.Add(new Entry { hash = parts[0].ToLowerInvariant(), size = sz, path = rel });
        }
        return list;
    }

    static string Sha(string file)
    {
        using (var h = SHA256.Create()) using (var f = File.OpenRead(file))
        { var sb = new StringBuilder(); foreach (byte b in h.ComputeHash(f)) sb.Append(b.ToString("x2")); return sb.ToString(); }
    }

    static string UrlOf(string rel)
    {
        var seg = rel.Split('/');
        for (int i = 0; i < seg.Length; i++) seg[i] = Uri.EscapeDataString(seg[i]);
        return Base + "/files/" + string.Join("/", seg);
    }

    // ---- 받기 ----------------------------------------------------------------------
    // 진행 막대는 한 줄을 덮어써서 그립니다 — 25칸.
    static int lastPct = -1; // 한 퍼센트가 넘어가기 전에는 새로 그리지 않습니다
    static void Progress(long add)
    {
        done += add;
        // An empty download total counts as 100% so the division never runs on zero. Example: done
        // 30 MB of total 120 MB gives 25%, which fills 6 of the 25 cells.
        int pct = total <= 0 ? 100 : (int)(done * 100 / total);
        if (pct == lastPct) return;
        lastPct = pct;
        // Each of the 25 cells stands for 4%.
        int filled = pct / 4;
        try { Console.Write("\r  [" + new string('#', filled) + new string('.', 25 - filled) + "] " + pct + "%  " + (done >> 20) + " / " + (total >> 20) + " MB   "); }
        catch { }
    }

    static void Download(string url, string to, long expect, string hash, bool count)
    {
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            long got = 0;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "GoldAndSilkLauncher/" + LauncherBuild;
                req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                using (var res = req.GetResponse())
                using (var src = res.GetResponseStream())
                using (var dst = File.Create(to))
                {
                    var buf = new byte[81920]; int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, n); got += n; if (count) Progress(n); }
                }
                // An expected size of -1 skips the size check, and a null hash skips the hash
                // check. Callers in this file always pass both.
                if (expect >= 0 && got != expect) throw new IOException(T("크기가 다릅니다", "サイズが違います", "size mismatch"));
                if (hash != null && Sha(to) != hash) throw new IOException(T("파일이 깨졌습니다", "ファイルが壊れています", "file is corrupted"));
                return;
            }
            catch (Exception e)
            {
                // Bytes from a failed attempt are taken back out of the shared counter, so the
                // progress bar does not go past the total after retries.
                last = e; if (count) Progress(-got);
                try { File.Delete(to); } catch { }
                Thread.Sleep(1500);
            }
        }
        throw new IOException(Path.GetFileName(to) + ": " + (last == null ? "?" : last.Message));
    }

    // ---- 판 갱신 -------------------------------------------------------------------
    // 돌려주는 값: 서버에 묻지 못했으면 false (호출부가 깔려 있는 판으로 계속합니다)
    static bool Update(bool verify, string self, string[] args)
    {
        string text;
        try
        {
            // 캐시된 옛 목록을 받지 않도록 요청마다 다른 주소로 묻습니다
            var q = (HttpWebRequest)WebRequest.Create(Base + "/manifest.txt?t=" + DateTime.UtcNow.Ticks);
            q.Timeout = 15000;
            q.UserAgent = "GoldAndSilkLauncher/" + LauncherBuild;
            using (var r = q.GetResponse()) using (var s = new StreamReader(r.GetResponseStream(), new UTF8Encoding(false))) text = s.ReadToEnd();
        }
        catch (Exception e) { Say(T("새 판을 확인하지 못했습니다: ", "新しいバージョンを確認できませんでした: ", "Could not check for updates: ") + e.Message); return false; }

        int remote, rLBuild; string rLHash; long rLSize;
        var want = Parse(text, out remote, out rLBuild, out rLHash, out rLSize);
        // An empty list or a missing build line counts the same as being offline. Returning false
        // here keeps an installed game from being wiped out by a bad manifest.
        if (want.Count == 0 || remote <= 0) { Say(T("서버의 목록이 비어 있습니다.", "サーバーのリストが空です。", "The server list is empty.")); return false; }

        // 설치된 런처이고 서버의 런처가 더 새것이면 갈아타고 다시 실행합니다
        if (rLBuild > LauncherBuild && rLHash != null && IsWindows && string.Equals(Path.GetFileName(self), ExeName, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                Say(T("런처를 새것으로 바꿉니다…", "ランチャーを更新します…", "Updating the launcher…"));
                string np = self + ".new";
                Download(Base + "/GoldAndSilkSetup.exe", np, rLSize, rLHash.ToLowerInvariant(), false);
                string oldimg = self + ".old"; if (File.Exists(oldimg)) File.Delete(oldimg);
                // The .old copy left here is deleted by InstallSelf on the next start, once this
                // process is no longer running. The mutex is released before the new process starts,
                // and InstallDir stays the same so the mutex and the install path match.
                File.Move(self, oldimg); // 실행 중인 파일은 지울 수 없지만 옮길 수는 있습니다
                File.Move(np, self);
                // Every original argument is passed on quoted with its inner quotes removed, so
                // the restarted launcher keeps --dir, --base and the deep link.
                var sb = new StringBuilder(); foreach (var a in args) sb.Append('"').Append(a.Replace("\"", "")).Append("\" ");
                var psi = new ProcessStartInfo(self, sb.ToString()) { UseShellExecute = false };
                single.ReleaseMutex(); single.Close(); // 새 런처가 뮤텍스를 잡을 수 있게 먼저 놓습니다
                Process.Start(psi);
                Environment.Exit(0);
            }
            catch (Exception e) { Say(T("런처를 바꾸지 못했습니다(그대로 계속): ", "ランチャーを更新できませんでした(このまま続行): ", "Could not update the launcher (continuing): ") + e.Message); }
        }

        string localMan = Path.Combine(GameDir, ".gs_manifest");
        var have = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        int lb = 0, llb; string lh; long ls;
        if (File.Exists(localMan))
            foreach (var e in Parse(File.ReadAllText(localMan), out lb, out llb, out lh, out ls)) have[e.path] = e;

        // 검산 — 크기가 맞고 지난 목록의 기록과 같으면 믿고 넘어갑니다,
        // --verify 면 하나하나 다시 읽어 봅니다, 기록이 다르면 그 파일을 검산합니다
        var need = new List<Entry>();
        foreach (var e in want)
        {
            string p = Path.Combine(GameDir, e.path.Replace('/', Path.DirectorySeparatorChar));
            bool ok = File.Exists(p) && new FileInfo(p).Length == e.size;
            if (ok)
            {
                Entry k;
                // A file whose size matches skips hashing only when the saved manifest lists the
                // same hash for that path. A changed server hash, a path missing from the record,
                // or --verify forces a full SHA-256 read.
                if (verify || !have.TryGetValue(e.path, out k) || k.hash != e.hash) ok = Sha(p) == e.hash;
            }
            if (!ok) need.Add(e);
        }

        if (need.Count > 0)
        {
            total = 0; done = 0; lastPct = -1;
            foreach (var e in need) total += e.size;
            long mb = total >> 20;
            Say(lb != 0
                ? T(string.Concat("새 판 ", remote, " — 바뀐 파일 ", need.Count, "개 (", mb, " MB)를 받습니다."),
                    string.Concat("新バージョン ", remote, " — 変更された ", need.Count, " 個のファイル (", mb, " MB) を取得します。"),
                    string.Concat("Version ", remote, " — downloading ", need.Count, " changed files (", mb, " MB)."))
                : T(string.Concat("게임을 받습니다 (", mb, " MB). 처음 한 번만 오래 걸립니다."),
                    string.Concat("ゲームをダウンロードします (", mb, " MB)。時間がかかるのは最初の一度だけです。"),
                    string.Concat("Downloading the game (", mb, " MB). Only the first time takes long.")));

            string tmp = Path.Combine(GameDir, ".gs_tmp");
            Directory.CreateDirectory(tmp);
            int n = 0;
            foreach (var e in need)
            {
                // Files download under numbered names in .gs_tmp and replace the target only after
                // the size and hash check pass. A broken download therefore never overwrites a
                // working game file.
                string part = Path.Combine(tmp, (n++) + ".part");
                Download(UrlOf(e.path), part, e.size, e.hash, true);
                string dest = Path.Combine(GameDir, e.path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // The existing file is deleted before the move because File.Move will not
                // overwrite an existing destination.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
            try { Directory.Delete(tmp, true); } catch { }
            Say(""); Say(T("받기 끝.", "ダウンロード完了。", "Done."));
        }
        else Say(T("최신 판입니다 (판 " + remote + ").", "最新バージョンです (バージョン " + remote + ")。", "Up to date (version " + remote + ")."));

        // 지난 목록에 있었으나 새 목록에서 빠진 파일은 치웁니다
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only files listed in the previous saved manifest get removed. Files the launcher never
        // recorded, such as saves, are left alone.
        foreach (var e in want) keep.Add(e.path);
        foreach (var e in have.Values)
            if (!keep.Contains(e.path))
            { string p = Path.Combine(GameDir, e.path.Replace('/', Path.DirectorySeparatorChar));
              try { File.Delete(p); } catch { } }

        // The manifest is saved only after every needed file has downloaded and been moved into
        // place. If a download throws, the old record stays, so on the next run a half-updated
        // file with a new hash gets checked again instead of being trusted.
        File.WriteAllText(localMan, text);              // 받은 끝 — 이제부터는 기록의 것으로 검산합니다
        return true;
    }
}
