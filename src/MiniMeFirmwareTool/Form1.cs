/*
 * A small updater window that, on construction, reads the firmware image and its version from an
 * embedded hex resource and reads the installed version from the registry; Install is disabled
 * when the registry key is absent. Install opens the serial port and drains old replies. It then
 * sends a start packet holding the image checksum, the image in address-tagged blocks that each
 * need an ack, and an end packet. After closing the port, it polls the registry until the new
 * build values appear, which it takes as the sign that the module has reset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Ports;
using System.Threading;
using Brimeto.LORVAREL.GNSS;
using Mini_Me_Calibration;

namespace MiniMeFirmwareTool
{
  public partial class Form1 : Form
  {
    struct Registry_Info
    {
      public String Bootloader_Version;
      public String Firmware_Version;
      public String Build_Identifier;
      public String Build_Time;
      public String Serial_Number;
      public String Manufacturer;
      public String Product;
    };

    /// <summary>
    /// A missing key returns false, and the form treats that as the module not being connected. A
    /// missing value leaves its field null.
    /// </summary>
    private bool ReadRegistry(out Registry_Info result)
    {
      result = new Registry_Info();
      RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"System\Module\099E_0227");
      if (Key == null)
      {
        return false;
      }

      result.Bootloader_Version = (string)Key.GetValue("Bootloader Version");
      result.Firmware_Version   = (string)Key.GetValue("Firmware Version");
      result.Build_Identifier   = (string)Key.GetValue("Build ID");
      result.Build_Time         = (string)Key.GetValue("Build Time");
      result.Serial_Number      = (string)Key.GetValue("Serial Number");
      result.Manufacturer       = (string)Key.GetValue("Manufacturer");
      result.Product            = (string)Key.GetValue("Product");
      Key.Close();
      return true;
    }

    SerialPort port = null;

    private void OpenPort()
    {
      port = new SerialPort("MME1:");
      port.Parity = Parity.None;
      port.BaudRate = 115200;
      port.WriteTimeout = 100;
      // With this timeout, ReadByte throws after one second without data. ReadPacket turns that
      // into null, which ends the drain loop in the install handler.
      port.ReadTimeout = 1000;
      port.DataBits = 8;
      port.StopBits = StopBits.One;
      port.Open();
    }
    public void Form1_Deactivate(Object sender, EventArgs e)
    {
      this.Close();
    }

    HexFileReader hfr;
    public Form1()
    {
      InitializeComponent();
      this.Deactivate += new EventHandler(this.Form1_Deactivate);

      byte[] fw = MiniMeFirmwareTool.Resource1.firmware;
      System.IO.StreamReader sr = new System.IO.StreamReader(new System.IO.MemoryStream(fw));
      hfr = new HexFileReader(sr, 0x4000);

      StringBuilder text = new StringBuilder(1024);
      text.AppendFormat("This application will install firmware version {0} (Build ID {1}, built {2}) "
                                        + "for the Brimeto Geo 7 series rangefinder module.", 
                                        hfr.Version, hfr.BuildID, hfr.BuildTime);
      text.AppendLine();
      text.AppendLine();
      Registry_Info ri;
      if (ReadRegistry(out ri))
      {
        text.AppendFormat("The version now installed is {0} (Build ID {1}, built {2}).", 
                                                      ri.Firmware_Version, ri.Build_Identifier, ri.Build_Time);
        text.AppendLine();
        text.AppendFormat("The bootloader is version {0}", ri.Bootloader_Version);
      }
      else
      {
        text.Append("The Brimeto Geo 7 series rangefinder module is not connected.");
        this.InstallButton.Enabled = false;
      }

      this.textBox1.Text = text.ToString();
    }

    private void InstallButton_Click(object sender, EventArgs e)
    {
      if (hfr != null)
      {
        try
        {
          OpenPort();
          this.textBox1.Text += "\r\n\r\nInstalling...";

          List<STIMOutPacket> packets = new List<STIMOutPacket>();
          byte[] checksum = new byte[2];
          UInt16 fletch = hfr.Fletcher16();
          // The 16-bit checksum is sent low byte first, so 0xA1B2 goes out as B2 A1.
          checksum[0] = (byte)((fletch) & 0xFF);
          checksum[1] = (byte)((fletch >> 8) & 0xFF);
          packets.Add(new CommandFirmwarePut(FwItem.eStart, checksum));

          int i = 0;
          // Each block is a two-byte address followed by up to 64 image bytes, 66 bytes in all.
          // For example, 200 image bytes give blocks of 64, 64, 64 and 8 at offsets 0, 64, 128 and
          // 192 from the start address. The address uses the host byte order and wraps above
          // 0xFFFF.
          while (i < hfr.Data.Length)
          {
            List<byte> block = new List<byte>();
            block.AddRange(BitConverter.GetBytes((UInt16)(hfr.Start_Address + i)));
            while (i < hfr.Data.Length && block.Count < 66)
            {
              block.Add(hfr.Data[i]);
              i += 1;
            }
            packets.Add(new CommandFirmwarePut(FwItem.eData, block.ToArray()));
          }

          // A measurement-set command with argument 0 goes out first. Replies are then read and
          // discarded until a read returns null, so no earlier reply is left to be taken as the
          // first ack.
          STIMOutPacket m = new CommandMeasurementSet(0);
          m.Send(port.BaseStream);
          while (null != ReadPacket()) { }

          // The bar counts the start packet and every data block; the end packet is not counted.
          this.progressBar1.Maximum = packets.Count;
          this.progressBar1.Value = 0;
          foreach (STIMOutPacket p in packets)
          {
            p.Send(port.BaseStream);
            STIMInPacket response = ReadPacket();
            ResponsePacketAck ack = response as ResponsePacketAck;
            // A timeout, a reply that is not an ack, or a negative ack all abort through the outer
            // catch, which closes the port and reports the failure.
            if (ack == null || !ack.Status)
            {
              this.textBox1.Text += "Invalid response from device.";
              throw new SystemException();
            }
            progressBar1.Value += 1;
          }

          new CommandFirmwarePut(FwItem.eEnd, null).Send(port.BaseStream);
          STIMInPacket final = ReadPacket();

          try { port.Dispose(); } catch { }
          port = null;
          ResponsePacketAck final_ack = final as ResponsePacketAck;
          // Only an explicit negative ack fails here. No reply, or a reply of another type, still
          // goes on to the reset wait.
          if (final_ack != null && !final_ack.Status)
          {
            this.textBox1.Text += "Invalid response from device.";
            throw new SystemException();
          }
          this.textBox1.Text += "done.\r\nWaiting for reset...";
          const int ResetWaitTime = 900;
          const int ResetLoopTimeout_ms = 10000;
          const int ResetCheckPeriod_ms = 100;
          // The loop waits 900 ms and then checks up to 100 times (10000 / 100) at 100 ms
          // intervals, so about 10.9 s pass at most before it gives up. A check succeeds only when
          // the key exists and both the Build ID and Build Time values are non-null.
          const int NumLoops = ResetLoopTimeout_ms / ResetCheckPeriod_ms;

          bool done = false;
          Thread.Sleep(ResetWaitTime);
          for (int loops = 0; (loops < NumLoops) && !done; loops++)
          {
            Thread.Sleep(ResetCheckPeriod_ms);
            Registry_Info ri;
            if (this.ReadRegistry(out ri) && ri.Build_Identifier != null && ri.Build_Time != null)
            {
              StringBuilder text = new StringBuilder(1024);
              text.AppendFormat("done.\r\n\r\nFirmware version {0} (Build ID {1}, built {2}) is now installed.",
                                                      ri.Firmware_Version, ri.Build_Identifier, ri.Build_Time);
              this.textBox1.Text += text.ToString();
              this.InstallButton.Enabled = false;
              done = true;
            }
          }
          if (!done)
          {
            this.textBox1.Text += "\r\n\r\nError reading back version information.";
            this.InstallButton.Enabled = false;
          }
        }
        catch (Exception)
        {
          if (port != null)
          {
            try { port.Dispose(); } catch { }
            port = null;
          }
          this.textBox1.Text += "Error installing fimware.";
        }
      }
    }

    /// <summary>
    /// Makes a new decoder for each call and feeds it one byte at a time, always the byte just
    /// stored, until it reports a complete frame. Only the first parsed frame is decoded. Any
    /// exception, such as a read timeout or more than 1024 bytes without a frame, returns null.
    /// </summary>
    private STIMInPacket ReadPacket()
    {
      try
      {
        byte[] buf = new byte[1024];
        int buf_len = 0;

        List<byte[]> parsed_bytes;

        STIMDecoder decoder = new STIMDecoder();

        while (buf_len == 0 || !decoder.DecodeBytes(buf, buf_len - 1, 1, out parsed_bytes))
        {
          int rb = port.ReadByte();
          buf[buf_len] = (byte)rb;
          buf_len++;
        }
        STIMInPacket p;
        STIMInPacket.Decode(new STIMFrameEventArgs(parsed_bytes[0]), out p);
        return p;
      }
      catch { return null; }
    }

    private void QuitButton_Click(object sender, EventArgs e)
    {
      this.Close();
    }
  }
}
