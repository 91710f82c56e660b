/*
 * Uses MidiAPI directly against the ports whose traffic the log records. It checks a loopback
 * round trip from out port 1 to in port 1 through the receive callback. It also checks that
 * SendLongMessage returns with and without an open port, and reads back the port counts, names and
 * caps set by WINMM_MIDI_PORTS. A return of 0 is success, as winmm's MMSYSERR_NOERROR.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MidiAPIs;
using Xunit;

namespace TorviTia.Tests
{
    public class MidiAPITests : PortTest
    {
        [Fact]
        public void InputReceivesShortMessagesAndSysExThroughTheLoopback()
        {
            MidiAPI midi = new MidiAPI();
            List<byte[]> received = new List<byte[]>();
            // Out and in are both opened on port 1, the default loopback, so whatever is sent
            // comes back in.
            Assert.Equal(0u, midi.MidiOutDeviceOpen(1));
            Assert.Equal(0u, midi.MidiInDeviceOpen(1, (hMidiIn, wMsg, dwInstance, dwParam1, dwParam2) =>
            {
                // A short message arrives packed in dwParam1. The 0xC1 program change comes back
                // as two bytes, not three.
                if (wMsg == MidiAPI.MIM_DATA) received.Add(midi.GetByteShortMsg((uint)dwParam1));
                if (wMsg == MidiAPI.MIM_LONGDATA) received.Add(midi.GetByteLongMsg(dwParam1));
            }));
            // A header must be prepared and queued before any SysEx can be received into it.
            Assert.Equal(0u, midi.midiInPrepareHeaderWithAddBuffer());

            midi.SendShortMessage(0x90, 0x3C, 0x64);
            midi.SendShortMessage(0xC1, 0x05, 0x00);
            midi.SendLongMessage(new byte[] { 0xF0, 0x7E, 0x7F, 0x09, 0x01, 0xF7 });
            // Gives the SysEx buffer back to the driver so input can continue.
            Assert.Equal(0u, midi.midiInRePrepareHeaderWithAddBuffer());
            Assert.Equal(0u, midi.midiInUnprepareHeader());

            // The reset in midiInUnprepareHeader hands the buffer given back after the SysEx empty.
            Assert.Equal(new[] {
                new byte[] { 0x90, 0x3C, 0x64 }, new byte[] { 0xC1, 0x05 },
                new byte[] { 0xF0, 0x7E, 0x7F, 0x09, 0x01, 0xF7 }, null }, received);
            Assert.Equal(0u, midi.MidiInDeviceReset());
            Assert.Equal(0u, midi.MidiInDeviceClose());
            Assert.Equal(0u, midi.MidiOutDeviceClose());
        }

        [Fact]
        public void SendLongMessageReturnsWhenTheDriverIsDoneOrNoPortIsOpen()
        {
            MidiAPI midi = new MidiAPI();
            byte[] sysEx = { 0xF0, 0x7E, 0x7F, 0x09, 0x01, 0xF7 };
            // With no port open the call must still return; five seconds is the limit.
            Assert.True(Task.Run(() => midi.SendLongMessage(sysEx)).Wait(5000), "hung with no port open");
            Assert.Equal(0u, midi.MidiOutDeviceOpen(1));
            // The stand-in marks the header done after midiOutLongMsg has returned.
            Assert.True(Task.Run(() => midi.SendLongMessage(sysEx)).Wait(5000), "hung on the send");
            Assert.Equal(new[] { "Loopback MIDI: open", "Loopback MIDI: F0 7E 7F 09 01 F7" }, Log());
            Assert.Equal(0u, midi.MidiOutDeviceClose());
        }

        [Fact]
        public void PortDetailsFollowTheNamedPorts()
        {
            Environment.SetEnvironmentVariable("WINMM_MIDI_PORTS", "Synth A;Cable B");
            MidiAPI midi = new MidiAPI();

            // Two named ports give two out ports and two in ports, named in the order listed.
            Assert.Equal(2, midi.MidiOutDeviceNumber());
            Assert.Equal(2, midi.MidiInDeviceNumber());
            Assert.Equal("Cable B", midi.MidiOutDeviceName(1));
            Assert.Equal("Synth A", midi.MidiInDeviceName(0));
            // The stand-in's maker and product ids and driver version 1.0, for every port.
            Assert.Equal(new uint[] { 0xFF, 0x01, 0x100 }, new[] { midi.MidiOutMakerId(1), midi.MidiOutProductId(1), midi.MidiOutDriverVersion(1) });
            Assert.Equal(new uint[] { 0xFF, 0x01, 0x100 }, new[] { midi.MidiInMakerId(0), midi.MidiInProductId(0), midi.MidiInDriverVersion(0) });
            // Past the list, the unread caps give an empty name.
            Assert.Equal("", midi.MidiOutDeviceName(2));
        }
    }
}
