/*
 * Bridges a control program's ushort-based calls to a receiver connection. Each command method
 * casts its zone number to ZoneEnum and forwards the call to the AvrClientComms instance it owns,
 * and that instance calls the Report methods back as replies are parsed. Reports are flattened
 * into ZonePropertyReport calls as zone, property id and value, and connection changes reach
 * ConnectionReport as 1 or 0. Volume is 0 to 65535 on this side and device units on the other,
 * mapped linearly through per-zone limits that the device can replace. Initialise must be called
 * before any command can reach the device.
 */
using Crestron.SimplSharp;
using System;

namespace Zenvatix.SimplSharp.NadAvr
{
    public class AvrClient
    {
        public delegate void IntegerDelegate(ushort val);
        /// <summary>
        /// Carries the zone as its ZoneEnum number (0 Main, 1 Zone2, 2 Zone3, 3 Zone4), a property
        /// id (0 power, 1 mute, 2 volume, 3 source, 4 Dirac preset, 5 listening mode, 6 input
        /// format) and the value.
        /// </summary>
        public delegate void ZoneValueDelegate(ushort zoneIdx, ushort paramId, ushort val);

        /// <summary>
        /// Replaced by Initialise, which disposes the old instance first so its timer and socket do
        /// not keep running beside the new one.
        /// </summary>
        private AvrClientComms _client;
        public IntegerDelegate ConnectionReport { get; set; }
        public ZoneValueDelegate ZonePropertyReport { get; set; }

        /// <summary>
        /// These defaults are used for scaling until the device answers the limit queries sent on
        /// each connection attempt. Zone3 and Zone4 have no limits of their own and use Main's.
        /// </summary>
        public int MainVolMin = -92, MainVolMax = 19;
        public int Zone2VolMin = -92, Zone2VolMax = 19;

        /// <summary>
        /// With port 0 the comms object neither subscribes to socket events nor starts its watcher
        /// or a connection, so commands are dropped until Initialise supplies a real port.
        /// </summary>
        public AvrClient()
        {
            // Just initialise to nonsense
            _client = new AvrClientComms(this, "127.0.0.1", 0);
        }

        /// <summary>
        /// Initialise the client connection with the given IP and Port.
        /// </summary>
        public void Initialise(SimplSharpString ipAddr, ushort port)
        {
            _client.Dispose();
            _client = new AvrClientComms(this, ipAddr.ToString(), port);
        }

        public void ConnectionChanged(bool isConnected)
        {
            // Copying the delegate to a local before the null test stops a concurrent reassignment
            // from turning the call into a null invocation.
            IntegerDelegate dlg = ConnectionReport;
            if (dlg != null)
            {
                dlg(isConnected ? (ushort)1 : (ushort)0);
            }
        }

        public void Power(ushort zone, ushort state)
        {
            // Any state other than 1 counts as off; Mute follows the same rule.
            _client.SetPower((ZoneEnum)zone, state == 1);
        }

        public void PowerQuery(ushort zone)
        {
            _client.GetPower((ZoneEnum)zone);
        }

        public void Mute(ushort zone, ushort state)
        {
            _client.SetMute((ZoneEnum)zone, state == 1);
        }

        public void MuteQuery(ushort zone)
        {
            _client.GetMute((ZoneEnum)zone);
        }

        public void VolumeUp(ushort zone)
        {
            _client.VolumeInc((ZoneEnum)zone);
        }

        public void VolumeDown(ushort zone)
        {
            _client.VolumeDec((ZoneEnum)zone);
        }

        public void VolumeQuery(ushort zone)
        {
            _client.GetVolume((ZoneEnum)zone);
        }

        public void SetVolume(ushort zone, ushort volume)
        {
            // Example with the default limits: 32768 becomes -37, 65535 becomes 19 and 0 becomes
            // -92.
            int devVolume = ScaleToDevice((ZoneEnum)zone, volume);
            _client.SetVolume((ZoneEnum)zone, devVolume);
        }

        public void SourceQuery(ushort zone)
        {
            _client.GetSource((ZoneEnum)zone);
        }

        public void SetSource(ushort zone, ushort source)
        {
            _client.SetSource((ZoneEnum)zone, source);
        }

        public void DiracQuery()
        {
            _client.GetDirac();
        }

        public void DiracPreset(ushort preset)
        {
            _client.SetDirac(preset);
        }

        public void ModeQuery()
        {
            _client.GetMode();
        }

        public void ModeSet(ushort mode)
        {
            _client.ListeningModeSet(mode);
        }

        public void PowerReport(ZoneEnum zone, bool isOn)
        {
            ReportProperty(zone, 0, isOn ? (ushort)1 : (ushort)0);
        }

        public void MuteReport(ZoneEnum zone, bool isOn)
        {
            ReportProperty(zone, 1, isOn ? (ushort)1 : (ushort)0);
        }

        public void VolumeReport(ZoneEnum zone, int vol)
        {
            ushort scaledVol = ScaleToFull(zone, vol);
            ReportProperty(zone, 2, scaledVol);
        }

        public void SourceReport(ZoneEnum zone, int src)
        {
            ReportProperty(zone, 3, (ushort)src);
        }

        public void DiracReport(ZoneEnum zone, int preset)
        {
            ReportProperty(zone, 4, (ushort)preset);
        }

        public void ListeningModeReport(ZoneEnum zone, int mode, int format)
        {
            ReportProperty(zone, 5, (ushort)mode);
            // Only the ListeningMode.<format> replies carry a format. The plain ListeningMode
            // reply passes -1, so only property 5 is reported.
            if (format >= 0)
            {
                ReportProperty(zone, 6, (ushort)format);
            }
        }

        private void ReportProperty(ZoneEnum zone, ushort propId, ushort val)
        {
            ZoneValueDelegate dlg = ZonePropertyReport;
            if (dlg != null)
            {
                dlg((ushort)zone, propId, val);
            }
        }

        public void VolumeMinReport(ZoneEnum zone, int vol)
        {
            // Limits reported for Zone3 or Zone4 are ignored, like those for any other zone.
            switch (zone)
            {
                case ZoneEnum.Main:
                    MainVolMin = vol;
                    break;
                case ZoneEnum.Zone2:
                    Zone2VolMin = vol;
                    break;
            }
        }

        public void VolumeMaxReport(ZoneEnum zone, int vol)
        {
            switch (zone)
            {
                case ZoneEnum.Main:
                    MainVolMax = vol;
                    break;
                case ZoneEnum.Zone2:
                    Zone2VolMax = vol;
                    break;
            }
        }

        private int ScaleToDevice(ZoneEnum zone, ushort fullScaleVol)
        {
            int zoneMin = ZoneMin(zone);
            int zoneMax = ZoneMax(zone);
            int rangeMax = zoneMax - zoneMin;
            // Multiplying before dividing means integer division truncates only once. With
            // defaults the range is 111, so 32768 * 111 / 65535 = 55, and adding -92 gives -37.
            return fullScaleVol * rangeMax / 65535 + zoneMin;
        }

        private ushort ScaleToFull(ZoneEnum zone, int devVol)
        {
            int zoneMin = ZoneMin(zone);
            int zoneMax = ZoneMax(zone);
            int rangeMax = zoneMax - zoneMin;
            // The device value is shifted by the minimum and clamped to 0..range before scaling,
            // so readings outside the limits map to 0 or 65535. With defaults, -37 gives 55 and 55
            // * 65535 / 111 = 32472; -100 gives 0, and 30 gives 65535.
            return (ushort)(Math.Min(rangeMax, Math.Max(0, devVol - zoneMin)) * 65535 / rangeMax);
        }

        /// <summary>
        /// Zones without their own limits, meaning Zone3, Zone4 or any other cast value, fall back
        /// to Main's.
        /// </summary>
        private int ZoneMin(ZoneEnum zone)
        {
            switch (zone)
            {
                case ZoneEnum.Main:
                    return MainVolMin;
                case ZoneEnum.Zone2:
                    return Zone2VolMin;
                default:
                    return MainVolMin;
            }
        }

        private int ZoneMax(ZoneEnum zone)
        {
            switch (zone)
            {
                case ZoneEnum.Main:
                    return MainVolMax;
                case ZoneEnum.Zone2:
                    return Zone2VolMax;
                default:
                    return MainVolMax;
            }
        }
    }
}
