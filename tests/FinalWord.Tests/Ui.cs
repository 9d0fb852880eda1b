using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FinalWord.Tests
{
    /// <summary>
    /// Drives forms on the test thread as a user would: shows them, clicks, and answers message
    /// boxes while the message loop runs.
    /// </summary>
    internal static class Ui
    {
        public static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        private static readonly BlockingCollection<Action> Work = StartUiThread();

        /// <summary>
        /// Runs a test's body on the one thread that owns every form, so that awaits in the forms'
        /// handlers come back to it.
        /// </summary>
        public static void Run(Action body)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
                    done.Set();
                });
                done.Wait();
            }

            failure?.Throw();
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public static T Show<T>(T form) where T : Form
        {
            form.Show();
            Pump(() => false, 300);
            return form;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Runs the message loop until the condition holds or the time is up; returns the condition.
        /// </summary>
        public static bool Pump(Func<bool> until, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                if (until())
                    return true;
                Thread.Sleep(10);
            }

            return until();
        }

        public static short[] ReadSamples(string fileName)
        {
            using (var reader = new WaveFileReader(Path.Combine(DataDir, fileName)))
            {
                var bytes = new byte[reader.Length];
                reader.Read(bytes, 0, bytes.Length);
                var samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                return samples;
            }
        }
    }

    /// <summary>
    /// Answers each message box that opens on this thread, and keeps its caption.
    /// </summary>
    internal sealed class MessageBoxAnswerer : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly HashSet<Form> _answered = new HashSet<Form>();

        public MessageBoxAnswerer(DialogResult answer)
        {
            Answer = answer;
            _timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // A box stays open until its loop runs again; it is counted once.
                    if (_answered.Add(box))
                        Captions.Add(box.Text);
                    box.DialogResult = Answer;
                }
            };
            _timer.Start();
        }

        public DialogResult Answer { get; set; }

        public List<string> Captions { get; } = new List<string>();

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>
    /// A license server on 127.0.0.1 that answers every request with the status and body given.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestServer(int status, string body)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch { return; }
                    using (var reader = new StreamReader(context.Request.InputStream))
                        LastRequest = reader.ReadToEnd();
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public string LastRequest { get; private set; }

        /// <summary>
        /// A url on which nothing listens.
        /// </summary>
        public static string Unreachable
        {
            get { return "http://127.0.0.1:" + FreePort() + "/license/lookup"; }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
