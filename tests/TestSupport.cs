using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using Newtonsoft.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler only needs it to exist.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace dravofen.Tests
{
    /// <summary>
    /// What every test shares: a private settings folder, small icons where IconManager looks for
    /// them, a local server for the update, sign-in and settings calls, and ways to work forms.
    /// </summary>
    internal static class TestSupport
    {
        public const string BuffOn = "마법 공격력";              // id 177, drawn into the scenes
        public const string BuffOff = "음악 버프 스킬 효과 증가"; // id 435, never drawn
        public const string Debuff = "방어/보호 감소";           // id 1164

        /// <summary>The version the local update server hands out.</summary>
        public static string ServedVersion = "1.1";

        public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "전빠");

        [ModuleInitializer]
        internal static void Start()
        {
            // Before any code of the program reads them: the settings folder, the icons folder that
            // IconManager finds from the test's base directory, and the server address.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "전빠-tests-" + Guid.NewGuid().ToString("N"))).FullName);
            string icons = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons")).FullName;
            MakeIcon(Color.FromArgb(230, 60, 60), Color.FromArgb(60, 220, 60), Color.FromArgb(240, 210, 40), Color.FromArgb(220, 130, 240)).Save(Path.Combine(icons, "177.png"));
            MakeIcon(Color.FromArgb(60, 200, 240), Color.FromArgb(240, 130, 30), Color.FromArgb(250, 250, 250), Color.FromArgb(160, 250, 70)).Save(Path.Combine(icons, "435.png"));
            MakeIcon(Color.FromArgb(210, 210, 60), Color.FromArgb(60, 210, 210), Color.FromArgb(210, 60, 210), Color.FromArgb(240, 240, 240)).Save(Path.Combine(icons, "1164.png"));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("DRAVOFEN_SERVER", $"http://127.0.0.1:{port}");
        }

        /// <summary>
        /// The update file, and for the verify and settings calls an answer chosen by the token:
        /// "refused" a rejection, "garbage" a reply that is not JSON, anything else status 500.
        /// </summary>
        private static void Serve(HttpListener listener)
        {
            while (true)
            {
                var ctx = listener.GetContext();
                string token = ctx.Request.QueryString["token"];
                var (status, body) = ctx.Request.Url.AbsolutePath == "/app_version.txt" ? (200, ServedVersion + "\n")
                    : token == "refused" ? (200, "{\"valid\":false,\"message\":\"만료된 토큰입니다.\"}")
                    : token == "garbage" ? (200, "<html>")
                    : (500, "");
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>A 48 x 48 icon: a 4 x 4 grid of 12 px cells in the four colours, each row shifted.</summary>
        public static Bitmap MakeIcon(params Color[] colours)
        {
            var bmp = new Bitmap(48, 48);
            using var g = Graphics.FromImage(bmp);
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    g.FillRectangle(new SolidBrush(colours[(col + 2 * row + row / 2) % 4]), col * 12, row * 12, 12, 12);
            return bmp;
        }

        /// <summary>A dark scene with the icon of each condition id drawn at size x size at (x, y).</summary>
        public static Bitmap Scene(int width, int height, params (int id, int x, int y, int size)[] icons)
        {
            var scene = new Bitmap(width, height);
            using var g = Graphics.FromImage(scene);
            g.Clear(Color.FromArgb(24, 24, 32));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            foreach (var (id, x, y, size) in icons)
            {
                using var icon = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons", id + ".png"));
                g.DrawImage(icon, x, y, size, size);
            }
            return scene;
        }

        public static void WriteConfig(AppConfig config)
        {
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(Path.Combine(AppDataDir, "config.json"), JsonConvert.SerializeObject(config));
        }

        public static AppConfig ReadConfig() =>
            JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(Path.Combine(AppDataDir, "config.json")));

        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();
        private static readonly Thread UiThread = StartUiThread();

        private static Thread StartUiThread()
        {
            var thread = new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Runs test on the one thread that owns every form, as the program's UI thread does: Mono
        /// sends each awaited continuation of the forms to the first thread that made one.
        /// </summary>
        public static void Ui(Action test)
        {
            if (Thread.CurrentThread == UiThread) { test(); return; }
            Exception failure = null;
            using var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try { test(); }
                catch (Exception ex) { failure = ex; }
                finally { done.Set(); }
            });
            done.Wait();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Form1 as Program.Main makes it, shown; closed when the test is done.</summary>
        public static void WithForm1(Action<Form1> test) => Ui(() =>
        {
            var form = new Form1();
            try
            {
                form.Show();
                Application.DoEvents();
                test(form);
            }
            finally
            {
                form.Close();
                form.Dispose();
            }
        });

        /// <summary>
        /// Calls open, which shows a modal T, and works that dialog with act once it is up. A
        /// failure inside act closes the dialog and is thrown here.
        /// </summary>
        public static void Modal<T>(Action open, Action<T> act) where T : Form => Ui(() =>
        {
            Exception failure = null;
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (dialog == null) return;
                timer.Stop();
                try { act(dialog); }
                catch (Exception ex) { failure = ex; dialog.Close(); }
            };
            timer.Start();
            open();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        });

        /// <summary>Pumps the UI until done holds, for at most the given seconds.</summary>
        public static bool WaitFor(Func<bool> done, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > until) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();

        public static T Find<T>(Control root, string text) where T : Control =>
            All(root).OfType<T>().First(c => c.Text == text);

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Raises a control's protected On* event method, as its window would.</summary>
        public static void Raise(Control control, string method, EventArgs e) =>
            Method(control.GetType(), method).Invoke(control, new object[] { e });

        public static T Field<T>(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) return (T)field.GetValue(target);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>Calls a private method, static or not, of the target or its type.</summary>
        public static T Call<T>(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            return (T)Method(type, name).Invoke(target is Type ? null : target, args);
        }

        private static MethodInfo Method(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (method != null) return method;
            }
            throw new MissingMethodException(name);
        }
    }
}
