// Stand-in for the WinAmpSDK wrapper, which can't be had here: drives Winamp's window
// (class "Winamp v1.x") with the window messages that Winamp answers.
using System;
using System.Runtime.InteropServices;

namespace WinAmpSDK
{
    public enum WA_MsgTypes
    {
        WM_COMMAND = 0x111,
        WM_USER = 0x400
    }

    public class Winamp
    {
        private const int IpcSetVolume = 122;
        private const int IpcGetShuffle = 250;
        private const int IpcGetRepeat = 251;
        private const int IpcSetShuffle = 252;
        private const int IpcSetRepeat = 253;
        private IntPtr _hwnd;

        /// <param name="findWindow">true: look for Winamp's window now; false: at the first message.</param>
        public Winamp(bool findWindow)
        {
            if (findWindow)
                _hwnd = FindWindow("Winamp v1.x", null);
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, uint lParam);

        public int SendToWinamp(WA_MsgTypes msgType, int wParam, int lParam)
        {
            if (_hwnd == IntPtr.Zero)
                _hwnd = FindWindow("Winamp v1.x", null);
            return SendMessage(_hwnd, (int)msgType, wParam, (uint)lParam);
        }

        public int Volume
        {
            set { SendToWinamp(WA_MsgTypes.WM_USER, value, IpcSetVolume); }
        }

        public bool ShuffleStatus
        {
            get { return SendToWinamp(WA_MsgTypes.WM_USER, 0, IpcGetShuffle) != 0; }
        }

        public bool RepeatStatus
        {
            get { return SendToWinamp(WA_MsgTypes.WM_USER, 0, IpcGetRepeat) != 0; }
        }

        public void ToggleShuffle()
        {
            SendToWinamp(WA_MsgTypes.WM_USER, ShuffleStatus ? 0 : 1, IpcSetShuffle);
        }

        public void ToggleRepeat()
        {
            SendToWinamp(WA_MsgTypes.WM_USER, RepeatStatus ? 0 : 1, IpcSetRepeat);
        }
    }
}
