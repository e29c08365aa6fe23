// Stand-in for the handheld's laser rangefinder module (a device, not rebuilt here). It enters the
// module in the registry the way the handheld's driver does, and answers on a pseudo-terminal
// linked as MME1: in the working directory: it acks each STIM command, checks a firmware image's
// Fletcher-16, and on a good image resets and enters the new firmware's version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Brimeto.LORVAREL.GNSS;
using Microsoft.Win32;
using Mini_Me_Calibration;

namespace MiniMe.Stubs
{
    public class RangefinderModule : IDisposable
    {
        public const string KeyName = @"System\Module\099E_0227";
        public const string PortName = "MME1:";

        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int symlink(string target, string link);

        private FileStream m_Master;
        private Thread m_Thread;
        private volatile bool m_Running;
        private int m_ExpectedChecksum;
        private List<byte> m_Received;
        private StringBuilder m_Image;

        /// <summary>
        /// False makes the module silent: the port is there, but nothing answers on it.
        /// </summary>
        public bool Answering { get; set; }

        /// <summary>
        /// Plugs the module in: the registry key with the given values, and the port.
        /// </summary>
        public RangefinderModule(IDictionary<string, string> values)
        {
            Unplug();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                foreach (KeyValuePair<string, string> v in values)
                {
                    key.SetValue(v.Key, v.Value);
                }
            }

            m_Master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            int fd = (int)m_Master.SafeFileHandle.DangerousGetHandle();
            if (grantpt(fd) != 0 || unlockpt(fd) != 0 || symlink(Marshal.PtrToStringAnsi(ptsname(fd)), PortName) != 0)
            {
                throw new IOException("No pseudo-terminal for " + PortName);
            }

            Answering = true;
            m_Running = true;
            m_Thread = new Thread(Serve);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        /// <summary>
        /// The firmware values of a hex image, read by the updater's own HexFileReader.
        /// </summary>
        internal static Dictionary<string, string> FirmwareValues(HexFileReader image)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["Firmware Version"] = image.Version;
            values["Build ID"] = image.BuildID;
            values["Build Time"] = image.BuildTime;
            return values;
        }

        /// <summary>
        /// Takes the module out: no key and no port.
        /// </summary>
        public static void Unplug()
        {
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
            File.Delete(PortName);
        }

        public void Dispose()
        {
            m_Running = false;
            m_Master.Dispose();
            Unplug();
        }

        private void Serve()
        {
            STIMDecoder decoder = new STIMDecoder();
            byte[] buffer = new byte[1024];
            while (m_Running)
            {
                int count;
                try
                {
                    count = m_Master.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    // The port is closed on the handheld's side.
                    Thread.Sleep(20);
                    continue;
                }
                List<byte[]> frames;
                if (m_Running && Answering && decoder.DecodeBytes(buffer, 0, count, out frames))
                {
                    foreach (byte[] frame in frames)
                    {
                        Answer(new STIMFrameEventArgs(frame));
                    }
                }
            }
        }

        private void Answer(STIMFrameEventArgs command)
        {
            bool status = true;
            ResponsePacketAck.ReasonEnum reason = ResponsePacketAck.ReasonEnum.eOk;
            bool reset = false;

            if (command.PacketID == 126 && command.SubPacketID == (byte)FwItem.eStart)
            {
                m_ExpectedChecksum = command.Data[0] | command.Data[1] << 8;
                m_Received = new List<byte>();
                m_Image = new StringBuilder();
            }
            else if (command.PacketID == 126 && command.SubPacketID == (byte)FwItem.eData && m_Received != null)
            {
                byte[] block = new byte[command.Size - 2];
                Buffer.BlockCopy(command.Data, 2, block, 0, block.Length);
                m_Received.AddRange(block);
                m_Image.AppendLine(HexRecord(BitConverter.ToUInt16(command.Data, 0), 0x00, block));
            }
            else if (command.PacketID == 126 && command.SubPacketID == (byte)FwItem.eEnd)
            {
                reset = m_Received != null && Fletcher16(m_Received) == m_ExpectedChecksum;
                if (!reset)
                {
                    status = false;
                    reason = ResponsePacketAck.ReasonEnum.eInvalidPacketChecksum;
                }
            }

            if (reset)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
                {
                    key.DeleteValue("Build ID", false);
                    key.DeleteValue("Build Time", false);
                }
            }

            STIMOutputFramer ack = new STIMOutputFramer();
            ack.AppendByte(command.PacketID);
            ack.AppendByte(command.SubPacketID);
            ack.AppendByte((byte)(status ? 1 : 0));
            ack.AppendUint((uint)reason);
            ack.PrepareForTransmission(17, 0);
            ack.Write(m_Master);
            m_Master.Flush();

            if (reset)
            {
                m_Image.AppendLine(HexRecord(0, 0x01, new byte[0]));
                string image = m_Image.ToString();
                ThreadPool.QueueUserWorkItem(delegate { Restart(image); });
            }
        }

        /// <summary>
        /// About a second after a good image the module is back and enters the new firmware.
        /// </summary>
        private void Restart(string image)
        {
            Thread.Sleep(1000);
            HexFileReader hfr = new HexFileReader(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(image))), 0x4000);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                foreach (KeyValuePair<string, string> v in FirmwareValues(hfr))
                {
                    key.SetValue(v.Key, v.Value);
                }
            }
        }

        /// <summary>
        /// Fletcher-16 of the bytes in the order they came, modulo 255 as the updater computes it.
        /// </summary>
        private static int Fletcher16(List<byte> data)
        {
            int s1 = 0;
            int s2 = 0;
            foreach (byte b in data)
            {
                s1 = (s1 + b) % 255;
                s2 = (s2 + s1) % 255;
            }
            return s2 << 8 | s1;
        }

        private static string HexRecord(int address, byte type, byte[] data)
        {
            StringBuilder record = new StringBuilder(":");
            int sum = data.Length + (address >> 8) + (address & 0xFF) + type;
            record.AppendFormat("{0:X2}{1:X4}{2:X2}", data.Length, address, type);
            foreach (byte b in data)
            {
                record.AppendFormat("{0:X2}", b);
                sum += b;
            }
            record.AppendFormat("{0:X2}", (-sum) & 0xFF);
            return record.ToString();
        }
    }
}
