using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaludVisual.Tests;

/// <summary>
/// Profiles under a temp folder: this test process's own (set before any registry access) and a
/// fresh one for each program a test starts. Nothing touches the real home.
/// </summary>
internal static class Profile
{
    public static readonly string Home = NewHome();

    public static string InstallDir => InstallDirOf(Home);

    public static string GammaLog => Path.Combine(Home, "gamma.log");

    [ModuleInitializer]
    internal static void UseOwnProfile()
    {
        foreach (var pair in Env(Home))
            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        // Mono keeps HKCU under the home it read at start-up, whatever HOME says later.
        typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")!
            .GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic)!
            .SetValue(null, Path.Combine(Home, ".mono", "registry"));
    }

    public static string NewHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "saludvisual-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    public static Dictionary<string, string> Env(string home) => new()
    {
        ["HOME"] = home,
        ["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share"),
        ["XDG_CONFIG_HOME"] = Path.Combine(home, ".config"),
        ["XDG_DESKTOP_DIR"] = Path.Combine(home, "Desktop"),
        ["SALUDVISUAL_STUB_GAMMA_LOG"] = Path.Combine(home, "gamma.log"),
    };

    public static string InstallDirOf(string home) => Path.Combine(home, ".local", "share", "SaludVisual");

    /// <summary>The two shortcut places the uninstall cleans: the Programs folder and the desktop.</summary>
    public static string[] ShortcutsOf(string home) =>
    [
        Path.Combine(home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "Salud Visual.lnk"),
        Path.Combine(home, "Desktop", "Salud Visual.lnk"),
    ];

    public static void PutShortcuts(string home)
    {
        foreach (var lnk in ShortcutsOf(home))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
            File.WriteAllText(lnk, "lnk");
        }
    }

    /// <summary>Empties this process's profile: app settings, Run values, uninstall key, files.</summary>
    public static void Reset()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\ScreenTintAuto", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SaludVisual", false);
        using (var run = Registry.CurrentUser.CreateSubKey(Reg.RunKey))
        {
            run.DeleteValue("SaludVisual", false);
            run.DeleteValue("ScreenTintAuto", false);
        }

        if (Directory.Exists(InstallDir))
            Directory.Delete(InstallDir, true);
        File.Delete(GammaLog);
        foreach (var lnk in ShortcutsOf(Home))
            File.Delete(lnk);
        Environment.SetEnvironmentVariable("SALUDVISUAL_STUB_REFUSE_GAMMA", null);
        Environment.SetEnvironmentVariable("SALUDVISUAL_STUB_ADAPTER", null);
    }
}

/// <summary>Registry reads: this process's through the API, another profile's from Mono's files.</summary>
internal static class Reg
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SaludVisual";
    public const string ConfigKey = @"Software\ScreenTintAuto";

    public static object? Get(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name);
    }

    public static void Set(string key, string name, object value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(key);
        k.SetValue(name, value);
    }

    public static bool Exists(string key)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k is not null;
    }

    private static string KeyDir(string home, string key) =>
        Path.Combine(home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'));

    public static string? Get(string home, string key, string name)
    {
        var file = Path.Combine(KeyDir(home, key), "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;
    }

    public static bool Exists(string home, string key) => Directory.Exists(KeyDir(home, key));

    /// <summary>Leaves what an older install left in another profile: its config key and Run value.</summary>
    public static void SeedOlderInstall(string home)
    {
        foreach (var (key, xml) in new[]
                 {
                     (ConfigKey, "<values><value name=\"Intensity\" type=\"int\">2</value></values>"),
                     (RunKey, "<values><value name=\"ScreenTintAuto\" type=\"string\">\"/old/ScreenTintAuto.exe\"</value></values>"),
                 })
        {
            Directory.CreateDirectory(KeyDir(home, key));
            File.WriteAllText(Path.Combine(KeyDir(home, key), "values.xml"), xml);
        }
    }
}

/// <summary>The built programs, started as their users start them: mono and the exe.</summary>
internal static class Exe
{
    public static string Built(string fileName) => Path.Combine(AppContext.BaseDirectory, fileName);

    public static string CopyTo(string dir, params string[] fileNames)
    {
        Directory.CreateDirectory(dir);
        foreach (var name in fileNames)
            File.Copy(Built(name), Path.Combine(dir, name), true);
        return Path.Combine(dir, fileNames[0]);
    }

    public static Process Start(string exe, string home, string args = "")
    {
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false };
        foreach (var pair in Profile.Env(home))
            psi.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(psi)!;
    }

    public static int Run(string exe, string home, string args)
    {
        using var p = Start(exe, home, args);
        Assert.True(p.WaitForExit(120_000), exe + " did not end");
        return p.ExitCode;
    }

    /// <summary>
    /// Ends the SaludVisual processes that run from the given profile. Under Mono they are named
    /// after the mono binary, so they are found by their command line.
    /// </summary>
    public static void EndAppsOf(string home)
    {
        foreach (var proc in Directory.GetDirectories("/proc"))
        {
            try
            {
                var cmdline = File.ReadAllText(Path.Combine(proc, "cmdline"));
                if (cmdline.Contains(home) && cmdline.Contains("SaludVisual"))
                    Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill();
            }
            catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// A process that the system names SaludVisual, as Windows names the running app (under Mono
    /// the app itself is named after the mono binary).
    /// </summary>
    public static Process StartNamedSaludVisual(string home)
    {
        var program = Path.Combine(home, "SaludVisual");
        File.Copy("/bin/sleep", program, true);
        return Process.Start(new ProcessStartInfo(program, "300") { UseShellExecute = false })!;
    }
}

/// <summary>A stand-in server from stubs/, on a free port of 127.0.0.1.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process _process;

    public StandIn(string script, params string[] args)
    {
        var psi = new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(StubsDir, script) }.Concat(args).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        _process = Process.Start(psi)!;
        Url = "http://127.0.0.1:" + _process.StandardOutput.ReadLine() + "/";
    }

    public string Url { get; }

    public static string StubsDir
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs");
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// The UI thread of the program's kind: STA with a message loop. One for the whole run, since
/// Mono's WinForms posts every synchronization-context callback to the first such thread.
/// </summary>
internal static class Ui
{
    private static readonly SynchronizationContext Context = StartLoop();

    private static SynchronizationContext StartLoop()
    {
        SynchronizationContext? context = null;
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
            }
            catch (Exception ex)
            {
                failure = ex;
                ready.Set();
                return;
            }
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        return context!;
    }

    /// <summary>Runs the body on the UI thread and waits for it.</summary>
    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        Assert.True(((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(3)), "the UI thread did not finish");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Keeps the loop pumping until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    public static Task Pump(int ms = 300) => Task.Delay(ms);

    /// <summary>When a visible form of type T shows (a modal one too), runs the action on it once.</summary>
    public static Task<T> OnForm<T>(Action<T>? act = null) where T : Form
    {
        var done = new TaskCompletionSource<T>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(f => f.Visible);
            if (form is null)
                return;
            timer.Stop();
            timer.Dispose();
            try
            {
                act?.Invoke(form);
                done.TrySetResult(form);
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        };
        timer.Start();
        return done.Task;
    }

    /// <summary>Answers the next message box with the button captioned so; gives the box's text.</summary>
    public static Task<string> AnswerBox(string button)
    {
        var text = new TaskCompletionSource<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().ToList()
                .FirstOrDefault(f => f.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm");
            if (box is null)
                return;
            timer.Stop();
            timer.Dispose();
            text.TrySetResult((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(box)!);
            // The box may run on another thread (the licence check's); its own loop takes the click.
            box.BeginInvoke(new Action(() => Find<Button>(box, button).PerformClick()));
        };
        timer.Start();
        return text.Task;
    }

    public static T Find<T>(Control root, string text) where T : Control =>
        FindAll<T>(root).FirstOrDefault(c => c.Text == text) ?? throw new InvalidOperationException($"no {typeof(T).Name} '{text}'");

    public static IEnumerable<T> FindAll<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t)
                yield return t;
            foreach (var inner in FindAll<T>(c))
                yield return inner;
        }
    }

    public static bool Shown(Control c) => c.Visible && (c.Parent is null || Shown(c.Parent));
}
