/*
 * Runs a small window that lets a paired Bluetooth device remote-control a running Winamp and get
 * text back. On load a worker thread starts a Bluetooth listener on the service id and accepts one
 * connection per message. Each message is decoded as UTF-16, prefixed with the sender's name and
 * "->", and matched against command strings. Those commands drive Winamp through the Winamp
 * wrapper or through window messages to the Winamp window. Replies such as the current title or
 * playlist entries open a fresh outgoing connection to the device chosen in the combo box, which
 * the search button fills; the worker updates the text box through the synchronization context
 * captured on load.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using WinAmpSDK;
using WaMsgTypes = WinAmpSDK.WA_MsgTypes;

namespace BlueAmp
{
    public partial class Form1 : Form
    {
        public const string ClassName = "Winamp v1.x";
        /// <summary>
        /// Bytes read per incoming message; as UTF-16 this is at most 64 characters.
        /// </summary>
        private const int MaxMessageSize = 128;
        /// <summary>
        /// Number of connection attempts sendMessage makes for one outgoing message.
        /// </summary>
        private const int MaxTries = 3;
        /// <summary>
        /// Suffix Winamp appends to its window title; GetSongTitle strips it to leave the track
        /// text.
        /// </summary>
        public const string StrTtlEnd = " - Winamp";
        /// <summary>
        /// Service id used both by the listener and by outgoing connections, so both ends must use
        /// the same value.
        /// </summary>
        private readonly Guid _serviceName = new Guid("{E075D486-E23D-4887-8AF5-DAA1F6A5B172}");
        private IContainer components;
        /// <summary>
        /// Looked up once when the type is initialized, so it refers to the Winamp window present
        /// then; the playlist queries send to this handle, while GetSongTitle looks the window up
        /// again on each call.
        /// </summary>
        public static IntPtr HWnd = FindWindow(ClassName, null);
        private static BluetoothListener _listener;
        private static bool _listening;
        /// <summary>
        /// Last decoded message, in the form "&lt;remote name&gt;-&gt;&lt;command&gt;", written by
        /// the worker thread.
        /// </summary>
        private static string _str;
        /// <summary>
        /// Path of the current playlist file, left with a trailing newline by the Get_Song branch.
        /// </summary>
        private static string _thissongspath;
        private int _bytesRead;
        private string _deviceAdress;
        private string _strReceived;
        private Winamp _wa;
        /// <summary>
        /// Captured in Form1_Load on the UI thread; the worker posts text-box updates through it
        /// with Send, which blocks until the UI has run them.
        /// </summary>
        private SynchronizationContext _ui;
        private TextBox textBox1;
        private ComboBox comboBox1;
        private Button button2_search;
        private TextBox textBox2;
        private Button button3;
        private Button button1;
        private Button button2;
        private Label label1;
        private NotifyIcon notifyIcon1;
        private GroupBox groupBox1;
        private Button button4;
        private CheckBox checkBox2;
        private LinkLabel linkLabel1;

        public Form1()
        {
            InitializeComponent();
            // Keeps the receive loop running; it also decides whether a receive failure shows an
            // error box.
            _listening = true;
        }


        /// <summary>
        /// Codes for Winamp's window-message interface: WmWaIpc is the message id, the others go in
        /// lParam, and wParam carries an index or position where one is needed.
        /// </summary>
        public enum WaIpc
        {
            WmWaIpc = 0x400,

            IpcGetlistlength = 124,

            IpcSetplaylistpos = 121,

            IpcGetlistpos = 125,

            IpcGetplaylistfile = 211,


            IpcGetplaylisttitle = 212
        }

        /// <summary>
        /// Taken once; ReadStringFromWinampMemory opens this process to read strings whose
        /// addresses Winamp returns.
        /// </summary>
        public static Process WinAmpProcess = Process.GetProcessesByName("Winamp").FirstOrDefault();



        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow
            (string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hwnd, StringBuilder @string, int cch);


        [DllImport("user32")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("Kernel32.dll")]
        public static extern bool ReadProcessMemory(IntPtr hProcess,
                                                    IntPtr lpBaseAddress,
                                                    byte[] lpBuffer,
                                                    uint nSize,
                                                    ref uint lpNumberOfBytesRead);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(
                                                    UInt32 dwDesiredAccess,
                                                    bool bInheritHandle,
                                                    uint dwProcessId);

        [DllImport("KERNEL32.DLL")]
        public static extern int CloseHandle(int handle);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, uint lParam);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            textBox1 = new TextBox();
            comboBox1 = new ComboBox();
            button2_search = new Button();
            textBox2 = new TextBox();
            button3 = new Button();
            button1 = new Button();
            button2 = new Button();
            label1 = new Label();
            notifyIcon1 = new NotifyIcon(components);
            groupBox1 = new GroupBox();
            button4 = new Button();
            checkBox2 = new CheckBox();
            linkLabel1 = new LinkLabel();
            groupBox1.SuspendLayout();
            SuspendLayout();
            textBox1.Location = new System.Drawing.Point(5, 77);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.ScrollBars = ScrollBars.Vertical;
            textBox1.Size = new System.Drawing.Size(186, 86);
            textBox1.TabIndex = 2;
            comboBox1.FormattingEnabled = true;
            comboBox1.Location = new System.Drawing.Point(56, 10);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new System.Drawing.Size(126, 21);
            comboBox1.TabIndex = 3;
            button2_search.Location = new System.Drawing.Point(56, 37);
            button2_search.Name = "button2_search";
            button2_search.Size = new System.Drawing.Size(126, 23);
            button2_search.TabIndex = 4;
            button2_search.Text = "Search for device";
            button2_search.UseVisualStyleBackColor = true;
            button2_search.Click += button2_Click;
            textBox2.Location = new System.Drawing.Point(6, 48);
            textBox2.Name = "textBox2";
            textBox2.Size = new System.Drawing.Size(187, 20);
            textBox2.TabIndex = 6;

            button3.Location = new System.Drawing.Point(6, 19);
            button3.Name = "button3";
            button3.Size = new System.Drawing.Size(75, 23);
            button3.TabIndex = 7;
            button3.Text = "Send text";
            button3.UseVisualStyleBackColor = true;
            button3.Click += button3_Click;

            button1.Location = new System.Drawing.Point(5, 169);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(95, 24);
            button1.TabIndex = 8;
            button1.Text = "Test functions";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            button2.Location = new System.Drawing.Point(188, 8);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(80, 23);
            button2.TabIndex = 9;
            button2.Text = "Put in tray";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click_1;
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(9, 18);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(41, 13);
            label1.TabIndex = 10;
            label1.Text = "Device";
            notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            notifyIcon1.Text = "notifyIcon1";
            notifyIcon1.Visible = true;
            notifyIcon1.MouseDoubleClick += notifyIcon1_MouseDoubleClick;
            groupBox1.Controls.Add(button4);
            groupBox1.Controls.Add(button3);
            groupBox1.Controls.Add(textBox1);
            groupBox1.Controls.Add(textBox2);
            groupBox1.Controls.Add(button1);
            groupBox1.Location = new System.Drawing.Point(11, 93);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(221, 199);
            groupBox1.TabIndex = 11;
            groupBox1.TabStop = false;
            groupBox1.Text = "Bluetooth";
            button4.Location = new System.Drawing.Point(114, 172);
            button4.Name = "button4";
            button4.Size = new System.Drawing.Size(91, 20);
            button4.TabIndex = 9;
            button4.Text = "button4";
            button4.UseVisualStyleBackColor = true;

            // checkBox2
            checkBox2.AutoSize = true;
            checkBox2.Location = new System.Drawing.Point(189, 38);
            checkBox2.Name = "checkBox2";
            checkBox2.Size = new System.Drawing.Size(92, 17);
            checkBox2.TabIndex = 13;
            checkBox2.Text = "Always on top";
            checkBox2.UseVisualStyleBackColor = true;
            checkBox2.CheckedChanged += checkBox2_CheckedChanged;


            linkLabel1.AutoSize = true;
            linkLabel1.Location = new System.Drawing.Point(8, 64);
            linkLabel1.Name = "linkLabel1";
            linkLabel1.Size = new System.Drawing.Size(147, 13);
            linkLabel1.TabIndex = 14;
            linkLabel1.TabStop = true;
            linkLabel1.Text = "http://blueamp.example";
            linkLabel1.LinkClicked += linkLabel1_LinkClicked;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(284, 91);
            Controls.Add(linkLabel1);
            Controls.Add(checkBox2);
            Controls.Add(groupBox1);
            Controls.Add(label1);
            Controls.Add(button2);
            Controls.Add(button2_search);
            Controls.Add(comboBox1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Name = "Form1";
            Text = "BlueAmp";
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Builds the current track name from the Winamp window title. It returns "Not running"
        /// when no window of the Winamp class exists and "unknown" when the title can't be read.
        /// Example: "12. Artist - Song - Winamp" loses the suffix to give "12. Artist - Song"; the
        /// numeric "12" before the first dot is then removed with the dot, and trimming gives
        /// "Artist - Song".
        /// </summary>
        private static string GetSongTitle()
        {
            // Get WinAmp Window Handle
            IntPtr hWinAmp = FindWindow(ClassName, null);

            if (hWinAmp.Equals(IntPtr.Zero))
            {
                return "Not running";
            }

            // Get song title from WinAmp Window Title
            var sb = new StringBuilder(100);
            int iLength = GetWindowText(hWinAmp, sb, sb.Capacity);

            if (iLength <= 0 || iLength > sb.Length)
            // Title cannot be retrieved from WinAmp.
            {
                return "unknown";
            }
            var strTitle = sb.ToString(0, iLength);

            //Find Set in WinAmp Title where the format of set string is "[FormattedSongSpecifier]".
            int iTtlFmtStart = strTitle.IndexOf(StrTtlEnd);
            int iSetStart = strTitle.IndexOf("[");
            int iSetEnd = strTitle.IndexOf("]");

            // When a bracketed part follows the suffix, as in "Song - Winamp [Tag]", only "Tag" is
            // returned; an empty "[]" is passed over because iSetStart + 1 must be below iSetEnd.
            if (iTtlFmtStart >= 0 && iSetStart >= 0 && iTtlFmtStart < iSetStart && iSetEnd >= 0 && iSetStart + 1 < iSetEnd)
            {
                return strTitle.Substring(iSetStart + 1, iSetEnd - iSetStart - 1);
            }

            // The length check keeps a title that is exactly the suffix from being cut to an empty
            // string.
            if (strTitle.EndsWith(StrTtlEnd) && strTitle.Length > StrTtlEnd.Length)
            // No FormattedSongSpecifier present; simply remove StrTtlEnd from the WinAmp title if present
            {
                strTitle = strTitle.Substring(0, strTitle.Length - StrTtlEnd.Length);
            }

            //Remove formatted track number if present
            int iTrackNumLength = strTitle.IndexOf(".");

            // A dot at position 0 is ignored, and a leading part such as "Mr" fails IsNumeric, so
            // only a number before the first dot is removed.
            if (iTrackNumLength > 0 && IsNumeric(strTitle.Substring(0, iTrackNumLength)))
            {
                strTitle = strTitle.Remove(0, iTrackNumLength + 1);
            }

            return strTitle.Trim();
        }


        /// <summary>
        /// Any text double.Parse accepts counts as numeric, so "12" passes while "" and "A1" do
        /// not.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            try
            {
                double.Parse(value);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches a case-sensitive substring of each process name, so "Winamp" also matches a name
        /// such as "WinampAgent".
        /// </summary>
        public bool IsProcessOpen(string name)
        {
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.Contains(name))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Runs on the worker thread started in Form1_Load. Each ReceiveMessage call blocks for one
        /// connection and handles its command; the call before the loop handles the first
        /// connection the same way, but its returned text is not passed to Updatetext.
        /// </summary>
        private void Recieveloop()
        {
            CheckForIllegalCrossThreadCalls = false;
            // _listener is static and created here, so ReceiveMessage cannot accept anything
            // before this line runs.
            _listener = new BluetoothListener(_serviceName);
            _listener.Start();
            _strReceived = ReceiveMessage(MaxMessageSize);

            while (_listening)
            {
                _strReceived = ReceiveMessage(MaxMessageSize);
                // Empty results are not logged.
                if (!string.IsNullOrEmpty(_strReceived))
                {

                    Console.WriteLine(_strReceived);
                    Updatetext();
                }
            }
        }

        private void Updatetext()
        {
            // Send marshals to the UI thread and waits, so the worker does not accept the next
            // message until the box is updated.
            _ui.Send(delegate { textBox1.Text += _strReceived + Environment.NewLine; }, null);
        }

        /// <summary>
        /// Accepts one connection, reads one message of at most bufferLen bytes, closes the
        /// connection and returns the text prefixed with the remote name. Commands compared with ==
        /// must match the whole text after "-&gt;", while skipto, vol: and Get_Song are found with
        /// Contains and may appear anywhere in the text. Any exception, parse errors included,
        /// shows a message box while _listening is true, and _str is returned as it stands.
        /// </summary>
        private string ReceiveMessage(int bufferLen)
        {
            Stream strm = null;

            BluetoothClient acceptedConn = null;

            // One byte larger than MaxMessageSize; Read fills at most bufferLen bytes.
            var arrBytesReceived = new byte[129];

            try
            {
                acceptedConn = _listener.AcceptBluetoothClient();
                strm = acceptedConn.GetStream();
                _bytesRead = strm.Read(arrBytesReceived, 0, bufferLen);
                _ui.Send(delegate { textBox1.Text = textBox1.Text + _str + Environment.NewLine; }, null);
                // A single Read may return fewer bytes than were sent; only the bytes it returned
                // are decoded.
                _str = acceptedConn.RemoteMachineName + "->" + Encoding.Unicode.GetString(arrBytesReceived, 0, _bytesRead);
                // The prev, play, next and skipto commands send a Winamp command and then reply
                // with GetSongTitle; the byte count is Length * 2 because Encoding.Unicode uses
                // two bytes per char.
                if (_str == acceptedConn.RemoteMachineName + "->prev")
                {
                    _wa.SendToWinamp(WaMsgTypes.WM_COMMAND, 40044, 0);
                    string strTitle = GetSongTitle();
                    if (strTitle != null)
                        sendMessage(MaxTries, Encoding.Unicode.GetBytes(strTitle), strTitle.Length * 2);
                }
                if (_str == acceptedConn.RemoteMachineName + "->play")
                {
                    _wa.SendToWinamp(WaMsgTypes.WM_COMMAND, 40045, 0);
                    string strTitle = GetSongTitle();
                    if (strTitle != null)
                        sendMessage(MaxTries, Encoding.Unicode.GetBytes(strTitle), strTitle.Length * 2);
                }
                if (_str == acceptedConn.RemoteMachineName + "->pause")
                {
                    _wa.SendToWinamp(WaMsgTypes.WM_COMMAND, 40046, 0);
                }
                if (_str == acceptedConn.RemoteMachineName + "->stop")
                {
                    _wa.SendToWinamp(WaMsgTypes.WM_COMMAND, 40047, 0);
                }
                if (_str == acceptedConn.RemoteMachineName + "->next")
                {
                    _wa.SendToWinamp(WaMsgTypes.WM_COMMAND, 40048, 0);
                    string strTitle = GetSongTitle();
                    if (strTitle != null)
                        sendMessage(MaxTries, Encoding.Unicode.GetBytes(strTitle), strTitle.Length * 2);
                }

                if (_str == acceptedConn.RemoteMachineName + "->playlist_refresh")
                {
                    // Length and position come back as SendMessage return values, while each title
                    // comes back as an address in Winamp's memory; every entry goes out as its own
                    // "playlistitem:" message, so a playlist of n entries opens n outgoing
                    // connections.
                    int numSongs = SendMessage(HWnd, (int)WaIpc.WmWaIpc, 0, (uint)WaIpc.IpcGetlistlength);
                    int currentSongVar = SendMessage(HWnd, (int)WaIpc.WmWaIpc, 0, (uint)WaIpc.IpcGetlistpos);
                    var songs = new String[numSongs];
                    for (int i = 0; i < numSongs; i++)
                    {
                        songs[i] = ReadStringFromWinampMemory(SendMessage(HWnd, (int)WaIpc.WmWaIpc, i, (uint)WaIpc.IpcGetplaylisttitle));
                        string concat = "playlistitem:" + songs[i].Replace("\0", null);
                        sendMessage(MaxTries, Encoding.Unicode.GetBytes(concat), concat.Length * 2);
                    }
                }

                if (_str.Contains("skipto"))
                {
                    SendMessage(HWnd, (int)WaIpc.WmWaIpc, 0, (uint)WaIpc.IpcGetlistpos);
                    // The position is everything after the first colon, e.g. "Phone->skipto:3"
                    // gives 3; a non-number makes Convert.ToInt32 throw into the catch.
                    string message = _str.Substring(_str.IndexOf(':') + 1);
                    int position = Convert.ToInt32(message);
                    SendMessage(HWnd, (int)WaIpc.WmWaIpc, position, (uint)WaIpc.IpcSetplaylistpos);
                    // After the position is set, the same command the play branch sends starts the
                    // chosen entry.
                    _wa.SendToWinamp(WaMsgTypes.WM_COMMAND, 40045, 0);
                    string strTitle = GetSongTitle();
                    if (strTitle != null)
                        sendMessage(MaxTries, Encoding.Unicode.GetBytes(strTitle), strTitle.Length * 2);
                }
                if (_str == acceptedConn.RemoteMachineName + "->current_song")
                {
                    string strTitle = GetSongTitle();
                    if (strTitle != null)
                        sendMessage(MaxTries, Encoding.Unicode.GetBytes(strTitle), strTitle.Length * 2);
                }
                if (_str.Contains("vol:"))
                {
                    // Skips the name, the two characters of "->" and the four of "vol:". Example:
                    // "Phone->vol:120" gives length 7, and removing 11 characters leaves "120".
                    int length = acceptedConn.RemoteMachineName.Length + 2;
                    string number = _str.Remove(0, length + 4);
                    Convert.ToInt32(number);
                    _wa.Volume = Convert.ToInt32(number);
                }

                // Shuffle and repeat are toggled only when the current state differs, so a
                // repeated command does not flip the state back.
                if (_str == acceptedConn.RemoteMachineName + "->Shuffle_on" && !_wa.ShuffleStatus)
                {
                    _wa.ToggleShuffle();
                    sendMessage(MaxTries, Encoding.Unicode.GetBytes("Shuffle on"), 20);
                }
                if (_str == acceptedConn.RemoteMachineName + "->Shuffle_of" && _wa.ShuffleStatus)
                {
                    _wa.ToggleShuffle();
                    sendMessage(MaxTries, Encoding.Unicode.GetBytes("Shuffle_off"), 22);
                }

                if (_str == acceptedConn.RemoteMachineName + "->Repeat_on" && !_wa.RepeatStatus)
                {
                    _wa.ToggleRepeat();
                }
                if (_str == acceptedConn.RemoteMachineName + "->Repeat_off" && _wa.RepeatStatus)
                {
                    _wa.ToggleRepeat();
                }
                // The text after the colon is used as the OBEX target address, and the current
                // playlist file is pushed to it under its own file name.
                if (_str.Contains("Get_Song"))
                {
                    // Get filename of current playlist item.
                    int numSongs = SendMessage(HWnd, (int)WaIpc.WmWaIpc, 0, (uint)WaIpc.IpcGetlistlength);
                    int currentSongVar = SendMessage(HWnd, (int)WaIpc.WmWaIpc, 0, (uint)WaIpc.IpcGetlistpos);
                    var songs = new string[numSongs];
                    for (var i = 0; i < numSongs; i++)
                    {
                        songs[currentSongVar] = ReadStringFromWinampMemory(SendMessage(HWnd, (int)WaIpc.WmWaIpc, currentSongVar, (uint)WaIpc.IpcGetplaylistfile));
                        _thissongspath = songs[currentSongVar] + Environment.NewLine;
                    }

                    // Remove the null characters and the line break from the string.
                    var selectedFilePath = _thissongspath.Replace("\0", null).Replace(Environment.NewLine, null);
                    string fileName = Path.GetFileName(selectedFilePath);
                    int colonPosition = _str.IndexOf(":");
                    string copyFromAfterColon = _str.Substring(colonPosition + 1);
                    var uri = new Uri("obex://" + copyFromAfterColon + "//" + fileName);
                    var request = new ObexWebRequest(uri);
                    request.ReadFile(selectedFilePath);
                    var response = (ObexWebResponse)request.GetResponse();
                    response.Close();
                }
            }
            catch (Exception)
            {
                if (_listening)
                {
                    MessageBox.Show("Error listening to incoming message");
                }
            }
            finally
            {
                // The stream and connection are closed whether or not the command succeeded, so
                // every message uses its own connection.
                if (strm != null)
                    strm.Close();
                if (acceptedConn != null)
                    acceptedConn.Close();
            }

            return _str;
        }

        /// <summary>
        /// Opens a new outgoing connection on the service id to the device selected in comboBox1,
        /// writes bufferLen bytes and closes it. A SocketException on connect clears cli so the
        /// loop tries again, up to numRetries attempts; with no device selected it shows a prompt
        /// and sends nothing.
        /// </summary>
        private void sendMessage(int numRetries, byte[] buffer, int bufferLen)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            BluetoothClient cli = null;
            // The loop stops at the first connection that succeeds, since cli then stays non-null.
            for (int trys = 0; (cli == null) & (trys < numRetries); ++trys)
            {
                try
                {
                    cli = new BluetoothClient();

                    if (comboBox1.SelectedItem != null)
                    {
                        var device = ((BluetoothDeviceInfo)comboBox1.SelectedItem).DeviceAddress;
                        cli.Connect(new BluetoothEndPoint(device, _serviceName));
                    }
                    else
                    {
                        MessageBox.Show("Please add a device with the search function and pair it first.");
                        return;

                    }


                }
                catch (SocketException)
                {
                    cli = null;
                    if (trys >= numRetries)
                    {
                        // Out of retries, the error is real.
                        throw;
                    }
                }
            }
            // Reached with cli null only when every attempt failed.
            if (cli == null)
            {
                MessageBox.Show("Error establishing contact");

                return;
            }
            Stream strm = null;
            try
            {
                strm = cli.GetStream();
                strm.Write(buffer, 0, bufferLen);
            }
            catch (Exception)
            {
                MessageBox.Show("Error sending");
            }
            finally
            {
                if (strm != null)
                    strm.Close();
                cli.Close();
            }
        }

        /// <summary>
        /// For the playlist queries, SendMessage returns addresses inside Winamp's process, so the
        /// string is copied out with ReadProcessMemory. Up to 500 bytes are read, decoded with the
        /// system default code page and cut at the first null character; if the read fails the
        /// result is the empty string.
        /// </summary>
        private static String ReadStringFromWinampMemory(int winampMemoryAddress)
        {
            String text = "";
            // PROCESS_VM_READ
            IntPtr processHandle = OpenProcess(0x0010, false, (uint)WinAmpProcess.Id);
            var buffer = new byte[500]; // will read up to 500 bytes. may be more or less

            uint bytesRead = 0;
            var readAddress = new IntPtr(winampMemoryAddress);
            if (ReadProcessMemory(processHandle, readAddress, buffer, 500, ref bytesRead))
            {
                text = Encoding.Default.GetString(buffer).Split('\0')[0];
            }

            return text;
        }

        /// <summary>
        /// Binds the discovered devices to comboBox1, showing their names; sendMessage later
        /// connects to the selected item's address.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            var cli = new BluetoothClient();
            comboBox1.DataSource = cli.DiscoverDevices(6);
            comboBox1.DisplayMember = "DeviceName";
            Cursor.Current = Cursors.Default;
        }


        /// <summary>
        /// Sends the typed text as UTF-16 to the selected device, then clears the box for the next
        /// entry.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            sendMessage(MaxTries, Encoding.Unicode.GetBytes(textBox2.Text), textBox2.Text.Length * 2);
            textBox2.Text = string.Empty;
            textBox2.Focus();
        }

        /// <summary>
        /// _wa and _ui must be set before the worker starts, because ReceiveMessage uses both as
        /// soon as a message arrives.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            _wa = new Winamp(true);
            _ui = SynchronizationContext.Current;
            // A new Thread is a foreground thread by default, so while it waits in
            // AcceptBluetoothClient it keeps the process alive.
            var receiveThread = new Thread(Recieveloop);
            receiveThread.Start();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            _wa.ToggleShuffle();
        }

        /// <summary>
        /// Hides the form into the tray; a double-click on the tray icon reverses this.
        /// </summary>
        private void button2_Click_1(object sender, EventArgs e)
        {
            ShowInTaskbar = false;
            Hide();
            notifyIcon1.Visible = true;
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowInTaskbar = true;
            Show();
            notifyIcon1.Visible = false;
        }

        /// <summary>
        /// Because the foreground receive thread would keep the process running, the first process
        /// whose name starts with "BlueAmp" is killed; the Dispose call after the kill may not get
        /// to run.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            notifyIcon1.Dispose();
            FindAndKillProcess("BlueAmp");
            Dispose();
        }

        /// <summary>
        /// Stops at the first match, so at most one process is killed.
        /// </summary>
        private static void FindAndKillProcess(string name)
        {
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.StartsWith(name))
                {
                    process.Kill();
                    break;
                }
            }
        }

        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            // Ticking the box keeps the window above other windows; unticking clears it.
            TopMost = checkBox2.Checked;
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://blueamp.example");
        }
    }
}
