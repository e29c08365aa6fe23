// Stand-in for the Brimeto Geo 7X handheld (a device, not rebuilt here): it starts the updater's
// Form1 the way Program.Main does on Windows CE, with the rangefinder module stand-in serving.
//   Handheld.exe [--unplugged] [--image=FILE.hex] ["Registry Value=text" ...]
// --image enters the firmware values of a hex image; each "Name=text" enters that value of the
// module's key ("Bootloader Version", "Serial Number", ...). --unplugged starts with no module.
// Form1 opens in an 8-point font: Mono draws no caption that does not fit its button, and its
// default font does not fit the designer's 20-pixel Install and Quit buttons.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Mini_Me_Calibration;
using MiniMeFirmwareTool;

namespace MiniMe.Stubs
{
    static class Handheld
    {
        [MTAThread]
        static void Main(string[] args)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            bool unplugged = false;
            foreach (string arg in args)
            {
                if (arg == "--unplugged")
                {
                    unplugged = true;
                }
                else if (arg.StartsWith("--image="))
                {
                    foreach (KeyValuePair<string, string> v in RangefinderModule.FirmwareValues(new HexFileReader(arg.Substring(8), 0x4000)))
                    {
                        values[v.Key] = v.Value;
                    }
                }
                else if (arg.Contains("="))
                {
                    values[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
                }
            }

            if (unplugged)
            {
                RangefinderModule.Unplug();
                Run();
                return;
            }
            using (new RangefinderModule(values))
            {
                Run();
            }
        }

        /// <summary>
        /// Creates Form1 only now, after the module has entered (or left) its registry key, which
        /// Form1 reads in its constructor.
        /// </summary>
        static void Run()
        {
            Form1 form = new Form1();
            form.Font = new Font(form.Font.FontFamily, 8f);
            Application.Run(form);
        }
    }
}
