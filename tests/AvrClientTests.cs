using AvrStandIn;
using Crestron.SimplSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using Zenvatix.SimplSharp.NadAvr;

namespace NadAvr.Tests
{
    /// <summary>
    /// Drives AvrClient as the SIMPL+ program does, against the receiver stand-in on loopback.
    /// </summary>
    public class AvrClientTests : IDisposable
    {
        // Longer than the 10 s reconnection period.
        private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(15);

        private readonly AvrClient _client = new AvrClient();
        /// <summary>
        /// Reports come in on client threads, and the blocking queue hands them to the test in
        /// order.
        /// </summary>
        private readonly BlockingCollection<string> _reports = new BlockingCollection<string>();
        private readonly List<Receiver> _receivers = new List<Receiver>();

        public AvrClientTests()
        {
            _client.ConnectionReport = val => _reports.Add("Connection " + val);
            _client.ZonePropertyReport = (zone, propId, val) => _reports.Add(zone + "," + propId + "," + val);
        }

        public void Dispose()
        {
            // Port 0 leaves the client unconnected, so it cannot reach a later test's stand-in.
            _client.Initialise(new SimplSharpString("127.0.0.1"), 0);
            foreach (Receiver receiver in _receivers)
            {
                receiver.Stop();
            }
        }

        private Receiver StartReceiver(BlockingCollection<string> commands, int port, params string[] settings)
        {
            Receiver receiver = new Receiver(port, settings);
            receiver.CommandReceived += commands.Add;
            receiver.Start();
            _receivers.Add(receiver);
            return receiver;
        }

        private static void Expect(BlockingCollection<string> received, params string[] expected)
        {
            foreach (string line in expected)
            {
                string actual;
                // The timeout fails the test instead of letting it hang.
                Assert.True(received.TryTake(out actual, WaitLimit), "nothing received; expected " + line);
                Assert.Equal(line, actual);
            }
        }

        private static void ExpectVolumeLimitQueries(BlockingCollection<string> commands)
        {
            Expect(commands, "Main.Volume.Min?", "Main.Volume.Max?", "Zone2.Volume.Min?", "Zone2.Volume.Max?");
        }

        private Receiver Connect(BlockingCollection<string> commands, params string[] settings)
        {
            Receiver receiver = StartReceiver(commands, 0, settings);
            _client.Initialise(new SimplSharpString("127.0.0.1"), (ushort)receiver.Port);
            // Every connect is followed by the four range queries, before any other command is
            // sent.
            Expect(_reports, "Connection 1");
            ExpectVolumeLimitQueries(commands);
            return receiver;
        }

        [Fact]
        public void ConnectionIsReportedAndRetriedAndMovesWithInitialise()
        {
            BlockingCollection<string> firstCommands = new BlockingCollection<string>();
            Receiver first = Connect(firstCommands);
            int port = first.Port;

            first.Stop();
            Expect(_reports, "Connection 0");
            StartReceiver(firstCommands, port);
            Expect(_reports, "Connection 1");
            ExpectVolumeLimitQueries(firstCommands);

            BlockingCollection<string> secondCommands = new BlockingCollection<string>();
            Connect(secondCommands);
            _client.Power(0, 1);
            Expect(secondCommands, "Main.Power=On");
            Expect(_reports, "0,0,1");
            Assert.Empty(firstCommands);
        }

        [Fact]
        public void PowerIsSetAndQueriedPerZone()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Connect(commands);

            _client.Power(2, 1);
            _client.PowerQuery(2);
            _client.Power(0, 0);
            Expect(commands, "Zone3.Power=On", "Zone3.Power?", "Main.Power=Off");
            // A query answer repeats the state just set, so the same report comes twice.
            Expect(_reports, "2,0,1", "2,0,1", "0,0,0");
        }

        [Fact]
        public void MuteIsSetAndQueriedPerZone()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Connect(commands);

            _client.Mute(1, 1);
            _client.MuteQuery(1);
            _client.Mute(3, 0);
            Expect(commands, "Zone2.Mute=On", "Zone2.Mute?", "Zone4.Mute=Off");
            Expect(_reports, "1,1,1", "1,1,1", "3,1,0");
        }

        [Fact]
        public void VolumeIsSetStepsAndQueriedOnTheReceiversRange()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Connect(commands, "Main.Volume.Min=-80", "Main.Volume.Max=10", "Main.Volume=-40");

            _client.VolumeQuery(0);
            Expect(commands, "Main.Volume?");
            // -40 on the range -80 to 10 is 40/90 of 65535, or 29126.67, which is truncated to
            // 29126.
            Expect(_reports, "0,2,29126");
            _client.SetVolume(0, 32768);
            _client.VolumeUp(0);
            _client.VolumeDown(0);
            Expect(commands, "Main.Volume=-35", "Main.Volume+", "Main.Volume-");
            // -35 maps back to 32767.5, which is truncated, so a set never returns its own value.
            // -34 gives 33495.
            Expect(_reports, "0,2,32767", "0,2,33495", "0,2,32767");
        }

        [Fact]
        public void VolumeRangeIsDefaultUntilReportedAndKeptPerZone()
        {
            BlockingCollection<string> firstCommands = new BlockingCollection<string>();
            Connect(firstCommands);
            _client.SetVolume(0, 32768);
            Expect(firstCommands, "Main.Volume=-37");
            // With no range reported, 32768 is sent as -37 and -37 comes back as 32472, not 32767.
            Expect(_reports, "0,2,32472");

            BlockingCollection<string> commands = new BlockingCollection<string>();
            Receiver receiver = Connect(commands, "Main.Volume.Min=-80", "Main.Volume.Max=10", "Zone2.Volume.Min=-60",
                "Zone2.Volume.Max=0", "Zone2.Volume=-15");
            // The answer to this query comes after those to the range queries.
            _client.VolumeQuery(1);
            // -15 on -60 to 0 is 45/60 of 65535, or 49151.
            Expect(_reports, "1,2,49151");
            _client.SetVolume(1, 32768);
            _client.SetVolume(2, 32768);
            // Zone3 had no range reported, yet it gets the same -35 that Main's -80 to 10 range
            // gives for 32768.
            Expect(commands, "Zone2.Volume?", "Zone2.Volume=-30", "Zone3.Volume=-35");
            Expect(_reports, "1,2,32767", "2,2,32767");

            // A volume outside the range is clamped to its ends.
            receiver.Report("Main.Volume=20");
            receiver.Report("Zone2.Volume=-70");
            Expect(_reports, "0,2,65535", "1,2,0");
        }

        [Fact]
        public void SourceIsSetAndQueriedPerZone()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Connect(commands);

            _client.SetSource(1, 3);
            _client.SourceQuery(1);
            Expect(commands, "Zone2.Source=3", "Zone2.Source?");
            Expect(_reports, "1,3,3", "1,3,3");
        }

        [Fact]
        public void DiracPresetIsSetAndQueried()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Connect(commands);

            _client.DiracPreset(2);
            _client.DiracQuery();
            Expect(commands, "Main.Dirac=2", "Main.Dirac?");
            Expect(_reports, "0,4,2", "0,4,2");
        }

        [Fact]
        public void ListeningModeIsSetAndQueried()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Connect(commands);

            _client.ModeSet(5);
            _client.ModeQuery();
            Expect(commands, "Main.ListeningMode=NeuralX", "Main.ListeningMode?");
            Expect(_reports, "0,5,5", "0,5,5");
        }

        [Fact]
        public void ListeningModesMapToNamesAndFormatReportsGiveTheFormat()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Receiver receiver = Connect(commands);

            for (ushort mode = 1; mode <= 4; mode++)
            {
                _client.ModeSet(mode);
            }
            // 9 has no mode name and is sent as None, which is reported as 0.
            _client.ModeSet(9);
            Expect(commands, "Main.ListeningMode=EnhancedStereo", "Main.ListeningMode=EARS",
                "Main.ListeningMode=DolbySurround", "Main.ListeningMode=StereoDownmix", "Main.ListeningMode=None");
            Expect(_reports, "0,5,1", "0,5,2", "0,5,3", "0,5,4", "0,5,0");

            // "Neural:X" from the receiver maps to mode 5, the same as the "NeuralX" that is sent.
            receiver.Report("Main.ListeningMode=Neural:X");
            // A line under ListeningMode gives two reports: the mode as property 5, then a format
            // as property 6.
            receiver.Report("Main.ListeningMode.Dolby.Surround=EARS");
            receiver.Report("Main.ListeningMode.Analog=None");
            Expect(_reports, "0,5,5", "0,5,2", "0,6,2", "0,5,0", "0,6,0");
        }

        [Fact]
        public void EveryWellFormedLineOfAReceiveIsReported()
        {
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Receiver receiver = Connect(commands);

            // The nonsense line and the fractional volume give no report, and the lines after them
            // in the same receive are still reported.
            receiver.Report("Zone2.Power=On\nnonsense\nMain.Volume=-40.5\nZone9.Mute=On");
            Expect(_reports, "1,0,1", "0,1,1");

            // A reply split across two receives is reported once, whole.
            receiver.Send("Zone2.Source=1");
            // The pause lets the first part arrive in its own receive before the rest.
            Thread.Sleep(200);
            receiver.Report("2");
            // "1" and "2" are joined before parsing, giving source 12.
            Expect(_reports, "1,3,12");
        }
    }
}
