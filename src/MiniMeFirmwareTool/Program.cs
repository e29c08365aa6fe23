/*
 * Opens Form1 only on Windows CE; elsewhere it shows a message to run it on the handheld and
 * returns.
 */
using System;
using System.Windows.Forms;

namespace MiniMeFirmwareTool
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                MessageBox.Show("To install this update, copy this file to your Brimeto Geo 7X handheld and run the application directly from the device.");
                return;
            }

            Application.Run(new Form1());
        }
    }
}
