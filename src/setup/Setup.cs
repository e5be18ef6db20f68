/*
 * Installs the program's local runtime and plugin, either with no window (the --unattended
 * argument, reported through exit codes) or through a small wizard. Main first unpacks embedded
 * scripts and reads the pinned uv download, hash and Python version into Work's static fields,
 * which every later path build and download depends on. PreparePython fetches uv, uses it to
 * install a private interpreter under LOCALAPPDATA, and has that interpreter fetch libraries.
 * Later work runs setup_steps.py steps (plugin, whoami, redeem, check), each answering with a JSON
 * line that becomes a Result. The wizard runs these steps on background threads and returns to the
 * UI thread through Invoke, with a page string deciding what each button does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DalroLix
{
    /// <summary>
    /// Outcome of one setup action: Ok and the message Said, plus every field of a step's JSON
    /// answer in All.
    /// </summary>
    internal class Result
    {
        public bool Ok;
        public string Said = "";
        public Dictionary<string, object> All = new Dictionary<string, object>();

        /// <summary>
        /// Missing keys and null values both give "", and other values give their ToString form, so
        /// callers never see null.
        /// </summary>
        public string Get(string key)
        {
            object value;
            if (!All.TryGetValue(key, out value) || value == null)
            {
                return "";
            }
            return value.ToString();
        }

        /// <summary>
        /// Results built here carry an empty All, so Get returns "" for every key on them.
        /// </summary>
        public static Result Fail(string said)
        {
            return new Result { Ok = false, Said = said };
        }

        public static Result Good(string said)
        {
            return new Result { Ok = true, Said = said };
        }
    }

    internal static class Work
    {
        /// <summary>
        /// These three are null until Unpack reads uv.txt, so Unpack must run before PrivatePython,
        /// GetUv or PrivatePythonRuns are used.
        /// </summary>
        public static string UvUrl;
        public static string UvSha;
        public static string PythonVersion;

        /// <summary>
        /// When LOCALAPPDATA is unset, this falls back to UserProfile\AppData\Local, so Home,
        /// Runtime, Files and Log always get a rooted path.
        /// </summary>
        public static string Local = Environment.GetEnvironmentVariable("LOCALAPPDATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local");
        public static string Home = Path.Combine(Local, "DalroLix");
        public static string Runtime = Path.Combine(Home, "runtime");
        public static string Files = Path.Combine(Home, "setup");
        public static string Log = Path.Combine(Home, "setup.log");

        /// <summary>
        /// Every exception is swallowed so that logging can never stop setup; each line starts with
        /// a sortable "s" timestamp (yyyy-MM-ddTHH:mm:ss).
        /// </summary>
        public static void Say(string text)
        {
            try
            {
                Directory.CreateDirectory(Home);
                File.AppendAllText(Log, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The name is a manifest resource name; a missing resource gives a null stream, the reader
        /// then throws, and Main reports it as an unpack failure.
        /// </summary>
        private static string Resource(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static void Unpack()
        {
            // Each row pairs a resource name with a path relative to Files, so credential.py ends
            // up at Files\signin\credential.py.
            string[,] files = {
                { "setup_steps.py",               "setup_steps.py" },
                { "private_python.py",            Path.Combine("runtime", "private_python.py") },
                { "requirements-windows.lock",    Path.Combine("executor", "requirements-windows.lock") },
                { "credential.py",                Path.Combine("signin", "credential.py") },
            };
            for (int i = 0; i < files.GetLength(0); i++)
            {
                string destination = Path.Combine(Files, files[i, 1]);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // UTF8Encoding(false) writes without a byte-order mark, and every run overwrites
                // the copies from the previous run.
                File.WriteAllText(destination, Resource(files[i, 0]), new UTF8Encoding(false));
            }
            // uv.txt holds the download URL, its SHA-256 and the Python version on lines one to
            // three. Trim removes the '\r' that splitting CRLF text on '\n' leaves behind. With
            // fewer than three lines this throws IndexOutOfRangeException, which Main catches.
            string[] pinned = Resource("uv.txt").Split('\n');
            UvUrl = pinned[0].Trim();
            UvSha = pinned[1].Trim();
            PythonVersion = pinned[2].Trim();
        }

        /// <summary>
        /// This matches the folder uv installs into once UV_PYTHON_INSTALL_DIR points at
        /// Runtime\python. With version 3.12.4 it gives
        /// runtime\python\cpython-3.12.4-windows-x86_64-none\python.exe.
        /// </summary>
        public static string PrivatePython()
        {
            return Path.Combine(Runtime, "python",
                "cpython-" + PythonVersion + "-windows-x86_64-none", "python.exe");
        }

        /// <summary>
        /// PATH entries are tried in order and the first claude.exe found wins. Blank entries are
        /// skipped, and entries that make Path.Combine throw are ignored by the catch. After that
        /// it tries the user's .local\bin, and returns null when neither has the file.
        /// </summary>
        public static string FindClaude()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string folder in path.Split(';'))
            {
                try
                {
                    string candidate = Path.Combine(folder.Trim(), "claude.exe");
                    if (folder.Trim().Length > 0 && File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (Exception) { }
            }
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "bin", "claude.exe");
            return File.Exists(home) ? home : null;
        }

        public static bool PluginInstalled()
        {
            // CLAUDE_CONFIG_DIR, when set and non-empty, replaces the default .claude folder under
            // the user profile.
            string dir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
            }
            try
            {
                string record = Path.Combine(dir, "plugins", "installed_plugins.json");
                // This is a plain substring test on the record, not a JSON parse, and any read
                // error counts as not installed.
                return File.Exists(record) && File.ReadAllText(record).Contains("dalrolix@dalrolix-marketplace");
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// All three must hold: state.json contains the quoted word "ready" somewhere,
        /// python-path.txt exists, and the path written in it exists. A missing state.json throws
        /// and gives false. Only WillAdd uses this, to choose its text; PreparePython runs its own
        /// check.
        /// </summary>
        public static bool PythonLooksReady()
        {
            try
            {
                string state = File.ReadAllText(Path.Combine(Runtime, "state.json"));
                string recorded = Path.Combine(Runtime, "python-path.txt");
                return state.Contains("\"ready\"") && File.Exists(recorded)
                    && File.Exists(File.ReadAllText(recorded).Trim());
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards, because removing them while enumerating
        /// the collection would throw. The prefix test is case-insensitive, so inherited uv,
        /// virtualenv and Python settings are dropped from the child's environment.
        /// </summary>
        private static void CleanEnv(ProcessStartInfo info)
        {
            var remove = new List<string>();
            foreach (string key in info.EnvironmentVariables.Keys)
            {
                string upper = key.ToUpperInvariant();
                if (upper.StartsWith("UV_") || upper.StartsWith("VIRTUAL_ENV") || upper.StartsWith("PYTHON"))
                {
                    remove.Add(key);
                }
            }
            foreach (string key in remove)
            {
                info.EnvironmentVariables.Remove(key);
            }
        }

        /// <summary>
        /// Returns the exit code, with stdout followed by stderr in output, or -1 with "(timed
        /// out)" appended. A failed process start throws, and every caller catches it.
        /// </summary>
        public static int Run(string exe, string args, string input, bool forUv, int timeoutMs, out string output)
        {
            var info = new ProcessStartInfo(exe, args);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            // Child processes start in the unpacked setup folder.
            info.WorkingDirectory = Files;
            CleanEnv(info);
            // This is set after CleanEnv, so it survives the removal of PYTHON* variables.
            info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            info.EnvironmentVariables["DALROLIX_NO_PREPARE"] = "1";
            // Only uv runs get these: its interpreter install and cache go under Runtime, config
            // files are ignored, and only managed interpreters are preferred.
            if (forUv)
            {
                info.EnvironmentVariables["UV_PYTHON_INSTALL_DIR"] = Path.Combine(Runtime, "python");
                info.EnvironmentVariables["UV_CACHE_DIR"] = Path.Combine(Runtime, "cache");
                info.EnvironmentVariables["UV_NO_CONFIG"] = "1";
                info.EnvironmentVariables["UV_PYTHON_PREFERENCE"] = "only-managed";
            }

            using (var process = Process.Start(info))
            {
                StringBuilder err = new StringBuilder();
                // Stderr arrives through events on another thread, hence the lock. Reading it
                // asynchronously while stdout is read synchronously avoids a deadlock when either
                // pipe buffer fills.
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                if (input != null)
                {
                    // The input is written as one line and stdin is then closed, so a child
                    // reading stdin sees end of input instead of waiting.
                    process.StandardInput.WriteLine(input);
                }
                process.StandardInput.Close();
                string captured = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch (Exception) { }
                    output = captured + "(timed out)";
                    return -1;
                }
                // The parameterless WaitForExit after the timed one waits for the asynchronous
                // stderr events to finish, so err is complete before it is read.
                process.WaitForExit();
                lock (err)
                {
                    output = captured + err.ToString();
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs setup_steps.py with the step name as its argument and a 30-minute limit (1,800,000
        /// ms). The last output line must be a JSON object: a final line {"ok": true, "said":
        /// "Signed in."} gives Ok true and Said "Signed in.".
        /// </summary>
        public static Result Step(string name, string input)
        {
            string text;
            int code;
            try
            {
                code = Run(PrivatePython(), "\"" + Path.Combine(Files, "setup_steps.py") + "\" " + name,
                    input, false, 1800000, out text);
            }
            catch (Exception ex)
            {
                Say("step " + name + " could not start: " + ex.Message);
                return Result.Fail("Setup could not run its next step (" + ex.Message + ").");
            }
            // Only the last line counts, so earlier output lines from the step are ignored except
            // in the log.
            string[] lines = text.Trim().Split('\n');
            string last = lines.Length > 0 ? lines[lines.Length - 1].Trim() : "";
            try
            {
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(last);
                var result = new Result { All = values };
                // A missing "ok" counts as not ok. A non-boolean "ok" makes the cast throw, which
                // the catch below turns into a "did not answer" failure.
                result.Ok = values.ContainsKey("ok") && (bool)values["ok"];
                result.Said = result.Get("said");
                Say("step " + name + ": " + (result.Ok ? "ok" : "not ok") + ": " + result.Said);
                return result;
            }
            catch (Exception)
            {
                // The exit code and the full output are logged here, since the user only gets a
                // short message.
                Say("step " + name + " gave no answer (exit " + code + "): " + text.Trim());
                return Result.Fail("Setup's step '" + name + "' did not answer. Send Dalmeno the setup log.");
            }
        }

        /// <summary>
        /// This passes only when the file exists, the interpreter exits 0 within 60 s, and its
        /// version text starts with the pinned version, for example "3.12.4 (main, ...)" against
        /// 3.12.4.
        /// </summary>
        private static bool PrivatePythonRuns()
        {
            if (!File.Exists(PrivatePython()))
            {
                return false;
            }
            try
            {
                string text;
                return Run(PrivatePython(), "-c \"import sys; print(sys.version)\"", null, false, 60000, out text) == 0
                    && text.StartsWith(PythonVersion);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, two per byte. GetUv compares them to UvSha as
        /// exact strings, so the pinned hash must be lowercase.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(data))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// An existing uv.exe is reused without any download. Otherwise the archive is hashed
        /// before anything is extracted. Any entry whose file name is uv.exe is written out,
        /// whatever its folder inside the archive. A mismatch or a missing uv.exe throws, and
        /// PreparePython catches it.
        /// </summary>
        private static void GetUv()
        {
            string uv = Path.Combine(Runtime, "uv", "uv.exe");
            if (File.Exists(uv))
            {
                return;
            }
            Say("downloading uv from " + UvUrl);
            byte[] archive;
            using (var web = new WebClient())
            {
                archive = web.DownloadData(UvUrl);
            }
            string hash = Sha256(archive);
            if (hash != UvSha)
            {
                // Only the first 12 hex characters of the computed hash go into the message.
                throw new Exception("the download did not match its checksum (" + hash.Substring(0, 12) + ")");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(uv));
            using (var zip = new ZipArchive(new MemoryStream(archive)))
            {
                foreach (var entry in zip.Entries)
                {
                    if (entry.Name.Equals("uv.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = entry.Open())
                        using (var file = File.Create(uv))
                        {
                            stream.CopyTo(file);
                        }
                    }
                }
            }
            if (!File.Exists(uv))
            {
                throw new Exception("uv.exe was not in the download");
            }
        }

        // Puts the private Python and its libraries in place.
        public static Result PreparePython()
        {
            try
            {
                string text;
                // Fast path: while the interpreter runs, ask private_python.py for its state.
                // While the answer is "fetching", poll every 5 s up to 180 times, about 15
                // minutes. The loop's increment trims each new answer. Only "ready" returns early;
                // any other answer falls through to a full install.
                if (PrivatePythonRuns())
                {
                    Run(PrivatePython(), "\"" + Path.Combine(Files, "runtime", "private_python.py") + "\" setup-state",
                        null, false, 60000, out text);
                    text = text.Trim();
                    Say("private Python state: " + text);
                    for (int wait = 0; wait < 180 && text == "fetching"; text = text.Trim(), wait++)
                    {
                        Thread.Sleep(5000);
                        Run(PrivatePython(), "\"" + Path.Combine(Files, "runtime", "private_python.py") + "\" setup-state",
                            null, false, 60000, out text);
                    }
                    if (text == "ready")
                    {
                        return Result.Good("Already in place.");
                    }
                }

                // uv's exit code is only logged. Success is judged by PrivatePythonRuns
                // afterwards, and the install is given 15 minutes (900,000 ms).
                GetUv();
                string output;
                int code = Run(Path.Combine(Runtime, "uv", "uv.exe"),
                    "python install " + PythonVersion + " --no-bin --no-registry", null, true, 900000, out output);
                Say("uv python install: exit " + code + " " + output.Trim());
                if (!PrivatePythonRuns())
                {
                    return Result.Fail("Python could not be put in place. Check the internet connection and run setup again.");
                }
                // Libraries are fetched with the new interpreter under a 30-minute limit. On a
                // nonzero exit, state.json is copied into the log, when it can be read, to help
                // diagnosis.
                code = Run(PrivatePython(),
                    "\"" + Path.Combine(Files, "runtime", "private_python.py") + "\" fetch", null, false, 1800000, out output);
                if (code != 0)
                {
                    string state = "";
                    try { state = File.ReadAllText(Path.Combine(Runtime, "state.json")); }
                    catch (Exception) { }
                    Say("fetch failed: " + state);
                    return Result.Fail("The libraries DalroLix needs could not be fetched. Check the internet connection and run setup again.");
                }
                return Result.Good("Added.");
            }
            catch (Exception ex)
            {
                Say("private Python: " + ex);
                return Result.Fail("The private copy of Python could not be added (" + ex.Message + "). Check the internet connection and run setup again.");
            }
        }

        /// <summary>
        /// Exit codes: 2 when Python fails, 4 when the plugin step fails, 5 when the check fails, 0
        /// on success. The whoami result is ignored and no code is redeemed on this path. When
        /// FindClaude returns null, the plugin step gets no stdin line at all.
        /// </summary>
        public static int Unattended()
        {
            Say("--- unattended run");
            if (!PreparePython().Ok)
            {
                return 2;
            }
            if (!Step("plugin", FindClaude()).Ok)
            {
                return 4;
            }
            Step("whoami", null);
            if (!Step("check", null).Ok)
            {
                return 5;
            }
            return 0;
        }
    }

    /// <summary>
    /// Wizard window. The page field names the current page and decides what Next, Secondary and
    /// closing do.
    /// </summary>
    internal class SetupForm : Form
    {
        private Label title = new Label();
        private Panel body = new Panel();
        private Button primary = new Button();
        private Button secondary = new Button();
        private Font font = new Font("Segoe UI", 10F);
        private string page = "";
        /// <summary>
        /// Status labels for the two progress rows, created in Progress and changed through Mark
        /// from the install thread.
        /// </summary>
        private Label[] marks = new Label[2];
        /// <summary>
        /// Set in WillAdd. Of the two, only needPython is read later, to choose the first note in
        /// Install.
        /// </summary>
        private bool needPython, needPlugin;
        /// <summary>
        /// Both are recreated on each page that uses them. note first belongs to the progress page
        /// and is replaced on the sign-in page.
        /// </summary>
        private TextBox code;
        private Label note;
        /// <summary>
        /// Taken from whoami's Ok. It lets an empty code box skip redeeming and go straight to the
        /// check.
        /// </summary>
        private bool signedIn;

        public SetupForm()
        {
            Text = "DalroLix Setup";
            ClientSize = new Size(620, 440);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = font;
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception) { }

            var header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 64;
            header.BackColor = Color.FromArgb(24, 52, 92);
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI Semibold", 15F);
            title.AutoSize = false;
            title.Dock = DockStyle.Fill;
            title.Padding = new Padding(22, 0, 0, 0);
            title.TextAlign = ContentAlignment.MiddleLeft;
            header.Controls.Add(title);

            body.Location = new Point(24, 84);
            body.Size = new Size(572, 290);

            primary.Size = new Size(110, 32);
            primary.Location = new Point(486, 392);
            secondary.Size = new Size(110, 32);
            secondary.Location = new Point(366, 392);
            primary.Click += delegate { Next(); };
            secondary.Click += delegate { Secondary(); };

            Controls.Add(body);
            Controls.Add(primary);
            Controls.Add(secondary);
            Controls.Add(header);
            // Enter presses the primary button, which runs Next.
            AcceptButton = primary;
            Welcome();
        }

        // --- the pages ---

        private Label Para(string words, int top)
        {
            // A fixed width with MaximumSize height 0 and AutoSize makes long text wrap at the
            // body width while the height grows, so Below can place the next paragraph under it.
            var label = new Label();
            label.Text = words;
            label.Location = new Point(0, top);
            label.Size = new Size(572, 10);
            label.MaximumSize = new Size(572, 0);
            label.AutoSize = true;
            body.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// For a label at top 14 with height 40 and a gap of 14, this returns 68.
        /// </summary>
        private int Below(Control control, int gap)
        {
            return control.Bottom + gap;
        }

        /// <summary>
        /// A null button text hides that button. Both buttons are re-enabled because earlier pages
        /// may have disabled them.
        /// </summary>
        private void Show(string name, string heading, string primaryText, string secondaryText)
        {
            page = name;
            title.Text = heading;
            body.Controls.Clear();
            primary.Text = primaryText;
            primary.Enabled = true;
            primary.Visible = primaryText != null;
            secondary.Text = secondaryText ?? "";
            secondary.Enabled = true;
            secondary.Visible = secondaryText != null;
        }

        private void Welcome()
        {
            Show("welcome", "Set up DalroLix", "Next", "Cancel");
            var intro = Para("This connects Claude on this PC to DalroLix, Dalmeno's Jedox modelling service.", 0);
            var needs = Para("Claude needs to be installed on this PC already. Setup takes a few minutes, and you don't need to be an administrator.", Below(intro, 14));
            Para("Have the code Dalmeno sent you ready: you'll be asked for it near the end.", Below(needs, 14));
        }

        private void WillAdd()
        {
            Show("adding", "What setup will add", "Install", "Cancel");
            // Both checks run when this page is shown, so a repeat run with everything in place
            // shows the repair message instead of a list.
            needPython = !Work.PythonLooksReady();
            needPlugin = !Work.PluginInstalled();
            var list = new List<string>();
            if (needPython)
            {
                list.Add("•  A private copy of Python, for DalroLix's use only (about a 60 MB download). It is kept in its own folder and changes nothing else on this PC.");
            }
            if (needPlugin)
            {
                list.Add("•  The DalroLix plugin for Claude, set to keep itself up to date.");
            }
            Label first;
            if (list.Count == 0)
            {
                first = Para("Everything is already on this PC. Setup will check it all works and repair anything that doesn't. Your sign-in is kept.", 0);
            }
            else
            {
                first = Para("Setup will add these to your PC:", 0);
                foreach (string line in list)
                {
                    first = Para(line, Below(first, 10));
                }
            }
            Para("Nothing is added until you click Install.", Below(first, 18));
        }

        private void Progress()
        {
            // Next stays disabled on this page, and Install never re-enables it; it leaves through
            // Code or Finish.
            Show("progress", "Setting up", "Next", null);
            primary.Enabled = false;
            string[] lines = { "Private copy of Python", "DalroLix plugin for Claude" };
            for (int i = 0; i < lines.Length; i++)
            {
                marks[i] = new Label();
                // Rows sit 34 pixels apart (0 and 34), so the note at 86 falls below both.
                marks[i].Location = new Point(0, i * 34);
                marks[i].Size = new Size(30, 26);
                marks[i].Font = new Font("Segoe UI Symbol", 11F);
                var label = new Label();
                label.Text = lines[i];
                label.Location = new Point(34, i * 34);
                label.AutoSize = true;
                body.Controls.Add(marks[i]);
                body.Controls.Add(label);
            }
            note = Para("", 86);
            note.ForeColor = Color.FromArgb(90, 90, 90);

            // A background thread keeps the window responsive, and it does not keep the process
            // alive once the form closes.
            new Thread(Install) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Called from the install thread; Invoke runs the change on the UI thread and blocks until
        /// it is done.
        /// </summary>
        private void Mark(int i, string mark, Color colour)
        {
            Invoke((MethodInvoker)delegate
            {
                marks[i].Text = mark;
                marks[i].ForeColor = colour;
            });
        }

        private void Note(string words)
        {
            Invoke((MethodInvoker)delegate { note.Text = words; });
        }

        /// <summary>
        /// Python comes first because the plugin step runs on the private interpreter. On failure
        /// the failed row is marked red and Finish is called, which moves itself to the UI thread.
        /// After the plugin succeeds, the whoami result decides which sign-in page is shown.
        /// </summary>
        private void Install()
        {
            Color blue = Color.FromArgb(24, 52, 92), green = Color.FromArgb(16, 124, 16), red = Color.FromArgb(176, 0, 32);
            Mark(0, "…", blue);
            Note(needPython ? "Fetching Python and the libraries DalroLix needs. This can take a few minutes." : "Checking the private copy of Python.");
            Result step = Work.PreparePython();
            if (!step.Ok)
            {
                Mark(0, "✖", red);
                Finish(step);
                return;
            }
            Mark(0, "✔", green);
            Mark(1, "…", blue);
            Note("Adding DalroLix to Claude.");
            step = Work.Step("plugin", Work.FindClaude());
            if (!step.Ok)
            {
                Mark(1, "✖", red);
                Finish(step);
                return;
            }
            Mark(1, "✔", green);
            Result who = Work.Step("whoami", null);
            Invoke((MethodInvoker)delegate { Code(who); });
        }

        /// <summary>
        /// When already signed in, the button reads "Next" while the box is empty and "Sign in"
        /// once something is typed; TextChanged keeps it in step.
        /// </summary>
        private void Code(Result who)
        {
            signedIn = who.Ok;
            Show("code", "Sign in", signedIn ? "Next" : "Sign in", null);
            Label prompt;
            if (signedIn)
            {
                prompt = Para(who.Said + " Click Next to keep that sign-in, or type a new code to sign in as someone else.", 0);
            }
            else
            {
                prompt = Para("Type the code Dalmeno sent you. It signs in this PC only, and works once.", 0);
            }
            code = new TextBox();
            code.Font = new Font("Consolas", 14F);
            code.Width = 300;
            code.Location = new Point(0, Below(prompt, 16));
            body.Controls.Add(code);
            code.TextChanged += delegate { primary.Text = signedIn && code.Text.Trim().Length == 0 ? "Next" : "Sign in"; };
            note = Para("", Below(code, 12));
            note.ForeColor = Color.FromArgb(176, 0, 32);
            code.Focus();
        }

        /// <summary>
        /// An empty box goes straight to the check when signed in, and otherwise only asks for a
        /// code. A typed code locks the inputs while the redeem step runs on a background thread.
        /// Success moves to the check. Failure shows the step's Said in red, unlocks the inputs and
        /// selects the text for retyping.
        /// </summary>
        private void SignIn()
        {
            string typed = code.Text.Trim();
            if (typed.Length == 0)
            {
                if (signedIn)
                {
                    Check();
                    return;
                }
                note.Text = "Type the code Dalmeno sent you.";
                return;
            }
            primary.Enabled = false;
            code.Enabled = false;
            note.ForeColor = Color.FromArgb(90, 90, 90);
            note.Text = "Checking the code...";
            new Thread(delegate()
            {
                Result redeem = Work.Step("redeem", typed);
                Invoke((MethodInvoker)delegate
                {
                    if (redeem.Ok)
                    {
                        Check();
                        return;
                    }
                    note.ForeColor = Color.FromArgb(176, 0, 32);
                    note.Text = redeem.Said;
                    primary.Enabled = true;
                    code.Enabled = true;
                    code.SelectAll();
                    code.Focus();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Both buttons are hidden, so closing the window is the only way out during the check, and
        /// OnFormClosing asks first.
        /// </summary>
        private void Check()
        {
            Show("checking", "Checking", null, null);
            Para("Checking everything works...", 0);
            new Thread(delegate()
            {
                Result check = Work.Step("check", null);
                Invoke((MethodInvoker)delegate { Finish(check); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// It can be called from the install thread or the UI thread; InvokeRequired sends the
        /// first case back through Invoke.
        /// </summary>
        private void Finish(Result r)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate { Finish(r); });
                return;
            }
            if (r.Ok)
            {
                Show("done", "DalroLix is ready", "Close", null);
                var first = Para(r.Said, 0);
                var second = Para("If Claude is open, close it fully and open it again, so it picks DalroLix up.", Below(first, 14));
                var third = Para("Then start a chat in your customer folder and type  /dalrolix:help  to see what you can do.", Below(second, 14));
                Para("Questions: help@support.example", Below(third, 14));
            }
            else
            {
                Show("failed", "Setup did not finish", "Close", "Open the log");
                var why = Para(r.Said, 0);
                Para("Run setup again. If it still doesn't finish, email help@support.example and attach the setup log (the Open the log button shows where it is).", Below(why, 14));
            }
            Work.Say("finished: " + (r.Ok ? "ready: " : "not finished: ") + r.Said);
        }

        // --- button clicks ---

        private void Next()
        {
            // The "progress" and "checking" pages have no branch, because their primary button is
            // disabled or hidden.
            if (page == "welcome")
            {
                WillAdd();
            }
            else if (page == "adding")
            {
                Progress();
            }
            else if (page == "code")
            {
                SignIn();
            }
            else if (page == "done" || page == "failed")
            {
                Close();
            }
        }

        /// <summary>
        /// On the failed page this opens Explorer with the log file selected and keeps the window
        /// open. On every other page it is Cancel and closes.
        /// </summary>
        private void Secondary()
        {
            if (page == "failed")
            {
                try
                {
                    Process.Start("explorer.exe", "/select,\"" + Work.Log + "\"");
                }
                catch (Exception) { }
                return;
            }
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing while work runs needs a Yes. The background threads then end along with the
            // process.
            if (page == "progress" || page == "checking")
            {
                if (MessageBox.Show("Setup is still working. Stop it? You can run it again later.",
                    "DalroLix Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            base.OnFormClosing(e);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // TLS 1.2 is set before any download, because WebClient in GetUv uses these
            // process-wide settings.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                // Unpack must run first because it sets the pinned values. Its failure shows a
                // message box and exits with 1, in unattended mode too, since the argument is read
                // later.
                Work.Unpack();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Setup could not unpack its files: " + ex.Message, "DalroLix Setup");
                return 1;
            }
            Work.Say("--- DalroLix Setup started on " + Environment.MachineName);
            // Only an exact first argument of --unattended skips the window. The wizard path
            // always returns 0, whatever the outcome.
            if (args.Length > 0 && args[0] == "--unattended")
            {
                return Work.Unattended();
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
            return 0;
        }
    }
}
