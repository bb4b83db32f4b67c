/*
 * Keeps a TCP link to the receiver and speaks its line-based text protocol in both directions. An
 * outgoing command is built from a zone name and a dotted parameter, framed by carriage returns,
 * and sent only while the socket is connected. Incoming bytes are joined to any unfinished line
 * from the previous receive and split on line ends. Each complete line of the form
 * Zone.Param=Value is decoded into a report call on the owning AvrClient. A repeating timer
 * retries the connection every ten seconds while disconnected; socket status events stop it on
 * connect and restart it otherwise. Every connection attempt also asks for Main's and Zone2's
 * volume limits.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using System;
using System.Text;

namespace Zenvatix.SimplSharp.NadAvr
{
    internal class AvrClientComms : IDisposable
    {
        private const int TCP_BUFFER_SIZE = 1024;
        private const int CONNECTION_CHECK_PERIOD = 10 * 1000; // Every 10 seconds, check connection status

        private AvrClient _parent;
        private string _ipAddr;
        private ushort _port;
        private TCPClient _client;
        private CTimer _connectionWatcher;
        private CCriticalSection _watcherLock = new CCriticalSection();
        /// <summary>
        /// Holds the text after the last line end of the previous receive. It is cleared on each
        /// connection attempt so a fragment from an earlier link is not joined to new data.
        /// </summary>
        private string _partialLine = String.Empty;

        public AvrClientComms(AvrClient parent, string ipAddr, ushort port)
        {
            _parent = parent;
            _ipAddr = ipAddr;
            _port = port;
            // The TCPClient is created even for port 0, but only a nonzero port wires the status
            // handler, starts the watcher and connects.
            _client = new TCPClient(ipAddr, port, TCP_BUFFER_SIZE);

            if (port > 0)
            {
                _client.SocketStatusChange += new TCPClientSocketStatusChangeEventHandler(OnSocketStatus);
                // The watcher starts before the first attempt, so retries begin even if that
                // attempt raises no status change.
                StartConnectionWatcher();
                AttemptConnection();
            }
        }

        public void SetPower(ZoneEnum zone, bool on)
        {
            Send(zone, ".Power={0}", on ? "On" : "Off");
        }

        public void GetPower(ZoneEnum zone)
        {
            Send(zone, ".Power?");
        }

        public void SetMute(ZoneEnum zone, bool on)
        {
            Send(zone, ".Mute={0}", on ? "On" : "Off");
        }

        public void GetMute(ZoneEnum zone)
        {
            Send(zone, ".Mute?");
        }

        public void VolumeInc(ZoneEnum zone)
        {
            Send(zone, ".Volume+");
        }

        public void VolumeDec(ZoneEnum zone)
        {
            Send(zone, ".Volume-");
        }

        public void GetVolume(ZoneEnum zone)
        {
            Send(zone, ".Volume?");
        }

        public void SetVolume(ZoneEnum zone, int volume)
        {
            Send(zone, ".Volume={0}", volume);
        }

        public void GetSource(ZoneEnum zone)
        {
            Send(zone, ".Source?");
        }

        public void SetSource(ZoneEnum zone, int source)
        {
            Send(zone, ".Source={0}", source);
        }

        public void GetDirac()
        {
            Send(ZoneEnum.Main, ".Dirac?");
        }

        public void SetDirac(int preset)
        {
            Send(ZoneEnum.Main, ".Dirac={0}", preset);
        }

        public void GetMode()
        {
            Send(ZoneEnum.Main, ".ListeningMode?");
        }

        public void ListeningModeSet(int mode)
        {
            // Values 1 to 5 map to the names that StringToListeningMode decodes back to the same
            // numbers; any other value sends None.
            string modeName = String.Empty;
            switch (mode)
            {
                case 1: modeName = "EnhancedStereo"; break;
                case 2: modeName = "EARS"; break;
                case 3: modeName = "DolbySurround"; break;
                case 4: modeName = "StereoDownmix"; break;
                case 5: modeName = "NeuralX"; break;
                default: modeName = "None"; break;
            }
            Send(ZoneEnum.Main, ".ListeningMode={0}", modeName);
        }

        private void Send(ZoneEnum zone, string fmt, params object[] args)
        {
            // Example: SetVolume(Main, -37) sends "\rMain.Volume=-37\r", with a carriage return
            // before and after the command.
            string cmdLine = "\r" + ZoneToString(zone) + string.Format(fmt, args) + "\r";
            byte[] buf = Encoding.ASCII.GetBytes(cmdLine);
            // A command issued while not connected is dropped with no queue and no error.
            if (_client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                _client.SendData(buf, buf.Length);
            }
        }

        private void OnReceive(TCPClient client, int bytesIn)
        {
            if (bytesIn > 0)
            {
                // A reply can be split across two receives, so the text after the last line end is
                // kept and completed by the next receive.
                string data = _partialLine + Encoding.ASCII.GetString(_client.IncomingDataBuffer, 0, bytesIn);

                // Splitting on both characters makes "\r\n" yield an empty entry, which the empty
                // check skips. The last element is whatever followed the final line end: empty if
                // the data ended on one, otherwise an unfinished line. Example:
                // "Main.Power=On\rMain.Vo" keeps "Main.Vo" for the next receive.
                string[] lines = data.Split(new char[] { '\r', '\n' });
                _partialLine = lines[lines.Length - 1];
                lines[lines.Length - 1] = String.Empty;
                foreach (string l in lines)
                {
                    string line = l.Trim();

                    if (!String.IsNullOrEmpty(line))
                    {
                        try
                        {
                            ParseResponse(line);
                        }
                        catch (FormatException)
                        {
                            // A value that is not a whole number is skipped with its line.
                        }
                    }
                }

                // The next receive is armed only after data arrived. A call with zero or fewer
                // bytes does not rearm it, leaving that to AttemptConnection on the next
                // connection.
                _client.ReceiveDataAsync(new TCPClientReceiveCallback(OnReceive));
            }
        }

        private void ParseResponse(string response)
        {
            int dotPos = response.IndexOf('.');
            int eqPos = response.IndexOf('=');
            // A line without a dot before the first equals sign is ignored. Only the first dot
            // splits off the zone, so "Zone2.Volume.Min=-80" gives zone "Zone2", parameter
            // "Volume.Min" and value "-80".
            if (dotPos >= 0 && eqPos >= 0 && dotPos < eqPos)
            {
                ZoneEnum zoneEnum = StringToZone(response.Substring(0, dotPos));
                string paramName = response.Substring(dotPos + 1, eqPos - dotPos - 1);
                string paramVal = response.Substring(eqPos + 1);

                // Parameter names match in any case, and unknown ones are ignored. Power and mute
                // report on only for the value on, in any case; anything else reports off.
                switch (paramName.ToLower())
                {
                    case "power":
                        _parent.PowerReport(zoneEnum, paramVal.ToLower() == "on");
                        break;
                    case "mute":
                        _parent.MuteReport(zoneEnum, paramVal.ToLower() == "on");
                        break;
                    case "volume":
                        // Convert.ToInt32 throws on a non-numeric value; OnReceive skips that line.
                        _parent.VolumeReport(zoneEnum, Convert.ToInt32(paramVal));
                        break;
                    case "volume.min":
                        _parent.VolumeMinReport(zoneEnum, Convert.ToInt32(paramVal));
                        break;
                    case "volume.max":
                        _parent.VolumeMaxReport(zoneEnum, Convert.ToInt32(paramVal));
                        break;
                    case "source":
                        _parent.SourceReport(zoneEnum, Convert.ToInt32(paramVal));
                        break;
                    case "dirac":
                        _parent.DiracReport(zoneEnum, Convert.ToInt32(paramVal));
                        break;
                    case "listeningmode":
                        _parent.ListeningModeReport(zoneEnum, StringToListeningMode(paramVal), -1);
                        break;
                    case "listeningmode.analog":
                    case "listeningmode.dolby.stereo":
                    case "listeningmode.dolby.surround":
                    case "listeningmode.dts.stereo":
                    case "listeningmode.dts.surround":
                    case "listeningmode.pcm.stereo":
                    case "listeningmode.pcm.surround":
                        // The format is everything after the first dot of the parameter. For
                        // example, "ListeningMode.Dolby.Surround" gives "Dolby.Surround", which
                        // StringToFormat maps to 2.
                        int firstDotPos = paramName.IndexOf('.');
                        string formatName = paramName.Substring(firstDotPos + 1);
                        _parent.ListeningModeReport(zoneEnum, StringToListeningMode(paramVal), StringToFormat(formatName));
                        break;
                }
            }
        }

        private string ZoneToString(ZoneEnum zone)
        {
            switch (zone)
            {
                case ZoneEnum.Main: return "Main";
                case ZoneEnum.Zone2: return "Zone2";
                case ZoneEnum.Zone3: return "Zone3";
                case ZoneEnum.Zone4: return "Zone4";
                default: return "Main";
            }
        }

        /// <summary>
        /// Unknown zone names resolve to Main, so such replies update Main's properties.
        /// </summary>
        private ZoneEnum StringToZone(string zone)
        {
            switch (zone.ToLower())
            {
                case "main": return ZoneEnum.Main;
                case "zone2": return ZoneEnum.Zone2;
                case "zone3": return ZoneEnum.Zone3;
                case "zone4": return ZoneEnum.Zone4;
                default: return ZoneEnum.Main;
            }
        }

        private int StringToListeningMode(string mode)
        {
            switch (mode.ToLower())
            {
                default:
                    return 0;
                case "enhancedstereo":
                    return 1;
                case "ears":
                    return 2;
                case "dolbysurround":
                    return 3;
                case "stereodownmix":
                    return 4;
                case "neuralx":
                // Both spellings decode to 5, and unrecognised names give 0.
                case "neural:x":
                    return 5;
            }
        }

        private int StringToFormat(string fmt)
        {
            switch (fmt.ToLower())
            {
                // Analog and any unrecognised format both give 0.
                default:
                    return 0;
                case "analog":
                    return 0;
                case "dolby.stereo":
                    return 1;
                case "dolby.surround":
                    return 2;
                case "dts.stereo":
                    return 3;
                case "dts.surround":
                    return 4;
                case "pcm.stereo":
                    return 5;
                case "pcm.surround":
                    return 6;
            }
        }

        private void OnSocketStatus(TCPClient myTCPClient, SocketStatus clientSocketStatus)
        {
            // Every status change is reported, so any status other than connected reads as
            // disconnected.
            _parent.ConnectionChanged(clientSocketStatus == SocketStatus.SOCKET_STATUS_CONNECTED);

            if (clientSocketStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                ErrorLog.Notice("NAD AVR: Connected to " + _ipAddr);
                // Stop the timer
                StopConnectionWatcher();
            }
            else
            {
                ErrorLog.Notice("NAD AVR: Disconnetced from " + _ipAddr);
                // Restart the timer
                StartConnectionWatcher();
            }
        }

        private void OnCheckConnection(object usrObj)
        {
            ErrorLog.Notice("NAD AVR: Checking connection status to " + _ipAddr);
            // Runs from the timer and reconnects only when the socket is not in the connected
            // state.
            if (_client == null || _client.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                AttemptConnection();
            }
        }

        private void AttemptConnection()
        {
            _partialLine = String.Empty;
            _client.ConnectToServer();
            _client.ReceiveDataAsync(new TCPClientReceiveCallback(OnReceive));
            // These queries go out only if the socket reports connected by the time Send checks.
            // Their replies replace the scaling limits held in AvrClient.
            Send(ZoneEnum.Main, ".Volume.Min?");
            Send(ZoneEnum.Main, ".Volume.Max?");
            Send(ZoneEnum.Zone2, ".Volume.Min?");
            Send(ZoneEnum.Zone2, ".Volume.Max?");
        }

        private void StartConnectionWatcher()
        {
            try
            {
                // The lock serialises Start and Stop, which are called from the constructor,
                // socket status events and Dispose.
                _watcherLock.Enter();
                if (_connectionWatcher != null)
                {
                    // Any existing timer is stopped and disposed before a new one is made, so
                    // repeated disconnect events leave only one timer running.
                    _connectionWatcher.Stop();
                    _connectionWatcher.Dispose();
                }
                // The first check fires one full period after start, then once every period.
                _connectionWatcher = new CTimer(new CTimerCallbackFunction(OnCheckConnection), null, CONNECTION_CHECK_PERIOD, CONNECTION_CHECK_PERIOD);
            }
            finally
            {
                _watcherLock.Leave();
            }
        }

        private void StopConnectionWatcher()
        {
            try
            {
                _watcherLock.Enter();
                if (_connectionWatcher != null)
                {
                    _connectionWatcher.Stop();
                    _connectionWatcher.Dispose();
                    // Setting the field to null marks the watcher as stopped, so a later Stop or
                    // Start does not dispose the same timer again.
                    _connectionWatcher = null;
                }
            }
            finally
            {
                _watcherLock.Leave();
            }
        }

        private void CleanUpClient()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        public void Dispose()
        {
            // Stopping the watcher first means no later scheduled check tries to connect on the
            // client being disposed.
            StopConnectionWatcher();
            CleanUpClient();
        }
    }

    public enum ZoneEnum
    {
        Main,
        Zone2,
        Zone3,
        Zone4,
    }
}
