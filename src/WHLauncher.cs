/*
 * Shows a small status window and, on a background thread, compares the server's latest.json
 * manifest with the saved local copy, downloads the parts of changed files, rebuilds and
 * hash-checks those files, then starts the game. Update drives the flow: it first calls
 * UpdateSelf, then queues part hashes for eight workers that use PartOk and DownloadPart, and it
 * resolves every path through Inside so none can leave its base folder. The local manifest is
 * written only after every changed file has been replaced, so an interrupted run downloads again
 * on the next start. Workers report progress through Say, which posts to the window via Ui.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class WHLauncher
{
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("WHOFFICE_URL") ?? "https://wh-office-download.example";
    private const int Workers = 8;
    /// <summary>
    /// A single ranged request asks for at most 16 × 1024 × 1024 = 16,777,216 bytes, so a larger
    /// part is fetched over several requests.
    /// </summary>
    private const long Piece = 16L * 1024 * 1024;
    private static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WHOffice");
    private static readonly string AppDir = Path.Combine(Home, "App");
    private static readonly string CacheDir = Path.Combine(Home, "Download");
    /// <summary>
    /// Holds the raw text of the last manifest that was fully applied, and its "files" list is read
    /// back as the installed state.
    /// </summary>
    private static readonly string Installed = Path.Combine(Home, "installed.json");
    /// <summary>
    /// These controls are created in Main and touched only through Ui once the worker thread is
    /// running.
    /// </summary>
    private static Form Win;
    private static Label Status;
    private static ProgressBar Bar;

    [STAThread]
    private static void Main(string[] args)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The limit of 16 per host lets all eight workers connect at once instead of queueing
        // behind the .NET Framework default of two.
        ServicePointManager.DefaultConnectionLimit = 16;
        ServicePointManager.Expect100Continue = false;
        Application.EnableVisualStyles();
        Win = new Form
        {
            Text = "WH Office",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new System.Drawing.Size(460, 120),
            BackColor = System.Drawing.Color.FromArgb(24, 24, 27),
            ForeColor = System.Drawing.Color.White,
            Font = new System.Drawing.Font("Segoe UI", 10f),
        };
        try { Win.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        var t = new Label { Text = "WH Office", Font = new System.Drawing.Font("Segoe UI Semibold", 14f), ForeColor = System.Drawing.Color.FromArgb(232, 190, 92), AutoSize = true, Location = new System.Drawing.Point(20, 14) };
        Status = new Label { Text = "Checking for updates...", AutoSize = false, Size = new System.Drawing.Size(420, 22), Location = new System.Drawing.Point(20, 50) };
        Bar = new ProgressBar { Location = new System.Drawing.Point(20, 80), Size = new System.Drawing.Size(420, 18), Style = ProgressBarStyle.Marquee };
        Win.Controls.Add(t); Win.Controls.Add(Status); Win.Controls.Add(Bar);
        // Work starts only once the window is shown, so its handle exists and Ui can post to it,
        // and a background thread cannot keep the process alive after the window closes.
        Win.Shown += delegate { new Thread(delegate() { Run(args); }) { IsBackground = true }.Start(); };
        Application.Run(Win);
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting. Before the handle exists, or after the
    /// window is gone, the action is silently dropped.
    /// </summary>
    private static void Ui(Action a)
    {
        try { if (Win.IsHandleCreated) Win.BeginInvoke(a); } catch { }
    }

    /// <summary>
    /// A negative percent switches the bar to marquee. Any other value is capped, so 130 shows as
    /// 100.
    /// </summary>
    private static void Say(string text, int percent)
    {
        Ui(delegate()
        {
            Status.Text = text;
            if (percent < 0) Bar.Style = ProgressBarStyle.Marquee;
            else { Bar.Style = ProgressBarStyle.Continuous; Bar.Value = Math.Max(0, Math.Min(100, percent)); }
        });
    }

    private static void Run(string[] args)
    {
        string exe = null;
        try { Directory.CreateDirectory(AppDir); exe = Update(); }
        catch (Exception ex)
        {
            Log("update failed: " + ex);
            // If the update fails, an existing install is still started, and the error dialog
            // appears only when nothing usable is on disk.
            exe = CurrentExe();
            if (exe == null) { Ui(delegate() { MessageBox.Show(Win, "WH Office could not be downloaded.\n\nCheck your internet connection and open WH Office again.\n\n(" + ex.Message + ")", "WH Office", MessageBoxButtons.OK, MessageBoxIcon.Warning); Win.Close(); }); return; }
        }
        try { MakeShortcuts(); } catch { }
        try
        {
            Say("Starting WH Office...", 100);
            // Each argument is wrapped in quotes so one containing spaces stays a single argument:
            // a and b c become "a" "b c". Quotes inside are escaped and backslashes before a quote or
            // the end are doubled, so C:\x\ and say "hi" become "C:\x\\" and "say \"hi\"".
            var p = new ProcessStartInfo(exe, string.Join(" ", Array.ConvertAll(args, delegate(string a) { return "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\""; })));
            p.WorkingDirectory = Path.GetDirectoryName(exe);
            p.UseShellExecute = false;
            Process.Start(p);
            Thread.Sleep(1500);
        }
        catch (Exception ex)
        {
            Ui(delegate() { MessageBox.Show(Win, "WH Office could not start: " + ex.Message, "WH Office"); });
        }
        Ui(delegate() { Win.Close(); });
    }

    /// <summary>
    /// The game counts as installed only when both its executable and the saved manifest exist.
    /// </summary>
    private static string CurrentExe()
    {
        string p = Path.Combine(AppDir, "WHOffice.exe");
        return (File.Exists(p) && File.Exists(Installed)) ? p : null;
    }

    private static void Log(string text)
    {
        try { File.AppendAllText(Path.Combine(Home, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + "\r\n"); } catch { }
    }

    private static Dictionary<string, object> Json(string text)
    {
        // DeserializeObject gives Dictionary<string, object> for JSON objects and object[] for
        // arrays, which is what the casts in Update rely on. The length limit is raised so a large
        // manifest still parses.
        return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
    }

    private static string Get(string url)
    {
        // The tick-count query makes every URL unique, so no cache can return an older manifest.
        var r = (HttpWebRequest)WebRequest.Create(url + "?t=" + DateTime.UtcNow.Ticks);
        r.Timeout = 15000; r.UserAgent = "WHOfficeLauncher/1";
        using (WebResponse w = r.GetResponse())
        using (var s = new StreamReader(w.GetResponseStream())) return s.ReadToEnd();
    }

    private static string Update()
    {
        // While the game process runs its files may be locked, so the existing install is used
        // without checking for updates.
        if (Process.GetProcessesByName("WHOffice-Win64-Shipping").Length > 0 && CurrentExe() != null) return CurrentExe();
        string text = Get(BaseUrl + "/latest.json");
        var latest = Json(text);
        string version = (string)latest["version"];
        try { UpdateSelf(latest); } catch (Exception ex) { Log("launcher self-update: " + ex.Message); }
        var current = File.Exists(Installed) ? Json(File.ReadAllText(Installed)) : null;
        var have = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each previously installed path to its hash, ignoring case as Windows paths do.
        if (current != null && current.ContainsKey("files")) foreach (Dictionary<string, object> f in (object[])current["files"]) have[(string)f["path"]] = (string)f["sha256"];
        var needed = new List<Dictionary<string, object>>();
        long total = 0;
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, object> f in (object[])latest["files"])
        {
            string rel = (string)f["path"];
            keep.Add(rel);
            string p = Inside(AppDir, rel.Replace('/', Path.DirectorySeparatorChar));
            long size = Convert.ToInt64(f["size"]);
            string have_sha;
            // A file is downloaded when its path is new, its hash changed, it is missing on disk,
            // or its length differs from the manifest.
            if (!have.TryGetValue(rel, out have_sha) || have_sha != (string)f["sha256"] || !File.Exists(p) || new FileInfo(p).Length != size) { needed.Add(f); total += size; }
        }
        // When nothing changed and the install is present, the manifest is not rewritten. If the
        // saved manifest is missing, the run continues so it gets written.
        if (needed.Count == 0 && CurrentExe() != null) return CurrentExe();
        Say(current == null ? "Installing WH Office..." : "Updating WH Office to " + version + "...", 0);
        Directory.CreateDirectory(CacheDir);
        var parts = new List<string>();
        var seen = new HashSet<string>();
        // Parts shared by several files are queued once, in first-seen order.
        foreach (Dictionary<string, object> f in needed) foreach (string part in (object[])f["parts"]) if (seen.Add(part)) parts.Add(part);
        long done = 0;
        var work = new Queue<string>(parts);
        Exception failure = null;
        var threads = new List<Thread>();
        for (int w = 0; w < Workers; w++)
        {
            threads.Add(new Thread(delegate()
            {
                while (true)
                {
                    string part;
                    // Parts are taken under the lock, and once any worker records a failure the
                    // others stop taking new parts.
                    lock (work) { if (work.Count == 0 || failure != null) return; part = work.Dequeue(); }
                    try
                    {
                        string local = Inside(CacheDir, part);
                        // A part already valid in the cache counts its whole size at once. A
                        // downloaded part reports bytes as they arrive, and negative amounts when
                        // it restarts.
                        if (!PartOk(local, part)) DownloadPart(part, local, delegate(long n) { long now = Interlocked.Add(ref done, n); Say(Line(now, total), Percent(now, total)); });
                        else { long now = Interlocked.Add(ref done, new FileInfo(local).Length); Say(Line(now, total), Percent(now, total)); }
                    }
                    catch (Exception ex) { lock (work) failure = failure ?? ex; return; }
                }
            }) { IsBackground = true });
            threads[threads.Count - 1].Start();
        }
        foreach (Thread t in threads) t.Join();
        if (failure != null) throw failure;
        Say("Installing...", -1);
        // Each file is rebuilt in a .new file from its cached parts and hashed as it is written.
        // On a mismatch the exception leaves the old file in place.
        foreach (Dictionary<string, object> f in needed)
        {
            string rel = (string)f["path"];
            string p = Inside(AppDir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            string tmp = p + ".new";
            using (SHA256 sha = SHA256.Create())
            using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                foreach (string part in (object[])f["parts"])
                {
                    byte[] bytes = File.ReadAllBytes(Inside(CacheDir, part));
                    sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
                    o.Write(bytes, 0, bytes.Length);
                }
                // Finishing with an empty block completes the hash so sha.Hash can be read.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (Hex(sha.Hash) != (string)f["sha256"]) throw new Exception("download check failed for " + rel);
            }
            if (File.Exists(p)) File.Delete(p);
            File.Move(tmp, p);
        }
        // Files listed in the previous manifest but absent from the new one are deleted on a
        // best-effort basis.
        foreach (string old in have.Keys) if (!keep.Contains(old)) { try { File.Delete(Inside(AppDir, old.Replace('/', Path.DirectorySeparatorChar))); } catch { } }
        // Recording the manifest only now means a failure anywhere above leaves the old state, and
        // the next run retries.
        File.WriteAllText(Installed, text);
        try { Directory.Delete(CacheDir, true); } catch { }
        return Inside(AppDir, (string)latest["exe"]);
    }

    /// <summary>
    /// Cached parts are named by their SHA-256, so a part is valid only when its content hashes to
    /// its own name.
    /// </summary>
    private static bool PartOk(string file, string hash)
    {
        if (!File.Exists(file)) return false;
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = File.OpenRead(file)) return Hex(sha.ComputeHash(f)) == hash;
    }

    // Resumes a part where it stopped. If the server ignores the range and
    // sends the whole part, the download starts over; the part is checked afterwards.
    private static void DownloadPart(string part, string file, Action<long> progress)
    {
        long total = -1, sessionBytes = 0;
        Exception last = null;
        using (var o = new FileStream(file + ".dl", FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
        {
            long pos = 0; int tries = 0;
            // The loop runs until pos reaches the size taken from Content-Range. For a
            // 41,943,040-byte part, "bytes 0-16777215/41943040" sets total, and three ranges of 16
            // MiB or less complete it.
            while (total < 0 || pos < total)
            {
                long written = 0;
                System.Threading.Timer watchdog = null;
                try
                {
                    var r = (HttpWebRequest)WebRequest.Create(BaseUrl + "/blobs/" + part);
                    r.Timeout = 15000; r.ReadWriteTimeout = 15000; r.UserAgent = "WHOfficeLauncher/1";
                    r.AddRange(pos, pos + Piece - 1);
                    // The timer aborts the whole request after 45 s whatever its progress. The
                    // bytes received so far are kept and the next attempt resumes from there.
                    watchdog = new System.Threading.Timer(delegate(object _) { try { r.Abort(); } catch { } }, null, 45000, Timeout.Infinite);
                    using (var w = (HttpWebResponse)r.GetResponse())
                    using (Stream s = w.GetResponseStream())
                    {
                        string range = w.Headers["Content-Range"];
                        if (w.StatusCode == HttpStatusCode.PartialContent && range != null && range.Contains("/")) total = long.Parse(range.Substring(range.LastIndexOf('/') + 1));
                        else { total = w.ContentLength; progress(-sessionBytes); sessionBytes = 0; pos = 0; o.SetLength(0); }
                        o.Position = pos;
                        var buf = new byte[1 << 20]; int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) { o.Write(buf, 0, n); written += n; sessionBytes += n; progress(n); }
                    }
                    // pos advances by what this attempt wrote, so the next range starts right
                    // after it.
                    pos += written;
                    if (written == 0) throw new Exception("empty reply");
                    // Resetting after each success makes the limit eight consecutive failures, not
                    // eight in total.
                    tries = 0;
                }
                catch (Exception ex)
                {
                    // Bytes written before a failure still count, so a retry resumes instead of
                    // repeating them.
                    pos += written;
                    last = ex;
                    if (++tries > 8) break;
                    Log("part " + part.Substring(0, 12) + " at " + (pos >> 20) + " MB: " + ex.Message);
                    // The wait grows by one second per consecutive failure, from 1 s up to 8 s.
                    Thread.Sleep(1000 * tries);
                }
                finally { if (watchdog != null) watchdog.Dispose(); }
            }
        }
        // The part is accepted only when the size is known and fully written, and it is
        // hash-checked once more after the rename.
        if (total >= 0 && new FileInfo(file + ".dl").Length >= total)
        {
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".dl", file);
            if (PartOk(file, part)) return;
            last = new Exception("damaged download");
        }
        // On failure this part's bytes are taken back out of the shared progress total.
        progress(-sessionBytes);
        throw last ?? new Exception("download failed");
    }

    // Replaces the launcher copy in the home folder when the server lists a
    // different one; the old copy is renamed aside rather than deleted.
    private static void UpdateSelf(Dictionary<string, object> latest)
    {
        // Compares the running launcher's hash with launcherSha256. The new copy is checked in
        // launcher.download before anything is moved.
        if (!latest.ContainsKey("launcherSha256")) return;
        string want = (string)latest["launcherSha256"];
        string exe = Application.ExecutablePath;
        string have;
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = File.OpenRead(exe)) have = Hex(sha.ComputeHash(f));
        if (have == want) return;
        string dl = Path.Combine(Home, "launcher.download");
        using (var c = new WebClient())
        {
            c.Headers[HttpRequestHeader.UserAgent] = "WHOfficeLauncher/1";
            c.DownloadFile(BaseUrl + "/WHOfficeLauncher.exe?t=" + DateTime.UtcNow.Ticks, dl);
        }
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = File.OpenRead(dl)) if (Hex(sha.ComputeHash(f)) != want) throw new Exception("launcher download check failed");
        string install = Path.Combine(Home, "WH Office.exe");
        string old = install + ".old";
        // The earlier .old is removed first so the rename can succeed. MakeShortcuts deletes the
        // new .old on a later run.
        if (File.Exists(old)) File.Delete(old);
        if (File.Exists(install)) File.Move(install, old);
        File.Move(dl, install);
        Log("launcher updated");
    }

    /// <summary>
    /// Returns 100 when the total is zero or unknown. For example, 3e9 of 12e9 gives 25.
    /// </summary>
    private static int Percent(long a, long b) { return b <= 0 ? 100 : (int)(a * 100 / b); }
    /// <summary>
    /// Sizes are shown in decimal gigabytes, so 1,500,000,000 bytes reads as 1.5.
    /// </summary>
    private static string Line(long a, long b) { return string.Format("Downloading... {0:0.0} of {1:0.0} GB", a / 1e9, b / 1e9); }
    /// <summary>
    /// The output is lowercase hex, so manifest hashes compare equal only when they are written in
    /// lowercase.
    /// </summary>
    private static string Hex(byte[] h) { var s = new StringBuilder(h.Length * 2); foreach (byte x in h) s.Append(x.ToString("x2")); return s.ToString(); }

    private static string Inside(string baseDir, string rel)
    {
        // The trailing separator stops a sibling such as App2 from passing the prefix test for
        // App. A rel of ..\x resolves outside the folder and throws.
        string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, rel));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("invalid path: " + rel);
        return full;
    }

    // Desktop and Start menu shortcuts aim at the launcher copy that stays in
    // the WHOffice folder.
    private static void MakeShortcuts()
    {
        string self = Application.ExecutablePath;
        string keep = Path.Combine(Home, "WH Office.exe");
        // The launcher is copied to the home folder only when no copy is there, so a copy placed
        // by UpdateSelf is kept.
        if (!File.Exists(keep)) File.Copy(self, keep, true);
        try { File.Delete(keep + ".old"); } catch { }
        foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
        {
            string link = Path.Combine(folder, "WH Office.lnk");
            // Existing shortcuts are left untouched. New ones are made through the WScript.Shell
            // COM object, using late binding via dynamic.
            if (!File.Exists(link))
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic s = shell.CreateShortcut(link);
                s.TargetPath = keep;
                s.WorkingDirectory = Home;
                s.Description = "WH Office";
                s.Save();
            }
        }
    }
}
