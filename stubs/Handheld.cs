// Stand-in for the Brimeto Geo 7X handheld (a device, not rebuilt here): it starts the updater's
// Form1 the way Program.Main does on Windows CE, with the rangefinder module stand-in serving.
//   Handheld.exe [--unplugged] [--image=FILE.hex] ["Registry Value=text" ...]
// --image enters the firmware values of a hex image; each "Name=text" enters that value of the
// module's key ("Bootloader Version", "Serial Number", ...). --unplugged starts with no module.
using System;
using System.Collections.Generic;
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
                Application.Run(new Form1());
                return;
            }
            using (new RangefinderModule(values))
            {
                Application.Run(new Form1());
            }
        }
    }
}
