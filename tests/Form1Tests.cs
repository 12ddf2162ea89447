using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BlueAmp.Tests
{
    [Collection("BlueAmp")]
    public class Form1Tests
    {
        /// <summary>
        /// IPC numbers passed to f.Set; SetShuffle and SetRepeat are the same values the stub
        /// Winamp uses for setting shuffle and repeat.
        /// </summary>
        private const uint SetPlaylistPos = 121, SetShuffle = 252, SetRepeat = 253;
        private readonly BlueAmpFixture f;

        public Form1Tests(BlueAmpFixture fixture)
        {
            f = fixture;
            f.Reset();
        }

        [Fact]
        public void TestFunctionsTogglesShuffleTrayHidesAndAlwaysOnTopIsTopmost()
        {
            // Shuffle is forced off first, so button1 must print "shuffle on" whatever an earlier
            // test left.
            f.Set(SetShuffle, 0);
            f.Do(() => f.Click("button1"));
            Assert.Contains("| shuffle on |", f.Next(f.Winamp));

            f.Do(() => ((CheckBox)f.Control("checkBox2")).Checked = true);
            Assert.True(f.Do(() => f.Form.TopMost));
            // Unchecked again so that later tests, which share this form, do not find it topmost.
            f.Do(() => ((CheckBox)f.Control("checkBox2")).Checked = false);

            f.Do(() => f.Click("button2"));
            Assert.False(f.Do(() => f.Form.Visible));
            // The form is shared, so it is shown again after button2 hid it, with ShowInTaskbar
            // set back on.
            f.Do(() =>
            {
                f.Form.ShowInTaskbar = true;
                f.Form.Show();
            });
        }

        [Fact]
        public void SearchListsThePhoneByName()
        {
            f.Do(() => f.Click("button2_search"));
            var box = (ComboBox)f.Control("comboBox1");
            // The box holds BluetoothDeviceInfo objects, so the items are compared by their
            // display text from GetItemText.
            Assert.Contains("Phone", f.Do(() => box.Items.Cast<object>().Select(box.GetItemText).ToList()));
        }

        [Fact]
        public void SendTextReachesTheChosenDeviceAndNeedsOne()
        {
            f.Do(() => f.Control("textBox2").Text = "hello phone");
            f.Do(() => f.Click("button3"));
            // The phone prints "<sender name>: <text>", and the sender name is "BlueAmp" because
            // the fixture set BLUETOOTH_NAME before Form1 started.
            Assert.Equal("BlueAmp: hello phone", f.Next(f.Phone));

            f.Do(() => ((ComboBox)f.Control("comboBox1")).SelectedIndex = -1);
            f.Do(() => f.Control("textBox2").Text = "unsent");
            // The click runs on another thread because the message box blocks the window's thread
            // until CloseMessageBox closes it.
            new Thread(() => f.Do(() => f.Click("button3"))).Start();
            Assert.Equal("Please add a device with the search function and pair it first.", f.CloseMessageBox());
            string line;
            // Waits one second to be sure the unsent text never reached the phone; the taken line,
            // if any, is the failure message.
            Assert.False(f.Phone.TryTake(out line, 1000), line);

            // a device that was found and has gone since: each try fails
            var gone = f.StartPhone("Gone", new BlockingCollection<string>());
            f.Do(() => f.Click("button2_search"));
            f.Choose("Gone");
            // Gone's service file stays behind, so Connect finds it, but the TCP connect to its
            // port fails.
            gone.Kill();
            gone.WaitForExit();
            new Thread(() => f.Do(() => f.Click("button3"))).Start();
            Assert.Equal("Error establishing contact", f.CloseMessageBox());
        }

        [Fact]
        public void PlaybackCommandsActAndAnswerTheTitle()
        {
            // The position is set to 0 so that "play" starts alpha; winamp prints "<number>.
            // <title> - Winamp" with [Paused] or [Stopped] when not playing.
            f.Set(SetPlaylistPos, 0);
            f.Send("play");
            Assert.StartsWith("1. alpha - Winamp |", f.Next(f.Winamp));
            Assert.Equal("BlueAmp: alpha", f.Next(f.Phone));
            f.Send("next");
            Assert.StartsWith("2. beta - Winamp |", f.Next(f.Winamp));
            Assert.Equal("BlueAmp: beta", f.Next(f.Phone));
            f.Send("prev");
            Assert.StartsWith("1. alpha - Winamp |", f.Next(f.Winamp));
            Assert.Equal("BlueAmp: alpha", f.Next(f.Phone));
            f.Send("pause");
            Assert.StartsWith("1. alpha - Winamp [Paused] |", f.Next(f.Winamp));
            f.Send("stop");
            Assert.StartsWith("1. alpha - Winamp [Stopped] |", f.Next(f.Winamp));
            f.Send("current_song");
            Assert.Equal("BlueAmp: Stopped", f.Next(f.Phone));
        }

        [Fact]
        public void PlaylistRefreshListsTheTitlesAndSkipToPlaysOne()
        {
            // after a longer string, a song's path, was read from winamp
            f.Send("Get_Song");
            f.Next(f.Phone);
            f.Send("playlist_refresh");
            Assert.Equal("BlueAmp: playlistitem:alpha", f.Next(f.Phone));
            Assert.Equal("BlueAmp: playlistitem:beta", f.Next(f.Phone));
            Assert.Equal("BlueAmp: playlistitem:gamma", f.Next(f.Phone));

            // skipto counts from zero: 2 picks the third entry, gamma, which winamp numbers 3.
            f.Send("skipto:2");
            Assert.StartsWith("3. gamma - Winamp", f.Next(f.Winamp));
            Assert.StartsWith("3. gamma - Winamp |", f.Next(f.Winamp));
            Assert.Equal("BlueAmp: gamma", f.Next(f.Phone));
        }

        [Fact]
        public void VolumeShuffleAndRepeatAreSet()
        {
            f.Set(SetShuffle, 0);
            f.Set(SetRepeat, 0);
            f.Send("vol:120");
            Assert.Contains("| volume 120 |", f.Next(f.Winamp));
            f.Send("Shuffle_on");
            Assert.Contains("| shuffle on |", f.Next(f.Winamp));
            Assert.Equal("BlueAmp: Shuffle on", f.Next(f.Phone));
            f.Send("Shuffle_of");
            Assert.Contains("| shuffle off |", f.Next(f.Winamp));
            Assert.Equal("BlueAmp: Shuffle_off", f.Next(f.Phone));
            f.Send("Repeat_on");
            Assert.EndsWith("| repeat on", f.Next(f.Winamp));
            f.Send("Repeat_off");
            Assert.EndsWith("| repeat off", f.Next(f.Winamp));
        }

        [Fact]
        public void GetSongPushesTheCurrentSongToThePhone()
        {
            // Position 1 is beta.mp3, whose content "the bytes of beta.mp3" is 3+1+5+1+2+1+8 = 21
            // bytes.
            f.Set(SetPlaylistPos, 1);
            f.Send("Get_Song");
            Assert.Equal("received beta.mp3 (21 bytes)", f.Next(f.Phone));
            Assert.Equal(File.ReadAllBytes(Path.Combine(f.Songs, "beta.mp3")), File.ReadAllBytes(Path.Combine(f.PhoneFolder, "beta.mp3")));
        }

        [Fact]
        public void TheListenerLogsCommandsAndOutlivesADroppedFirstConnection()
        {
            // Cleared so that the log check below only sees lines from this test.
            f.Do(() => f.Control("textBox1").Text = "");
            f.Send("hello");
            f.Send("hello again");
            // logged when the listener is done with it
            for (var i = 0; i < 100 && !f.Do(() => f.Control("textBox1").Text).Contains("Phone->hello again"); i++)
                Thread.Sleep(100);
            Assert.Contains("Phone->hello again", f.Do(() => f.Control("textBox1").Text));

            // no caret in the window: under Mono, a message box opening on another thread races with the caret's owner
            f.Do(() => f.Control("button2").Focus());
            // as at start, nothing received yet, when the first connection drops
            typeof(Form1).GetField("_str", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // Form1 listens inside the test process, so its service file is named after this
            // process's id, which the stub uses as the address when BLUETOOTH_ADDRESS is not set;
            // the file's first line is the port.
            var port = int.Parse(File.ReadAllLines(BlueAmpFixture.ServiceFile(Process.GetCurrentProcess()))[0]);
            var drop = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            drop.Connect("127.0.0.1", port);
            // Linger on with a zero timeout makes Close reset the connection instead of ending it
            // cleanly, so the listener's read fails.
            drop.LingerState = new LingerOption(true, 0);
            drop.Close();
            Assert.Equal("Error listening to incoming message", f.CloseMessageBox());
            // An answer to a later command shows the listener still accepts connections after the
            // error.
            f.Send("current_song");
            f.Next(f.Phone);
        }
    }
}
