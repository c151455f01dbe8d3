// Stand-in for the VisioWave unit and its SDK (GenetecVisiowaveSDK): a device, so a plain stand-in.
// It answers from a units description file (VisioWaveUnits.xml beside this assembly, or the file
// that the VISIOWAVE_UNITS environment variable names): each unit's address, model name, video ports
// and recordings. Streams and playback are kept as state and told on the debug events; no video flows.
namespace GenetecVisiowaveSDK
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using GenetecVisiowaveSDK.Sdk.Playback;
    using GenetecVisiowaveSDK.UnitConfiguration;
    using Microsoft.Ccr.Core;
    using UnitDriverCommon;

    /// <summary>
    /// Raises the SDK's debug events.
    /// </summary>
    public abstract class DebugEventSource
    {
        public event Action<string> onDebugInfoEvent;
        public event Action<string> onDebugWarningEvent;
        public event Action<string> onDebugErrorEvent;

        internal void Info(string message)
        {
            onDebugInfoEvent?.Invoke(message);
        }

        internal void Warning(string message)
        {
            onDebugWarningEvent?.Invoke(message);
        }

        internal void Error(string message)
        {
            onDebugErrorEvent?.Invoke(message);
        }
    }

    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// A VisioWave unit, as the units description gives it. Inputs are numbered from 1, in the order of the input ports.
    /// </summary>
    public class Unit : DebugEventSource, IDisposable
    {
        private const ushort BitCount = 24;
        private static readonly XmlSerializer s_unitsSerializer = new XmlSerializer(typeof(UnitCapabilities[]), new XmlRootAttribute("Units"));

        // destination of each streaming input
        private readonly Dictionary<int, string> m_streams = new Dictionary<int, string>();

        public Unit(DispatcherQueue dispatcherQueue)
        {
        }

        public UnitCapabilities Capabilites { get; private set; }

        public bool IsConnected
        {
            get { return Capabilites != null; }
        }

        public IEnumerator<ITask> Connect(string ip, ResponseMsg responseMsg)
        {
            string path = Environment.GetEnvironmentVariable("VISIOWAVE_UNITS") ?? Path.Combine(Path.GetDirectoryName(typeof(Unit).Assembly.Location), "VisioWaveUnits.xml");
            using (var reader = File.OpenText(path))
            {
                Capabilites = ((UnitCapabilities[])s_unitsSerializer.Deserialize(reader)).FirstOrDefault(u => u.Address == ip);
            }
            if (IsConnected)
            {
                Info("Connected to " + Capabilites.ModelName + " at " + ip);
            }
            else
            {
                responseMsg.SetErrorInfo(StatusCode.IoError, "No VisioWave unit answers at " + ip);
                Error("No VisioWave unit answers at " + ip);
            }
            yield break;
        }

        public void Disconnect()
        {
            if (IsConnected)
            {
                Info("Disconnected from " + Capabilites.Address);
            }
            m_streams.Clear();
            Capabilites = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        public IEnumerator<ITask> CheckPTZPort(int input, ResponseMsg responseMsg)
        {
            GetPtzInput(input, responseMsg);
            yield break;
        }

        public IEnumerator<ITask> ControlPtz(int input, CommandType commandType, ParamValuePairContainer @params, ResponseMsg responseMsg)
        {
            if (GetPtzInput(input, responseMsg) != null)
            {
                Info(commandType + " on the PTZ of input " + input);
            }
            yield break;
        }

        public IEnumerator<ITask> StartVideoInput(int input, string address, int port, ResponseMsg responseMsg)
        {
            if (GetInput(input, responseMsg) != null)
            {
                m_streams[input] = address + ":" + port;
                Info("Input " + input + " streams to " + m_streams[input]);
            }
            yield break;
        }

        public void StopVideoInput(int input)
        {
            if (m_streams.Remove(input))
            {
                Info("Input " + input + " stopped");
            }
            else
            {
                Warning("Input " + input + " was not streaming");
            }
        }

        public IEnumerator<ITask> GetBitmapHeader(int input, Action<BITMAPINFOHEADER> onHeader, ResponseMsg responseMsg)
        {
            VideoPort port = GetInput(input, responseMsg);
            if (port != null)
            {
                onHeader(new BITMAPINFOHEADER
                {
                    biSize = 40,
                    biWidth = port.Width,
                    biHeight = port.Height,
                    biPlanes = 1,
                    biBitCount = BitCount,
                    biSizeImage = (uint)(port.Width * port.Height * BitCount / 8),
                });
            }
            yield break;
        }

        public IEnumerator<ITask> QuerySequences(int input, DateTime start, DateTime end, List<ISequence> sequences, ResponseMsg responseMsg)
        {
            if (GetInput(input, responseMsg) != null)
            {
                sequences.AddRange(Capabilites.Recordings.Where(r => r.Input == input && r.Start <= end && r.End >= start));
            }
            yield break;
        }

        public IEnumerator<ITask> OpenSequence(int input, DateTime start, PlaybackController playback, ResponseMsg responseMsg)
        {
            if (GetInput(input, responseMsg) != null)
            {
                Recording recording = Capabilites.Recordings.FirstOrDefault(r => r.Input == input && r.Start <= start && r.End >= start);
                if (recording != null)
                {
                    playback.Open(input, recording, start);
                }
                else
                {
                    responseMsg.SetErrorInfo(StatusCode.IoError, "No recording of input " + input + " holds " + start.ToString("s"));
                }
            }
            yield break;
        }

        private VideoPort GetInput(int input, ResponseMsg responseMsg)
        {
            VideoPort port = IsConnected && input > 0 ? Capabilites.VideoPorts.Where(p => p.IsInput).ElementAtOrDefault(input - 1) : null;
            if (port == null)
            {
                responseMsg.SetErrorInfo(StatusCode.IoError, "The unit has no video input " + input);
            }
            return port;
        }

        private VideoPort GetPtzInput(int input, ResponseMsg responseMsg)
        {
            VideoPort port = GetInput(input, responseMsg);
            if (port != null && !port.PtzPort)
            {
                responseMsg.SetErrorInfo(StatusCode.Feature_Not_Available, "No PTZ port on video input " + input);
                return null;
            }
            return port;
        }
    }
}

namespace GenetecVisiowaveSDK.UnitConfiguration
{
    using System;
    using System.Xml.Serialization;
    using GenetecVisiowaveSDK.Sdk.Playback;

    /// <summary>
    /// A unit of the units description.
    /// </summary>
    [XmlType("Unit")]
    public class UnitCapabilities
    {
        [XmlAttribute]
        public string Address { get; set; }

        [XmlAttribute]
        public string ModelName { get; set; }

        [XmlElement("VideoPort")]
        public VideoPort[] VideoPorts { get; set; }

        [XmlElement("Recording")]
        public Recording[] Recordings { get; set; }
    }

    public class VideoPort
    {
        [XmlAttribute]
        public bool IsInput { get; set; }

        /// PAL or NTSC.
        [XmlAttribute]
        public string Format { get; set; }

        [XmlAttribute]
        public int Width { get; set; }

        [XmlAttribute]
        public int Height { get; set; }

        /// Whether the port's PTZ port is configured.
        [XmlAttribute]
        public bool PtzPort { get; set; }
    }

    public class Recording : ISequence
    {
        [XmlAttribute]
        public int Input { get; set; }

        [XmlAttribute]
        public DateTime Start { get; set; }

        [XmlAttribute]
        public DateTime End { get; set; }
    }
}

namespace GenetecVisiowaveSDK.Sdk.Playback
{
    using System;
    using Microsoft.Ccr.Core;

    public interface ISequence
    {
        DateTime Start { get; }
        DateTime End { get; }
    }

    /// <summary>
    /// Plays back a recorded sequence.
    /// </summary>
    public class PlaybackController : DebugEventSource
    {
        public PlaybackController(DispatcherQueue dispatcherQueue)
        {
        }

        internal void Open(int input, ISequence sequence, DateTime start)
        {
            Info("Input " + input + " plays back " + sequence.Start.ToString("s") + ".." + sequence.End.ToString("s") + " from " + start.ToString("s"));
        }
    }
}
