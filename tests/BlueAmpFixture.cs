using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InTheHand.Net.Sockets;
using Xunit;

namespace BlueAmp.Tests
{
    /// <summary>
    /// One stand-in winamp on three small files, one Form1 shown as Program.Main shows it, and the stand-in
    /// phone started beside them and chosen in the Device box: Form1 keeps Winamp in statics, so all tests share them.
    /// </summary>
    public sealed class BlueAmpFixture : IDisposable
    {
        public readonly BlockingCollection<string> Winamp = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Phone = new BlockingCollection<string>();
        public readonly string PhoneFolder;
        /// <summary>
        /// The folder name includes the test process id so that concurrent test runs never share
        /// song files.
        /// </summary>
        public readonly string Songs = Path.Combine(Path.GetTempPath(), "blueamp-tests-" + Process.GetCurrentProcess().Id);
        public Form1 Form;
        /// <summary>
        /// The winamp, Phone.exe and BlueAmp.exe are started from this folder, beside the assembly
        /// that holds Form1.
        /// </summary>
        public static readonly string Here = Path.GetDirectoryName(new Uri(typeof(Form1).Assembly.CodeBase).LocalPath);
        private readonly Process _winamp;
        private readonly Process _phone;
        private SynchronizationContext _ui;

        public BlueAmpFixture()
        {
            PhoneFolder = Directory.CreateDirectory(Path.Combine(Songs, "phone")).FullName;
            foreach (var song in new[] { "alpha.mp3", "beta.mp3", "gamma.ogg" })
                File.WriteAllText(Path.Combine(Songs, song), "the bytes of " + song);
            _winamp = Start(Path.Combine(Here, "winamp"), "alpha.mp3 beta.mp3 gamma.ogg", Songs, Winamp);
            // This waits for winamp's first line so that it is running before Form1 is created.
            Next(Winamp);
            // This is set before Form1 exists; Air reads it on each use, so the phone prints
            // BlueAmp's messages as "BlueAmp: ...".
            Environment.SetEnvironmentVariable("BLUETOOTH_NAME", "BlueAmp");
            var shown = new ManualResetEventSlim();
            // WinForms needs its own STA thread here, because Application.Run blocks until the
            // window closes.
            var ui = new Thread(() =>
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Form = new Form1();
                Form.Shown += delegate
                {
                    // Only inside Run does Current hold the form's context, so it is captured at
                    // Shown, and Do must not be used before shown is set.
                    _ui = SynchronizationContext.Current;
                    shown.Set();
                };
                Application.Run(Form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            shown.Wait();
            _phone = StartPhone("Phone", Phone);
            // The phone is started before the search so that Reset can choose it in the Device
            // box.
            Do(() => Click("button2_search"));
        }

        /// <summary>Where the process announces BlueAmp's Bluetooth service while it listens.</summary>
        public static string ServiceFile(Process process)
        {
            // With no BLUETOOTH_ADDRESS set, the address is the process id in 12 hex digits and
            // the Guid is written in lower case; for example, id 4660 gives "000000001234.e075…".
            return Path.Combine(Path.GetTempPath(), "bluetooth", process.Id.ToString("X12") + ".e075d486-e23d-4887-8af5-daa1f6a5b172");
        }

        /// <summary>Starts a stand-in phone of that name and waits till it listens.</summary>
        public Process StartPhone(string name, BlockingCollection<string> lines)
        {
            // The path is quoted so that spaces in it survive; Next waits for the "Phone
            // <address>" line, which is printed only after both listeners have started.
            var phone = Start("mono", '"' + Path.Combine(Here, "Phone.exe") + "\" " + name, PhoneFolder, lines);
            Next(lines);
            return phone;
        }

        private static Process Start(string program, string arguments, string folder, BlockingCollection<string> lines)
        {
            // UseShellExecute must be false for the redirects; stdin is redirected so that Send
            // can type on the phone.
            var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (sender, e) =>
            {
                // Null Data marks the end of the output.
                if (e.Data != null)
                    lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>The next line the process printed.</summary>
        public string Next(BlockingCollection<string> lines)
        {
            string line;
            Assert.True(lines.TryTake(out line, 15000), "nothing printed");
            return line;
        }

        /// <summary>Forgets what was printed and chooses the phone in the Device box.</summary>
        public void Reset()
        {
            string line;
            // Because || short-circuits, winamp is drained before the phone, and the loop ends
            // only when both are empty.
            while (Winamp.TryTake(out line) || Phone.TryTake(out line))
            {
            }
            // First throws if no "Phone" is listed, for example when the search missed it.
            Choose("Phone");
        }

        /// <summary>Chooses the device of that name in the Device box.</summary>
        public void Choose(string name)
        {
            Do(() =>
            {
                var box = (ComboBox)Control("comboBox1");
                box.SelectedItem = box.Items.Cast<BluetoothDeviceInfo>().First(device => device.DeviceName == name);
            });
        }

        /// <summary>Waits for a message box, closes it on its own thread and gives its text.</summary>
        public string CloseMessageBox()
        {
            Form box = null;
            // This polls every 100 ms for up to 10 s; any other form that has a handle is taken to
            // be the message box.
            for (var i = 0; i < 100 && box == null; i++, Thread.Sleep(100))
                box = Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != Form && form.IsHandleCreated));
            Assert.NotNull(box);
            // Mono's message box keeps its text in this field
            var text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            // The box is closed on its own thread, which is the one that clicked, while the form's
            // thread may be blocked waiting on it.
            box.Invoke(new Action(box.Close));
            return (string)text.GetValue(box);
        }

        /// <summary>Types a line on the phone.</summary>
        public void Send(string line)
        {
            _phone.StandardInput.WriteLine(line);
            // The flush lets the line reach the phone now instead of staying in the buffer.
            _phone.StandardInput.Flush();
        }

        /// <summary>Sets the stand-in winamp's state with an IPC message, as Form1 sends them.</summary>
        public void Set(uint ipc, int value)
        {
            Form1.SendMessage(Form1.HWnd, (int)Form1.WaIpc.WmWaIpc, value, ipc);
            // This waits until winamp prints, so its state is set before the test goes on.
            Next(Winamp);
        }

        public Control Control(string name)
        {
            // The search includes nested controls; indexing [0] throws if no control has that
            // name.
            return Form.Controls.Find(name, true)[0];
        }

        public void Click(string button)
        {
            ((Button)Control(button)).PerformClick();
        }

        /// <summary>Runs the action on the window's thread, which outlives the window's handle.</summary>
        public T Do<T>(Func<T> action)
        {
            var result = default(T);
            _ui.Send(state => result = action(), null);
            return result;
        }

        public void Do(Action action)
        {
            _ui.Send(state => action(), null);
        }

        public void Dispose()
        {
            _phone.Kill();
            _winamp.Kill();
            Directory.Delete(Songs, true);
        }
    }

    /// <summary>
    /// All test classes in the "BlueAmp" collection share one fixture and run one after another.
    /// </summary>
    [CollectionDefinition("BlueAmp")]
    public class BlueAmpCollection : ICollectionFixture<BlueAmpFixture>
    {
    }
}
