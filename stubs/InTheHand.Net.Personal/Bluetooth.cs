// Stand-in for 32feet.NET's Bluetooth classes (assembly InTheHand.Net.Personal), which can't be had here:
// Bluetooth over TCP on 127.0.0.1. Each process is one device, and "the air" is the folder "bluetooth" in the
// system temp folder, where each listening service is announced as a file "<address>.<service>" holding its
// port, the process id and the device name.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        private readonly ulong _value;

        public BluetoothAddress(ulong value)
        {
            _value = value;
        }

        public static BluetoothAddress Parse(string address)
        {
            // Only a bare hex number is accepted here, while 32feet.NET's Parse also takes the
            // colon-separated form.
            return new BluetoothAddress(ulong.Parse(address, NumberStyles.HexNumber));
        }

        public override string ToString()
        {
            return _value.ToString("X12");
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; }
        public Guid Service { get; }
    }

    /// <summary>Pushes a file to obex://address//name on that device's OBEX Object Push service.</summary>
    public class ObexWebRequest
    {
        private static readonly Guid ObexObjectPush = new Guid("00001105-0000-1000-8000-00805f9b34fb");
        private readonly Uri _uri;
        private byte[] _content;

        public ObexWebRequest(Uri requestUri)
        {
            _uri = requestUri;
        }

        public void ReadFile(string fileName)
        {
            _content = File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// 32feet.NET sends an OBEX Put with headers and reads the server's response code. This
        /// stub writes the unescaped name as one UTF-8 line followed by the raw bytes, and reads no
        /// reply.
        /// </summary>
        public ObexWebResponse GetResponse()
        {
            var client = new BluetoothClient();
            client.Connect(new BluetoothEndPoint(BluetoothAddress.Parse(_uri.Host), ObexObjectPush));
            var name = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(_uri.AbsolutePath.TrimStart('/')) + "\n");
            client.GetStream().Write(name, 0, name.Length);
            client.GetStream().Write(_content, 0, _content.Length);
            return new ObexWebResponse(client);
        }
    }

    public class ObexWebResponse
    {
        private readonly BluetoothClient _client;

        internal ObexWebResponse(BluetoothClient client)
        {
            _client = client;
        }

        public void Close()
        {
            _client.Close();
        }
    }
}

namespace InTheHand.Net.Sockets
{
    /// <summary>This process as a device, and the folder its services are announced in.</summary>
    internal static class Air
    {
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "bluetooth");

        internal static BluetoothAddress LocalAddress
        {
            get
            {
                var address = Environment.GetEnvironmentVariable("BLUETOOTH_ADDRESS");
                return address != null ? BluetoothAddress.Parse(address) : new BluetoothAddress((ulong)Process.GetCurrentProcess().Id);
            }
        }

        internal static string LocalName
        {
            get { return Environment.GetEnvironmentVariable("BLUETOOTH_NAME") ?? Environment.MachineName; }
        }

        internal static string FileOf(BluetoothEndPoint endPoint)
        {
            return Path.Combine(Folder, endPoint.Address + "." + endPoint.Service);
        }

        internal static bool IsAlive(string processId)
        {
            try
            {
                return !Process.GetProcessById(int.Parse(processId)).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }

    public class BluetoothDeviceInfo
    {
        internal BluetoothDeviceInfo(BluetoothAddress address, string name)
        {
            DeviceAddress = address;
            DeviceName = name;
        }

        public BluetoothAddress DeviceAddress { get; }
        public string DeviceName { get; }
    }

    public class BluetoothListener
    {
        private readonly TcpListener _tcp = new TcpListener(IPAddress.Loopback, 0);

        public BluetoothListener(Guid service)
        {
            LocalEndPoint = new BluetoothEndPoint(Air.LocalAddress, service);
        }

        public BluetoothEndPoint LocalEndPoint { get; }

        public void Start()
        {
            _tcp.Start();
            Directory.CreateDirectory(Air.Folder);
            File.WriteAllLines(Air.FileOf(LocalEndPoint), new[]
            {
                ((IPEndPoint)_tcp.LocalEndpoint).Port.ToString(), Process.GetCurrentProcess().Id.ToString(), Air.LocalName
            });
        }

        /// <summary>Takes the next caller, whose first line is its address and name.</summary>
        public BluetoothClient AcceptBluetoothClient()
        {
            var client = new BluetoothClient(_tcp.AcceptTcpClient());
            var line = new MemoryStream();
            for (int b; (b = client.GetStream().ReadByte()) >= 0 && b != '\n';)
                line.WriteByte((byte)b);
            client.RemoteMachineName = Encoding.UTF8.GetString(line.ToArray()).Split(new[] { ' ' }, 2).Last();
            return client;
        }
    }

    public class BluetoothClient
    {
        private TcpClient _tcp;

        public BluetoothClient()
        {
        }

        internal BluetoothClient(TcpClient tcp)
        {
            _tcp = tcp;
        }

        public string RemoteMachineName { get; internal set; }

        /// <summary>The other devices that have announced a service and still run, one per address.</summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices)
        {
            var self = Air.LocalAddress.ToString();
            var files = Directory.Exists(Air.Folder) ? Directory.GetFiles(Air.Folder) : new string[0];
            return files
                .Select(file => new { Address = Path.GetFileName(file).Split('.')[0], Lines = File.ReadAllLines(file) })
                .Where(device => device.Address != self && device.Lines.Length > 2 && Air.IsAlive(device.Lines[1]))
                .GroupBy(device => device.Address)
                .Take(maxDevices)
                .Select(device => new BluetoothDeviceInfo(BluetoothAddress.Parse(device.Key), device.First().Lines[2]))
                .ToArray();
        }

        public void Connect(BluetoothEndPoint remoteEP)
        {
            var file = Air.FileOf(remoteEP);
            if (!File.Exists(file))
                throw new SocketException((int)SocketError.HostNotFound);
            _tcp = new TcpClient();
            _tcp.Connect(IPAddress.Loopback, int.Parse(File.ReadAllLines(file)[0]));
            var hello = Encoding.UTF8.GetBytes(Air.LocalAddress + " " + Air.LocalName + "\n");
            _tcp.GetStream().Write(hello, 0, hello.Length);
        }

        public NetworkStream GetStream()
        {
            return _tcp.GetStream();
        }

        public void Close()
        {
            if (_tcp != null)
                _tcp.Close();
        }
    }
}
