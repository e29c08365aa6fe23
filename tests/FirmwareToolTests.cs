/*
 * Runs the firmware updater as the program would run. The bundled image must parse to the expected
 * start, size and version fields, and running the entry point off the handheld must show only a
 * message box. A Form1 created while a RangefinderModule seeded with Installed is in scope must
 * report both versions, install, fail on a module that does not answer, and quit. Field reads
 * Form1's private controls and its port field by reflection, so renaming any of them breaks these
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Mini_Me_Calibration;
using MiniMe.Stubs;
using MiniMeFirmwareTool;
using Xunit;

namespace MiniMe.Tests
{
    /// <summary>
    /// The updater as the handheld runs it, with the module stand-in (run under stubs/standins).
    /// </summary>
    public class FirmwareToolTests
    {
        /// <summary>
        /// The form's text is built from these entries, so the expected strings in the open and
        /// install tests must change with them.
        /// </summary>
        static readonly Dictionary<string, string> Installed = new Dictionary<string, string>
        {
            { "Bootloader Version", "2.007" }, { "Firmware Version", "1.001" }, { "Build ID", "OLDBUILD" },
            { "Build Time", "Dec 01 1999 08:30:00" }, { "Serial Number", "SN0042" }, { "Manufacturer", "Brimeto" },
            { "Product", "Rangefinder" },
        };

        /// <summary>
        /// GetField returns null for an unknown name, so a renamed field fails here with a
        /// NullReferenceException rather than a failed assertion.
        /// </summary>
        static T Field<T>(Form1 form, string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void BundledImageIsThePlaceholder()
        {
            // The bundled image must fill exactly the 0x4000 bytes given as its size, starting at
            // address 0x4000.
            HexFileReader hfr = new HexFileReader(new StreamReader(new MemoryStream(Resource1.firmware)), 0x4000);

            Assert.Equal(0x4000, hfr.Start_Address);
            Assert.Equal(0x4000, hfr.Data.Length);
            Assert.Equal("1.002", hfr.Version);
            Assert.Equal("PLACEHOLDER", hfr.BuildID);
            Assert.Equal("Jan 01 2000 00:00:00", hfr.BuildTime);
        }

        [Fact]
        public void OffTheHandheldMainShowsItsMessageAndNoForm()
        {
            // Mono's message box is a form of its own: read its text, then close it and any
            // other form, so that Main returns.
            List<string> seen = new List<string>();
            string message = null;
            bool returned = false;
            // Main blocks while any form is open. This thread polls OpenForms every 100 ms, for at
            // most 100 rounds or until Main returns, records each form's type and any msgbox_text,
            // and closes the form through Invoke.
            Thread closer = new Thread(() =>
            {
                for (int i = 0; i < 100 && !returned; i++)
                {
                    Thread.Sleep(100);
                    // OpenForms is copied first because closing a form removes it from that
                    // collection while the loop runs.
                    foreach (Form f in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                    {
                        seen.Add(f.GetType().Name);
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        message = (text != null) ? (string)text.GetValue(f) : message;
                        f.Invoke((Action)f.Close);
                    }
                }
            });
            closer.Start();

            // Join waits for the closer, so seen and message are final before the asserts.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
            returned = true;
            closer.Join();

            Assert.StartsWith("To install this update, copy this file to your Brimeto Geo 7X handheld", message);
            Assert.DoesNotContain("Form1", seen);
        }

        [Fact]
        public void OpenShowsTheImageAndTheInstalledModule()
        {
            // The module is created before the form and disposed after it, so it is connected for
            // the form's whole life.
            using (new RangefinderModule(Installed))
            using (Form1 form = new Form1())
            {
                string text = Field<TextBox>(form, "textBox1").Text;
                Assert.Contains("install firmware version 1.002 (Build ID PLACEHOLDER, built Jan 01 2000 00:00:00)", text);
                Assert.Contains("The version now installed is 1.001 (Build ID OLDBUILD, built Dec 01 1999 08:30:00).", text);
                Assert.Contains("The bootloader is version 2.007", text);
                Assert.True(Field<Button>(form, "InstallButton").Enabled);
            }

            RangefinderModule.Unplug();
            using (Form1 form = new Form1())
            {
                Assert.Contains("rangefinder module is not connected.", Field<TextBox>(form, "textBox1").Text);
                Assert.False(Field<Button>(form, "InstallButton").Enabled);
            }
        }

        [Fact]
        public void InstallSendsTheImageAndReadsBackTheNewVersion()
        {
            using (new RangefinderModule(Installed))
            using (Form1 form = new Form1())
            {
                // The form is shown first because PerformClick raises Click only when the button
                // can be selected, which needs it to be visible.
                form.Show();
                Field<Button>(form, "InstallButton").PerformClick();

                ProgressBar progress = Field<ProgressBar>(form, "progressBar1");
                // There is one progress step per 64-byte block of the 0x4000-byte image, plus one:
                // 0x4000 / 64 = 256, so Maximum is 257, and Value must have reached it.
                Assert.Equal(1 + 0x4000 / 64, progress.Maximum);
                Assert.Equal(progress.Maximum, progress.Value);
                Assert.EndsWith("Firmware version 1.002 (Build ID PLACEHOLDER, built Jan 01 2000 00:00:00) is now installed.", Field<TextBox>(form, "textBox1").Text);
                Assert.False(Field<Button>(form, "InstallButton").Enabled);
                // The new version must also appear in the module's registry key under
                // HKEY_LOCAL_MACHINE.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RangefinderModule.KeyName))
                {
                    Assert.Equal("1.002", key.GetValue("Firmware Version"));
                }
            }
        }

        [Fact]
        public void InstallFailsOnASilentModuleAndReleasesThePort()
        {
            using (RangefinderModule module = new RangefinderModule(Installed))
            using (Form1 form = new Form1())
            {
                // With Answering off the install fails, and the form must report the error and set
                // its port field back to null.
                module.Answering = false;
                form.Show();
                Field<Button>(form, "InstallButton").PerformClick();

                Assert.EndsWith("Invalid response from device.Error installing fimware.", Field<TextBox>(form, "textBox1").Text);
                Assert.Null(Field<object>(form, "port"));
            }
        }

        [Fact]
        public void QuitClosesTheForm()
        {
            // Quitting needs no module; closing a form opened with Show also disposes it, which
            // IsDisposed confirms.
            RangefinderModule.Unplug();
            Form1 form = new Form1();
            form.Show();
            Field<Button>(form, "QuitButton").PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
