using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share process-wide state (environment, Skin.Current, one X display).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RetroKelvinPro.Tests
{
    /// <summary>Paths, the program's own assembly resolver, and small reflection and UI helpers.</summary>
    static class Harness
    {
        public static readonly string Repo = FindRepo();
        public static string SampleRoot { get { return Path.Combine(Repo, "stubs", "sample-root"); } }
        public static string SampleDrives { get { return Path.Combine(Repo, "stubs", "sample-drives"); } }
        public static string Data(string name) { return Path.Combine(Repo, "tests", "data", name); }

        /// <summary>The program as built, beside which OpenHardwareMonitorLib is not copied.</summary>
        public static string Exe
        {
            get
            {
                string config = AppDomain.CurrentDomain.BaseDirectory.Contains("/Debug/") ? "Debug" : "Release";
                return Path.Combine(Repo, "src", "bin", config, "net48", "RetroKelvinPro.exe");
            }
        }

        static string FindRepo()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "src", "RetroKelvinPro.csproj"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        static bool _attached;

        /// <summary>Hooks Program.ResolveEmbedded, as Program.Main does, before MainForm is touched.</summary>
        public static void AttachResolver()
        {
            if (_attached) return;
            _attached = true;
            MethodInfo m = typeof(Program).GetMethod("ResolveEmbedded", BindingFlags.NonPublic | BindingFlags.Static);
            AppDomain.CurrentDomain.AssemblyResolve += (ResolveEventHandler)Delegate.CreateDelegate(typeof(ResolveEventHandler), m);
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "rkpro-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the program with arguments and extra environment; returns its console output.</summary>
        public static string Run(string args, params string[] env)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Path.GetTempPath();
            for (int i = 0; i + 1 < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(300000), "the program did not finish");
                return output;
            }
        }

        public static void Pump(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        /// <summary>Pumps until the condition holds, at most the given seconds.</summary>
        public static void PumpUntil(Func<bool> done, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done(), "timed out");
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        /// <summary>
        /// Runs action while a timer answers the dialogs it opens, in order: steps are pairs of a
        /// title part and the button to press ("" closes the dialog). Returns the text of each
        /// dialog's controls and string fields.
        /// </summary>
        public static string Drive(Form owner, Action action, params string[] steps)
        {
            string seen = "";
            int step = 0;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 300 };
            t.Tick += delegate
            {
                if (step >= steps.Length) return;
                Form top = null;
                foreach (Form f in Application.OpenForms) if (f != owner && f.Visible) top = f;
                if (top == null || !top.Text.Contains(steps[step])) return;
                seen += top.Text + "\n" + Texts(top);
                for (Type ty = top.GetType(); ty != null; ty = ty.BaseType)
                    foreach (FieldInfo fi in ty.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (fi.FieldType == typeof(string)) seen += "\n" + fi.GetValue(top);
                string press = steps[step + 1];
                step += 2;
                // Answered after this tick returns, since the answer may open the next dialog.
                top.BeginInvoke((MethodInvoker)delegate
                {
                    Button b = press == "" ? null : Find(top, press);
                    if (b != null) b.PerformClick(); else top.Close();
                });
            };
            t.Start();
            action();
            t.Stop();
            Assert.True(step >= steps.Length, "dialog steps left: " + (steps.Length - step) / 2 + "\n" + seen);
            return seen;
        }

        public static Button Find(Control c, string text)
        {
            foreach (Control child in c.Controls)
            {
                if (child is Button && child.Text.Replace("&", "") == text) return (Button)child;
                Button b = Find(child, text);
                if (b != null) return b;
            }
            return null;
        }

        /// <summary>The text of a control and of every control inside it.</summary>
        public static string Texts(Control c)
        {
            string s = c.Text;
            foreach (Control child in c.Controls) s += "\n" + Texts(child);
            return s;
        }
    }
}
