using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.WifiAnalyzer.Tests
{
    // Runs window tests on one long-lived thread: Mono's WinForms ties a window to the thread
    // that made it, and xunit may run each test on another.
    internal static class Gui
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        static Gui()
        {
            var thread = new Thread(delegate ()
            {
                foreach (Action a in queue.GetConsumingEnumerable())
                    a();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action test)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(delegate
                {
                    try { test(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                throw new Exception(error.Message, error);
        }

        // Pumps the message loop until the condition holds; false when it timed out.
        public static bool Until(Func<bool> condition, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                Application.DoEvents();
                if (condition()) return true;
                if (DateTime.Now > end) return false;
                Thread.Sleep(10);
            }
        }

        public static void Wait(int ms) { Until(() => false, ms); }

        // The window as Program.Main makes it, shown, with its first content on screen.
        public static MainWindow Open(bool demo, string simulate, Size? client = null)
        {
            var w = new MainWindow(demo, simulate);
            w.Show();
            if (client.HasValue) w.ClientSize = client.Value;
            Assert.True(Until(() => Subtitle(w) != null && !Subtitle(w).StartsWith("Scanning", StringComparison.Ordinal)), "no content: " + Subtitle(w));
            Wait(50);
            return w;
        }

        public static string Subtitle(AppWindow w) { return w.Header.Subtitle; }

        public static T Field<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        // The cards on screen, top to bottom, left to right.
        public static List<CardBase> Cards(AppWindow w)
        {
            return All<CardBase>(w).Where(c => c.Parent != null && !(c.Parent is CardBase))
                .OrderBy(c => c.Top).ThenBy(c => c.Left).ToList();
        }

        public static FlatButton Button(Control root, string textStart)
        {
            FlatButton b = All<FlatButton>(root).FirstOrDefault(x => x.Visible && x.Text.StartsWith(textStart, StringComparison.Ordinal));
            Assert.True(b != null, "no button " + textStart);
            return b;
        }

        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        // Runs the action, closes the message box it opens and returns the box's text.
        public static string Dialog(Action action)
        {
            string text = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box == null) return;
                text = string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)));
                box.Close();
            };
            timer.Start();
            action();
            Until(() => text != null, 3000);
            timer.Dispose();
            return text;
        }
    }

    // A scenario for the wlanapi stand-in, written to a temporary file for one test.
    internal sealed class Scenario : IDisposable
    {
        private readonly string file = Path.GetTempFileName();

        public Scenario(string text)
        {
            Write(text);
            Environment.SetEnvironmentVariable("WLANAPI_SCENARIO", file);
        }

        // The stand-in reads the file again at every call, as a running program would see it.
        public void Write(string text) { File.WriteAllText(file, text); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WLANAPI_SCENARIO", null);
            File.Delete(file);
        }
    }
}
