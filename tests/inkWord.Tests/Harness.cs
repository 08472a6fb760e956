/*
 * Shared test plumbing. A python server is started once on a free loopback port and given a
 * per-process temp folder, and helpers open a WebBoardForm, queue script as the page would, and
 * pump the WinForms loop until the browser text shows what a test waits for. Dialogs are answered
 * from Application.Idle handlers, because while the program sits in ShowDialog the test thread is
 * inside that modal loop. Start removes any such handlers a previous test left hooked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CefSharp.WinForms;
using WebBoardWindow;
using Xunit;

namespace inkWord.Tests
{
    // Starts the program as Program.Main does, on the stand-in page served by stubs/server.py, and
    // drives it as a user and the page would.
    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramCollection>, IDisposable
    {
        /// <summary>
        /// Runs once after every test in the "program" collection and stops the server that the
        /// first use of Harness started.
        /// </summary>
        public void Dispose()
        {
            Harness.Server.Kill();
        }
    }

    static class Harness
    {
        public static Process Server;
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "inkword-tests-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Reading this field starts the server, so the first use of any Harness member launches
        /// it; Root and Data, declared above, are already set because static initializers run in
        /// order.
        /// </summary>
        public static readonly int Port = StartServer();
        public static readonly string Url = "http://127.0.0.1:" + Port + "/";

        /// <summary>
        /// Idle handlers still waiting for dialogs; Start unhooks all of them, so answers that one
        /// test set up but never used cannot click dialogs in the next.
        /// </summary>
        private static readonly List<EventHandler> answering = new List<EventHandler>();

        public static WebBoardForm Start(string schoolUrl)
        {
            answering.ForEach(h => Application.Idle -= h);
            answering.Clear();
            WebBoardForm form = new WebBoardForm();
            form.schoolUrl = schoolUrl;
            form.Show();
            return form;
        }

        public static WebBoardForm StartOnPage()
        {
            WebBoardForm form = Start(Url);
            Shows(form, "page loaded, version 3.2.0");
            return form;
        }

        public static ChromiumWebBrowser Browser(Form form)
        {
            return form.Controls.OfType<ChromiumWebBrowser>().Single();
        }

        // What the page runs, as it calls WindowsInterface.
        public static void Page(Form form, string script)
        {
            // The script is only queued here; it runs later on the UI thread, so callers pump
            // (usually through Shows) before looking for its effect.
            Browser(form).GetBrowser().MainFrame.ExecuteJavaScriptAsync(script);
        }

        public static void Shows(Form form, string text)
        {
            // Waits until text appears anywhere in the browser's text; on timeout the failure
            // message carries the whole text.
            Pump(() => Browser(form).Text.Contains(text), () => Browser(form).Text);
        }

        // Runs the message loop, with its idle time, until done.
        public static void Pump(Func<bool> done, Func<string> shown = null, int seconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                // Checked before each pass, so a condition that never holds ends in a failed
                // assertion after 20 seconds by default.
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out " + shown?.Invoke());
                Application.DoEvents();
                // Idle is raised by hand so that the handlers OnDialog adds run on every pass,
                // even when DoEvents finds nothing to do.
                Application.RaiseIdle(EventArgs.Empty);
                Thread.Sleep(10);
            }
        }

        // Answers the MessageForms that show next with their OK or Cancel button, in turn, and gives their messages.
        public static List<string> Answer(params DialogResult[] results)
        {
            List<string> messages = new List<string>();
            // The nth dialog found gets results[n-1]: with Answer(OK, Cancel) the first
            // MessageForm is accepted and the second cancelled, and then the handler unhooks. The
            // list fills only as dialogs are answered, so callers read it after pumping.
            OnDialog(f => f is MessageForm, f =>
            {
                messages.Add(f.Controls.OfType<Label>().Single().Text);
                ((Button)(results[messages.Count - 1] == DialogResult.OK ? f.AcceptButton : f.CancelButton)).PerformClick();
            }, results.Length);
            return messages;
        }

        // Answers the next open or save file dialog with path, and gives the file name it offered.
        public static List<string> PickFile(string path)
        {
            List<string> offered = new List<string>();
            OnDialog(f => f.GetType().Name == "DialogForm", f =>
            {
                // Of the dialog's combo boxes, the editable one (DropDown style) is taken as the
                // file name box; Single throws unless there is exactly one.
                ComboBox fileName = f.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                offered.Add(fileName.Text);
                fileName.Text = path;
                ((Button)f.AcceptButton).PerformClick();
            }, 1);
            return offered;
        }

        public static void OnDialog(Func<Form, bool> isDialog, Action<Form> answer, int count)
        {
            HashSet<Form> answered = new HashSet<Form>();
            EventHandler handler = null;
            handler = (s, e) =>
            {
                // Only a modal, visible form that passes isDialog and has not been answered
                // counts. Idle keeps firing inside a modal loop, which is how this runs while the
                // program waits in ShowDialog.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && isDialog(f) && !answered.Contains(f));
                if (dialog != null)
                {
                    // The dialog is recorded, and on the last one the handler is unhooked, before
                    // answer runs, because answering can lead the program to open another dialog
                    // and raise Idle again before answer returns.
                    answered.Add(dialog);
                    if (answered.Count == count)
                    {
                        Application.Idle -= handler;
                        answering.Remove(handler);
                    }
                    answer(dialog);
                }
            };
            answering.Add(handler);
            Application.Idle += handler;
        }

        // Writes a program that leaves its path + ".started" when it is started, and gives its path.
        public static string Launchable(string name)
        {
            string program = Path.Combine(Data, name);
            File.Delete(program + ".started");
            // A shell script, so this needs /bin/sh and chmod; creating the marker file is all it
            // does.
            File.WriteAllText(program, "#!/bin/sh\ntouch " + program + ".started\n");
            Process.Start(new ProcessStartInfo("chmod", "+x " + program) { UseShellExecute = false }).WaitForExit();
            return program;
        }

        private static string FindRoot(string folder)
        {
            // Walks up from the test binaries until a folder holds stubs. TrimEnd makes
            // /repo/tests/bin/ step to /repo/tests instead of just dropping its slash. If no
            // folder up to the root has stubs, Path.Combine gets null and throws.
            return Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        private static int StartServer()
        {
            // Created first, because the server is given this folder when it starts.
            Directory.CreateDirectory(Data);
            // Port 0 lets the system pick a free loopback port, which is read and then released so
            // that server.py can bind it.
            TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = Process.Start(new ProcessStartInfo("python3", "stubs/server.py " + port + " " + Data) { WorkingDirectory = Root, UseShellExecute = false });
            // Retries a TCP connection until the server listens, failing after Pump's 20 seconds.
            Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            return port;
        }
    }
}
