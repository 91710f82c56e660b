/*
 * Drives Form1 through its buttons, combo box and file dialog as a user would. Each test checks
 * the controls' state and the MIDI log: which ports open, reset and close, and which bytes go out
 * in what order. Tests clear the log just before the step they check. Update and Until pump window
 * messages, so playback makes progress while a test waits.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TorviTia.Tests
{
    public class Form1Tests : PortTest
    {
        const string Ready = "Click the [Update] button to start updating.";

        /// <summary>Clicks [Update] and waits for the update to complete.</summary>
        static void Update(Form1 form)
        {
            Get<Button>(form, "PLAY").PerformClick();
            Until(() => Get<TextBox>(form, "LocationBox").Text == "Update complete!");
        }

        [Fact]
        public void StartListsOnlyTheLoopbackPortAndOpensIt()
        {
            Form1 form = Start();
            try
            {
                // With the default ports, only one entry is listed, numbered from 1, and opening
                // it is the only logged step.
                Assert.Equal(new[] { " 1: [ Loopback MIDI ]" }, Get<ComboBox>(form, "midiOutDevice").Items.Cast<string>());
                Assert.Equal(new[] { "Loopback MIDI: open" }, Log());
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ChoosingThePortClosesTheFirstAndOpensTheSecond()
        {
            // With three named ports, the form opens Cable A on start, so combo index 1 must be
            // Cable B.
            Environment.SetEnvironmentVariable("WINMM_MIDI_PORTS", "Microsoft GS Wavetable Synth;Cable A;Cable B");
            Form1 form = Start();
            try
            {
                ClearLog();
                Get<ComboBox>(form, "midiOutDevice").SelectedIndex = 1;
                // The old port is reset before it is closed, and the new one is opened only after
                // that.
                Assert.Equal(new[] { "Cable A: reset", "Cable A: close", "Cable B: open" }, Log());
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ClosingTheWindowResetsAndClosesThePort()
        {
            Form1 form = Start();
            ClearLog();
            form.Close();
            // Closing the window resets the port and then closes it, so nothing is left open.
            Assert.Equal(new[] { "Loopback MIDI: reset", "Loopback MIDI: close" }, Log());
        }

        [Fact]
        public void FileSelectReadiesUpdateForAnSmfOnly()
        {
            Form1 form = Start();
            try
            {
                // One format 0 track: a note-on at tick 0, then end of track. The header sets 480
                // ticks a quarter.
                byte[] good = Smf(0, "00 90 3C 64 00 FF 2F 00");
                SelectFile(form, WriteFile("good.dat", good));
                Assert.Equal("<< good.dat >>", Get<TextBox>(form, "FileNameBox").Text);
                Assert.Equal(Ready, Get<TextBox>(form, "LocationBox").Text);
                Assert.True(Get<Button>(form, "PLAY").Enabled);

                // Cut short before its end-of-track event.
                SelectFile(form, WriteFile("short.dat", good.Take(good.Length - 3).ToArray()));
                // The track length still claims 8 bytes but only 5 follow, so the file is refused
                // and [Update] is disabled.
                Assert.Equal("Cant play this SMF !", Get<TextBox>(form, "LocationBox").Text);
                Assert.False(Get<Button>(form, "PLAY").Enabled);

                SelectFile(form, WriteFile("text.dat", System.Text.Encoding.ASCII.GetBytes("not a MIDI file\n")));
                Assert.Equal("Cant play this SMF !", Get<TextBox>(form, "LocationBox").Text);
                Assert.False(Get<Button>(form, "PLAY").Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void UpdateSendsEveryMessageInOrderAtTheFilesTempo()
        {
            Form1 form = Start();
            try
            {
                // SysEx, tempo 400 (150000 us a quarter), program change, two note-ons and two
                // note-offs under running status, the note-offs 2400 ticks later.
                SelectFile(form, WriteFile("update.dat", Smf(0,
                    "00 F0 05 7E 7F 09 01 F7 00 FF 51 03 02 49 F0 00 C0 05 00 90 3C 64 00 3E 64 " +
                    "92 60 80 3C 00 00 3E 00 00 FF 2F 00")));
                ClearLog();
                // The delta 92 60 reads as 0x12 × 128 + 0x60 = 2400 ticks, which is five quarters
                // at 480 a quarter. The tempo bytes 02 49 F0 give 150000 us, so 5 × 150 ms.
                Stopwatch watch = Stopwatch.StartNew();
                Update(form);

                // 2400 ticks take 750 ms at 400, 2500 ms at the default 120.
                Assert.InRange(watch.ElapsedMilliseconds, 700, 2000);
                // The SysEx loses its length byte 05 and the tempo meta event is not sent. Running
                // status is expanded into full 90 and 80 messages, and a reset follows the end.
                Assert.Equal(new[] {
                    "Loopback MIDI: F0 7E 7F 09 01 F7", "Loopback MIDI: C0 05",
                    "Loopback MIDI: 90 3C 64", "Loopback MIDI: 90 3E 64",
                    "Loopback MIDI: 80 3C 00", "Loopback MIDI: 80 3E 00", "Loopback MIDI: reset" }, Log());
                Assert.False(Get<Button>(form, "PLAY").Enabled);
                Assert.False(Get<Button>(form, "PAUSE").Enabled);
                Assert.True(Get<Button>(form, "FileSel").Enabled);
                Assert.True(Get<ComboBox>(form, "midiOutDevice").Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void UpdatePlaysTheTracksOfAFormat1RmidFileTogether()
        {
            Form1 form = Start();
            try
            {
                // Track 1 plays its note-on 0x30 = 48 ticks in, so the events fall at absolute
                // ticks 0, 48, 96 and 144.
                SelectFile(form, WriteFile("rmid.dat", Rmid(Smf(1,
                    "00 90 3C 64 60 80 3C 00 00 FF 2F 00",
                    "30 91 40 64 60 81 40 00 00 FF 2F 00"))));
                Assert.Equal(Ready, Get<TextBox>(form, "LocationBox").Text);
                ClearLog();
                Update(form);

                // Events are merged by time across tracks: channel 0 on, channel 1 on, channel 0
                // off, then channel 1 off.
                Assert.Equal(new[] {
                    "Loopback MIDI: 90 3C 64", "Loopback MIDI: 91 40 64",
                    "Loopback MIDI: 80 3C 00", "Loopback MIDI: 81 40 00", "Loopback MIDI: reset" }, Log());
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void CancelStopsTheUpdateAndResetsThePort()
        {
            Form1 form = Start();
            try
            {
                // The delta 83 FF 7F is 3 × 16384 + 127 × 128 + 127 = 65535 ticks. That is about
                // 68 s at the default 120, so the note-off cannot arrive during the test.
                SelectFile(form, WriteFile("long.dat", Smf(0, "00 90 3C 64 83 FF 7F 80 3C 00 00 FF 2F 00")));
                ClearLog();
                Get<Button>(form, "PLAY").PerformClick();
                // Waits until the note-on is logged, so the cancel falls mid-note.
                Until(() => Log().Length == 1);
                Get<Button>(form, "PAUSE").PerformClick();

                Assert.Equal("Updating was canceled by user!!", Get<TextBox>(form, "LocationBox").Text);
                Stopwatch watch = Stopwatch.StartNew();
                // Pumps messages for 300 ms to show that no further bytes follow the cancel.
                Until(() => watch.ElapsedMilliseconds > 300);
                // After the note-on, only the reset is logged; the pending note-off is not sent.
                Assert.Equal(new[] { "Loopback MIDI: 90 3C 64", "Loopback MIDI: reset" }, Log());
                Assert.False(Get<Button>(form, "PLAY").Enabled);
                Assert.True(Get<Button>(form, "FileSel").Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ATimeSignatureInHalvesPlaysToTheEnd()
        {
            Form1 form = Start();
            try
            {
                // FF 58 04 02 01 18 08 is a time signature of 2 over 2^1 = 2, so halves. The
                // note-off 96 ticks later must still be reached.
                SelectFile(form, WriteFile("halves.dat", Smf(0, "00 FF 58 04 02 01 18 08 00 90 3C 64 60 80 3C 00 00 FF 2F 00")));
                Update(form);
                Assert.Contains("Loopback MIDI: 80 3C 00", Log());
            }
            finally
            {
                form.Close();
            }
        }
    }
}
