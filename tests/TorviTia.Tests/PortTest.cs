using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The stand-ins' ports, log and the window share one process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviTia.Tests
{
    /// <summary>
    /// Points the winmm stand-in at a log file of this test's own, with the stand-in's default
    /// ports.
    /// </summary>
    public abstract class PortTest
    {
        protected static readonly string Dir = Path.Combine(Path.GetTempPath(), "torvitia-tests");

        protected PortTest()
        {
            Directory.CreateDirectory(Dir);
            // Mono's file dialog opens at the folder it last used, or where that is gone at the
            // Desktop, and then refuses any name typed if the Desktop folder does not exist.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            ClearLog();
            Environment.SetEnvironmentVariable("WINMM_MIDI_LOG", Path.Combine(Dir, "midi.log"));
            Environment.SetEnvironmentVariable("WINMM_MIDI_PORTS", null);
        }

        protected string[] Log()
        {
            string path = Path.Combine(Dir, "midi.log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        protected void ClearLog()
        {
            File.Delete(Path.Combine(Dir, "midi.log"));
        }

        /// <summary>Form1 as Main makes it, shown.</summary>
        protected static Form1 Start()
        {
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        protected static T Get<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Runs the window's messages until done holds, or fails after the time given.</summary>
        protected static void Until(Func<bool> done, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
            }
        }

        /// <summary>Clicks [File Select] and answers the file dialog with path, as a user types it.</summary>
        protected static void SelectFile(Form1 form, string path)
        {
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (dialog == form || dialog.AcceptButton == null) continue;
                    timer.Stop();
                    dialog.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                    dialog.AcceptButton.PerformClick();
                }
            };
            timer.Start();
            Get<Button>(form, "FileSel").PerformClick();
            timer.Dispose();
        }

        /// <summary>A Standard MIDI File, 480 ticks a quarter, with tracks given as hex bytes.</summary>
        protected static byte[] Smf(int format, params string[] tracks)
        {
            MemoryStream smf = new MemoryStream();
            smf.Write(Encoding.ASCII.GetBytes("MThd"), 0, 4);
            Write(smf, 0, 0, 0, 6, 0, (byte)format, 0, (byte)tracks.Length, 0x01, 0xE0);
            foreach (string track in tracks)
            {
                byte[] events = track.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
                smf.Write(Encoding.ASCII.GetBytes("MTrk"), 0, 4);
                Write(smf, BitConverter.GetBytes(events.Length).Reverse().ToArray());
                Write(smf, events);
            }
            return smf.ToArray();
        }

        /// <summary>smf wrapped in RIFF RMID.</summary>
        protected static byte[] Rmid(byte[] smf)
        {
            MemoryStream rmid = new MemoryStream();
            Write(rmid, Encoding.ASCII.GetBytes("RIFF"));
            Write(rmid, BitConverter.GetBytes(smf.Length + 12));
            Write(rmid, Encoding.ASCII.GetBytes("RMIDdata"));
            Write(rmid, BitConverter.GetBytes(smf.Length));
            Write(rmid, smf);
            return rmid.ToArray();
        }

        protected string WriteFile(string name, byte[] data)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        static void Write(Stream stream, params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
