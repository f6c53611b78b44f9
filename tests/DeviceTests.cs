/*
 * Drives the receiver through a Rig that pairs it with a unit object recording every command line
 * sent to it. The tests check linking, power, availability, volume, mute, routing, surround mode
 * and reply parsing. They wait with Rig.until where they can and use fixed sleeps only to show
 * that nothing more is sent. The availability tests share the "ambient" collection with the
 * extension tests.
 */
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LinkTests {
        [Fact]
        public void LinkNamesTenSourcesAndQueriesAUnitAlreadyOn() {
            using Rig rig = new Rig(on: true);
            // The slot 1 name is trimmed to "Den"; an empty or null name keeps the default "HDMI
            // In n", and slots with no entry at all also keep defaults up to ten.
            rig.jbl.Link(new List<string> { " Den ", "", null });

            Dictionary<string, SOLNOTECMediaDeviceNode> nodes = rig.receiver.media.nodes;
            // The count is Source1 to Source10 plus one other node.
            Assert.Equal(11, nodes.Count);
            Assert.Equal("Den", nodes["Source1"].Name);
            Assert.Equal("HDMI In 2", nodes["Source2"].Name);
            Assert.Equal("HDMI In 10", nodes["Source10"].Name);
            Assert.Equal(1, rig.adds);
            // Waits until the mode query has gone out, then checks what came before it: the wake
            // command first, then the power query.
            Rig.until(() => rig.count("MODE") == 1);
            Assert.Equal("#10WAKE ON", rig.unit.received[0]);
            Assert.Equal("#10POWR ?", rig.unit.received[1]);
            // A unit that is already on gets its volume query at once; compare the delayed query
            // after a later power-on in the next test.
            Assert.Equal(1, rig.count("VOLQ"));
            Assert.Equal(SOLNOTECDevicePowerState.On, rig.receiver.power.state);
            Assert.True(rig.receiver.isOn);

            // A second Link reports the same receiver through onUpdate, not onAdd.
            rig.jbl.Link(null);
            Assert.Equal(1, rig.adds);
            // Linking with a null list resets every source name to its default.
            Assert.Equal("HDMI In 1", rig.receiver.media.nodes["Source1"].Name);
        }

        [Fact]
        public void PowerCommandsAndALaterPowerOnRequeriesAfter4_5Seconds() {
            using Rig rig = new Rig();
            rig.jbl.Link();
            Rig.until(() => rig.count("POWR") == 1 && rig.unit.received.Count == 2);
            // This short wait shows that no volume query follows while the power state is still
            // unknown.
            Thread.Sleep(300);
            Assert.Equal(0, rig.count("VOLQ"));
            Assert.Equal(SOLNOTECDevicePowerState.Unknown, rig.receiver.power.state);

            rig.receiver.power.onOn();
            Rig.until(() => rig.receiver.isOn);
            Assert.Equal(SOLNOTECDevicePowerState.On, rig.receiver.power.state);
            // At 3.5 s after power-on there is still no volume query, and one must arrive within
            // the next 2.5 s, which brackets the 4.5-second delay.
            Thread.Sleep(3500);
            Assert.Equal(0, rig.count("VOLQ"));
            Rig.until(() => rig.count("VOLQ") == 1, 2500);

            rig.receiver.power.onOff();
            Rig.until(() => !rig.receiver.isOn);
            // FindLast takes the most recent line containing POWR, which is the off command.
            Assert.Equal("#10POWR OFF", rig.unit.received.FindLast(f => f.Contains("POWR")));
            // Toggle works from the last known state, off here, so it turns the unit on and the
            // next toggle turns it off.
            rig.receiver.power.onToggle();
            Rig.until(() => rig.receiver.isOn);
            rig.receiver.power.onToggle();
            Rig.until(() => !rig.receiver.isOn);
        }

    }

    /// <summary>
    /// A CPLLCJBL's polling takes the ambient scope of the last extension made, and is released
    /// with it, so this runs apart from the tests that make extensions.
    /// </summary>
    [Collection("ambient")]
    public class AvailabilityTests {
        [Fact]
        public void ASilentUnitIsWokenEvery5SecondsAndUnavailableAtTheThirdMissedPoll() {
            using Rig rig = new Rig(silent: true);
            rig.jbl.Link();
            // 5.6 s covers the wake sent at link and one more at 5 s, so exactly two WAKE lines
            // are expected.
            Thread.Sleep(5600);
            Assert.Equal(2, rig.count("WAKE"));
            // At 74.6 s in total the unit still counts as available and no update has fired, and
            // it must go unavailable within 17 s more; together these bracket the third missed
            // poll.
            Thread.Sleep(69000);
            Assert.True(rig.receiver.isAvailable);
            Assert.Equal(0, rig.updates);
            Rig.until(() => !rig.receiver.isAvailable, 17000);
            Assert.Equal(1, rig.updates);

            // An ERROR reply is not contact; any accepted reply is.
            rig.jbl.Received("#10POWR ERROR\r");
            Assert.False(rig.receiver.isAvailable);
            // The refused ERROR reply leaves an empty stored power value.
            Assert.Equal("", rig.jbl.get(Lexicon.CMD_POWER));
            rig.jbl.Received("#10POWR OFF\r");
            Assert.True(rig.receiver.isAvailable);
            Assert.Equal(3, rig.updates);
        }
    }

    public class CommandTests {
        [Fact]
        public void VolumeStepsSetsAndReplies() {
            using Rig rig = new Rig(on: true);
            rig.jbl.Link();
            SOLNOTECAudioLevel audio = rig.receiver.audio;
            Rig.until(() => rig.count("MODE") == 1);

            audio.onRaise(SOLNOTECCommandFunction.Pulse);
            // One raise step takes the volume from -40 to -39.5 dB, so a step is 0.5 dB, and
            // relative then reads (-39.5 + 80) / 92, about 0.440.
            Rig.until(() => audio.decibels == -39.5);
            Assert.Equal((-39.5 + 80) / 92, audio.relative, 6);
            audio.onLower(SOLNOTECCommandFunction.Pulse);
            Rig.until(() => audio.decibels == -40);

            audio.onSetDecibels(-35.3);
            Rig.until(() => rig.unit.volume == 645);
            // 20 dB is above the range and lands on 12, the top. Relative 0.5 maps back as 0.5 ×
            // 92 − 80 = −34 dB.
            audio.onSetDecibels(20);
            Rig.until(() => audio.decibels == 12);
            audio.onSetRelative(0.5);
            Rig.until(() => audio.decibels == -34);

            // The volume query's reply is taken too; a bad value is refused.
            rig.jbl.Received("#10VOLQ 700\r");
            Assert.Equal(-30, audio.decibels);
            rig.jbl.Received("#10VOLQ loud\r");
            Assert.Equal(-30, audio.decibels);
        }

        [Fact]
        public void HoldRepeatsEvery250MsUntilReleased() {
            using Rig rig = new Rig(on: true);
            // Holding for 1000 ms at a 250 ms repeat gives the first step plus about four repeats;
            // the 4–6 range absorbs timer jitter.
            audioHold(rig, 1000);
            int steps = rig.count("VOLM UP");
            Assert.InRange(steps, 4, 6);
            // Once released, a further 600 ms must add no steps.
            Thread.Sleep(600);
            Assert.Equal(steps, rig.count("VOLM UP"));
        }

        [Fact]
        public void AHoldThatIsNeverReleasedStopsAfter40Ticks() {
            using Rig rig = new Rig(on: true);
            // A hold that is never released sends its first step plus 40 repeats, 41 lines; at 250
            // ms that takes about 10.25 s, so the 12 s sleep shows the cap ending it.
            rig.receiver.audio.onLower(SOLNOTECCommandFunction.High);
            Thread.Sleep(12000);
            Assert.Equal(41, rig.count("VOLM DOWN"));
        }

        private static void audioHold(Rig rig, int milliseconds) {
            rig.receiver.audio.onRaise(SOLNOTECCommandFunction.High);
            Thread.Sleep(milliseconds);
            rig.receiver.audio.onRaise(SOLNOTECCommandFunction.Low);
            Thread.Sleep(400);
        }

        [Fact]
        public void MuteOnOffAndToggle() {
            using Rig rig = new Rig(on: true);
            SOLNOTECAudioLevel audio = rig.receiver.audio;
            audio.onMute();
            Rig.until(() => audio.isMuted);
            audio.onToggleMute();
            // Toggle must reach the unit as well, leaving its mute value "OFF", not just flip the
            // local flag.
            Rig.until(() => !audio.isMuted && rig.unit.mute == "OFF");
            audio.onToggleMute();
            Rig.until(() => audio.isMuted);
            audio.onUnmute();
            // Four lines in all: mute, two toggles and unmute, with the last one sent as MUTE OFF.
            Rig.until(() => !audio.isMuted && rig.unit.received.Count == 4);
            Assert.Equal("#10MUTE OFF", rig.unit.received[3]);
        }

        [Fact]
        public void RouteSendsTheZeroBasedSourceAndOthersNothing() {
            using Rig rig = new Rig(on: true);
            rig.jbl.Link();
            Rig.until(() => rig.count("MODE") == 1);
            SOLNOTECMediaDevice media = rig.receiver.media;

            // The unit numbers sources from zero, so Source3 is sent as 2 and Source10 as 9.
            media.onRoute(route(JBLReceiver.cOutput, "Source3", null));
            Rig.until(() => rig.unit.source == 2);
            Rig.until(() => media.activeRoutes[JBLReceiver.cOutput].Video == "Source3");
            // With Video null, the route falls back to Audio.
            media.onRoute(route(JBLReceiver.cOutput, null, "Source10"));
            Rig.until(() => rig.unit.source == 9);

            int sent = rig.count("SRCE");
            // None of these may send anything: an unknown output, a source past Source10, a video
            // source naming the output itself (a valid audio source doesn't rescue it), and a null
            // map.
            media.onRoute(route("zone2", "Source1", null));
            media.onRoute(route(JBLReceiver.cOutput, "Source11", null));
            media.onRoute(route(JBLReceiver.cOutput, JBLReceiver.cOutput, "Source1"));
            media.onRoute(null);
            Thread.Sleep(300);
            Assert.Equal(sent, rig.count("SRCE"));

            // A reply for a source with no node is refused.
            rig.jbl.Received("#10SRCE 12\r");
            // activeRoutes still holds the last accepted route.
            Assert.Equal("Source10", media.activeRoutes[JBLReceiver.cOutput].Audio);
        }

        private static Dictionary<string, SOLNOTECMediaDeviceActiveRoute> route(string output, string video, string audio) {
            return new Dictionary<string, SOLNOTECMediaDeviceActiveRoute> {
                { output, new SOLNOTECMediaDeviceActiveRoute { Video = video, Audio = audio } },
            };
        }

        [Fact]
        public void SurroundModeByNameAndUnknownCodes() {
            using Rig rig = new Rig(on: true);
            rig.jbl.Link();
            SOLNOTECAudioSurround surround = rig.receiver.surround;
            // Link offers every named mode.
            Assert.Equal(JBLModes.all.Count, surround.supportedModes.Count);

            surround.onSetMode("Concert");
            Rig.until(() => surround.mode == "Concert" && rig.unit.mode == "CNM");
            int sent = rig.count("MODE");
            // An unknown mode name sends nothing.
            surround.onSetMode("Nothing Like It");
            Thread.Sleep(300);
            Assert.Equal(sent, rig.count("MODE"));

            // An unlisted reply code becomes a mode named "Mode " plus the code and joins the
            // supported list; selecting that name then sends the code back.
            rig.jbl.Received("#10MODE XYZ\r");
            Assert.Equal("Mode XYZ", surround.mode);
            Assert.Contains("Mode XYZ", surround.supportedModes);
            surround.onSetMode("Mode Q1");
            Rig.until(() => rig.unit.mode == "Q1");
        }

        [Fact]
        public void RepliesInPiecesAreJoinedOnCR() {
            using Rig rig = new Rig();
            // Partial input is held until a carriage return, the blank line between the two CRs
            // does no harm, and the trailing "#10VO" waits for the next chunk.
            rig.jbl.Received("#10MU");
            Assert.False(rig.receiver.audio.isMuted);
            rig.jbl.Received("TE ON\r\r#10VO");
            Assert.True(rig.receiver.audio.isMuted);
            rig.jbl.Received("LM 700\r");
            Assert.Equal(-30, rig.receiver.audio.decibels);
            Assert.Equal("ON", rig.jbl.values["mute"]);
        }
    }
}
