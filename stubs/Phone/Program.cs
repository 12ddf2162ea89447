// Stand-in for the phone that remote-controls BlueAmp, which isn't here: a device, through the InTheHand.Net
// stand-in, that prints what BlueAmp sends it, saves the files pushed to it by OBEX in its current folder, and
// sends each line typed to BlueAmp ("Get_Song" as "Get_Song:<its own address>", as the phone's button does).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Sockets;

namespace Phone
{
    public static class Program
    {
        private static readonly Guid BlueAmpService = new Guid("{E075D486-E23D-4887-8AF5-DAA1F6A5B172}");
        private static readonly Guid ObexObjectPush = new Guid("00001105-0000-1000-8000-00805f9b34fb");

        public static void Main(string[] args)
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_NAME", args.Length > 0 ? args[0] : "Phone");
            var messages = Listen(BlueAmpService, (from, content) =>
                Console.WriteLine(from + ": " + Encoding.Unicode.GetString(content)));
            Listen(ObexObjectPush, (from, content) =>
            {
                int end = Array.IndexOf(content, (byte)'\n');
                var name = Path.GetFileName(Encoding.UTF8.GetString(content, 0, end));
                File.WriteAllBytes(name, content.Skip(end + 1).ToArray());
                Console.WriteLine("received " + name + " (" + (content.Length - end - 1) + " bytes)");
            });
            var address = messages.LocalEndPoint.Address.ToString();
            Console.WriteLine("Phone " + address);
            for (string line; (line = Console.ReadLine()) != null;)
                Send(line == "Get_Song" ? "Get_Song:" + address : line);
        }

        /// <summary>Takes each connection to the service, hands on who sent it and all it held.</summary>
        private static BluetoothListener Listen(Guid service, Action<string, byte[]> received)
        {
            var listener = new BluetoothListener(service);
            listener.Start();
            new Thread(() =>
            {
                for (;;)
                {
                    var client = listener.AcceptBluetoothClient();
                    var content = new MemoryStream();
                    client.GetStream().CopyTo(content);
                    client.Close();
                    received(client.RemoteMachineName, content.ToArray());
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>Sends the text to the first device found whose BlueAmp service answers.</summary>
        private static void Send(string text)
        {
            foreach (var device in new BluetoothClient().DiscoverDevices(10))
            {
                var client = new BluetoothClient();
                try
                {
                    client.Connect(new BluetoothEndPoint(device.DeviceAddress, BlueAmpService));
                }
                catch (System.Net.Sockets.SocketException)
                {
                    continue;
                }
                var bytes = Encoding.Unicode.GetBytes(text);
                client.GetStream().Write(bytes, 0, bytes.Length);
                client.Close();
                return;
            }
            Console.WriteLine("no BlueAmp found");
        }
    }
}
