/*
 * These tests drive the unit driver through IUnitDriverInfo and IUnitDriver and check each job by
 * the status codes it returns, the parameters in its replies and the lines it writes to the
 * console. xUnit builds a new DriverTests for every test, so the driver, the unit guid and the
 * captured trace start fresh each time. The helpers build on one another: Connect stores the unit
 * guid, ConnectUnit reads the capabilities, Entity picks one sub-entity's guid from them, and Send
 * wraps a command for that entity. Trace checks compare the captured text with lines built by
 * Traced.
 */
namespace VisioWaveUnitDriver.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using UnitDriverCommon;
    using UnitDriversInterfaces;
    using Xunit;

    /// <summary>
    /// The driver's jobs, called as the archiver calls them, against the shipped units description.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// Sent as ArchiverIPv4 on every connect; the unicast StartStream check expects this same
        /// address to appear in the trace, paired with the requested port.
        /// </summary>
        private const string ArchiverAddress = "127.0.0.2";

        /// <summary>
        /// Holds everything written to the console once the constructor redirects output.
        /// Assertions search its whole text, so lines from earlier steps of the same test still
        /// match.
        /// </summary>
        private readonly StringWriter m_trace = new StringWriter();
        private readonly IUnitDriver m_driver = new VisioWaveUnitDriverComAdapter();
        /// <summary>
        /// Stays Guid.Empty until a test connects; after that it is the unit argument for
        /// GetCapabilities, SendCommand, SetConfig, Disconnect and Traced.
        /// </summary>
        private Guid m_unitGuid;

        public DriverTests()
        {
            // Console.SetOut replaces the process-wide writer, so the driver's trace lines land in
            // m_trace instead of on the screen.
            Console.SetOut(m_trace);
        }

        #region Helpers

        private ResponseMsg Connect(string address)
        {
            // The control port is always 80, and the unit guid depends on the address and this
            // port, as the Connect test checks.
            ResponseMsg response = m_driver.Connect(new ConnectParams { IPv4 = address, ControlPort = 80, ArchiverIPv4 = ArchiverAddress });
            // The guid is read even when the connect fails. The Ping test relies on this: after an
            // unanswered connect it pings that guid and looks for the error line logged under it.
            m_unitGuid = ((OnConnectParams)response.ResponseParams).UnitGuid;
            return response;
        }

        private EntityCaps ConnectUnit()
        {
            // Asserting here makes a test that needs a connected unit fail at the connect instead
            // of at a later cast or lookup.
            Assert.True(Connect("127.0.0.1").IsOk());
            return ((OnGetCapabilitiesParams)m_driver.GetCapabilities(m_unitGuid).ResponseParams).UnitCaps;
        }

        private Guid Entity(EntityType entityType, uint number)
        {
            // Numbers count from 1: encoder 1 is the first input, and PTZ 1 is the first port.
            return ConnectUnit().GetSubEntityCaps(entityType, number).Guid;
        }

        private OnCommand Send(CommandType commandType, Guid entityGuid, params (ParameterType, string)[] values)
        {
            var command = new Command { CommandType = commandType, EntityGuid = entityGuid };
            // Each pair becomes one command parameter; with no pairs, as for Ping or StopStream,
            // the command carries none.
            foreach (var (type, value) in values)
            {
                command.Params.UpdateOrAdd(type, value);
            }
            // The cast assumes every SendCommand reply carries an OnCommand, refusals such as
            // InvalidParameters and EntityNotFound included.
            return (OnCommand)m_driver.SendCommand(m_unitGuid, command).ResponseParams;
        }

        private string Traced(string message)
        {
            // Rebuilds the exact info prefix with the current unit guid, so it must be called
            // after Connect has set m_unitGuid.
            return "[Info] VisioWave " + m_unitGuid + ": " + message;
        }

        #endregion

        [Fact]
        public void DriverInfo_GivesTheComAdapterGuidAndNoDiscoveryGuid()
        {
            string name, version, path, driverGuid, discoveryGuid;
            IUnitDriverInfo info = new CVisioWaveUnitDriverInfo();
            info.GetDriverInfo(out name, out version, out path);
            info.GetDriverGuid(out driverGuid);
            info.GetDriverDiscoveryGuid(out discoveryGuid);

            Assert.Equal("VisioWaveUnitDriver", name);
            Assert.Equal("{be598b77-1d46-4550-a634-fa195b53ac5f}", driverGuid);
            // No discovery guid is given: the out value is null, not an empty string.
            Assert.Null(discoveryGuid);
        }

        [Fact]
        public void Connect_NamesTheUnitFromItsAddressAndPort()
        {
            Assert.True(Connect("127.0.0.1").IsOk());
            // Uses the same helper as the driver, with the loopback address and port 80, so
            // connecting again to one address and port yields the same guid.
            Assert.Equal(CommonGuidHelpers.GenerateGuidFromIpAddrAndPort(30, IPAddress.Loopback, 80), m_unitGuid);
        }

        [Fact]
        public void GetCapabilities_GivesAVideoEncoderAndAPtzPerInput()
        {
            EntityCaps caps = ConnectUnit();
            var encoders = caps.GetSubEntityCapsList(EntityType.VideoEncoder);
            var ptzs = caps.GetSubEntityCapsList(EntityType.Ptz);

            Assert.Equal("VisioWave VisioBox", caps.Params[ParameterType.Manufacturer].Value);
            // Encoders come back in input order: the first is PAL at 704x576, the second NTSC at
            // 704x480.
            Assert.Equal(new[] { "pal", "ntsc" }, encoders.Select(e => e.Params[ParameterType.VideoStandard].Value));
            Assert.Equal(new[] { "704x576", "704x480" }, encoders.Select(e => e.GetSubEntityCaps(EntityType.VideoSource, 1).Params[ParameterType.ImageResolution].Value));
            Assert.Equal(new[] { "1", "2" }, ptzs.Select(p => p.Params[ParameterType.PtzPort].Value));
            // Only PTZ port 1 is enabled, which is why the PTZ test expects port 2 to be refused.
            Assert.Equal(new[] { "True", "False" }, ptzs.Select(p => p.Params[ParameterType.Ptz].Value));
        }

        [Fact]
        public void GetCapabilities_OfAnUnknownUnit_FindsNoEntity()
        {
            // A fresh guid was never connected, so the driver reports EntityNotFound and no
            // capabilities, and it does not throw.
            var response = (OnGetCapabilitiesParams)m_driver.GetCapabilities(Guid.NewGuid()).ResponseParams;

            Assert.Equal(StatusCode.EntityNotFound, response.StatusCode);
            Assert.Null(response.UnitCaps);
        }

        [Fact]
        public void Ping_AnswersWhetherTheUnitIsConnected()
        {
            Assert.Equal(StatusCode.Success, Send(CommandType.Ping, Entity(EntityType.VideoEncoder, 1)).StatusCode);

            // An address that nothing answers still returns a response with IoError, and pinging
            // that unit afterwards also gives IoError.
            Assert.Equal(StatusCode.IoError, Connect("127.0.0.9").ResponseParams.StatusCode);
            Assert.Equal(StatusCode.IoError, Send(CommandType.Ping, m_unitGuid).StatusCode);
            Assert.Contains("[Error] VisioWave " + m_unitGuid + ": No VisioWave unit answers at 127.0.0.9", m_trace.ToString());
        }

        [Fact]
        public void GetStreamUri_Succeeds()
        {
            Assert.Equal(StatusCode.Success, Send(CommandType.GetStreamUri, Entity(EntityType.VideoEncoder, 1)).StatusCode);
        }

        [Fact]
        public void StartStream_StreamsTheInputToTheArchiverOrToTheMulticastGroup()
        {
            EntityCaps caps = ConnectUnit();
            Guid first = caps.GetSubEntityCaps(EntityType.VideoEncoder, 1).Guid;
            Guid second = caps.GetSubEntityCaps(EntityType.VideoEncoder, 2).Guid;

            Assert.Equal(StatusCode.Success, Send(CommandType.StartStream, first, (ParameterType.VideoFlowType, "unicast_udp"), (ParameterType.Port, "5004")).StatusCode);
            // Mixed case "Multicast_UDP" is accepted, so the flow type is matched without regard
            // to case.
            Assert.Equal(StatusCode.Success, Send(CommandType.StartStream, second, (ParameterType.VideoFlowType, "Multicast_UDP"), (ParameterType.MulticastRtpPort, "6000"), (ParameterType.MulticastIpv4Address, "239.1.1.1")).StatusCode);
            Assert.Contains(Traced("Input 1 streams to " + ArchiverAddress + ":5004"), m_trace.ToString());
            Assert.Contains(Traced("Input 2 streams to 239.1.1.1:6000"), m_trace.ToString());
        }

        /// <summary>
        /// The cases follow the order of validation. A missing or blank flow type is checked first,
        /// then the unicast port, then the multicast port before the multicast address. An unknown
        /// transport is named in angle brackets.
        /// </summary>
        [Theory]
        [InlineData(null, false, "Command should contain connection type.")]
        [InlineData(" ", false, "Command should contain connection type.")]
        [InlineData("unicast_udp", false, "Command should contain a unicast port value.")]
        [InlineData("multicast_udp", false, "Command should contain a multicast port value.")]
        [InlineData("multicast_udp", true, "Command should contain a multicast IP address value.")]
        [InlineData("tcp", false, "Unsupported transport type <tcp>.")]
        public void StartStream_WithoutWhatItNeeds_IsRefused(string transport, bool withMulticastPort, string message)
        {
            Guid encoder = Entity(EntityType.VideoEncoder, 1);
            var values = new List<(ParameterType, string)>();
            if (transport != null)
            {
                values.Add((ParameterType.VideoFlowType, transport));
            }
            // Giving the port but no address gets the multicast case past the port check, so it
            // fails on the missing address.
            if (withMulticastPort)
            {
                values.Add((ParameterType.MulticastRtpPort, "6000"));
            }

            OnCommand response = Send(CommandType.StartStream, encoder, values.ToArray());

            Assert.Equal(StatusCode.InvalidParameters, response.StatusCode);
            Assert.Equal(message, response.ErrorText);
            // A refused start must write no streaming line to the trace.
            Assert.DoesNotContain("streams to", m_trace.ToString());
        }

        [Fact]
        public void StopStream_StopsTheInput()
        {
            Guid encoder = Entity(EntityType.VideoEncoder, 1);
            Send(CommandType.StartStream, encoder, (ParameterType.VideoFlowType, "unicast_udp"), (ParameterType.Port, "5004"));

            Assert.Equal(StatusCode.Success, Send(CommandType.StopStream, encoder).StatusCode);
            Assert.Contains(Traced("Input 1 stopped"), m_trace.ToString());
        }

        [Fact]
        public void Ptz_MovesOnAConfiguredPortOnly()
        {
            EntityCaps caps = ConnectUnit();

            Assert.Equal(StatusCode.Success, Send(CommandType.PtzMove, caps.GetSubEntityCaps(EntityType.Ptz, 1).Guid).StatusCode);
            OnCommand refused = Send(CommandType.PtzMove, caps.GetSubEntityCaps(EntityType.Ptz, 2).Guid);
            Assert.Equal(StatusCode.Feature_Not_Available, refused.StatusCode);
            // The error text names the port number the unit description gives for PTZ 2, not the
            // entity number.
            Assert.Equal("The PTZ port 8002 is not configured on the unit", refused.ErrorText);
        }

        [Fact]
        public void GetStreamBitmapHeader_GivesTheInputsHeader()
        {
            OnCommand response = Send(CommandType.GetStreamBitmapHeader, Entity(EntityType.VideoEncoder, 2));

            // The header comes back as eleven parameters; width and height match the second
            // input's NTSC resolution.
            Assert.Equal(11, response.Params.Count);
            Assert.Equal("704", response.Params.Single(p => p.Type == ParameterType.StreamBitmapInfoHeaderBiWidth).Value);
            Assert.Equal("480", response.Params.Single(p => p.Type == ParameterType.StreamBitmapInfoHeaderBiHeight).Value);
        }

        [Fact]
        public void GetSequences_ListsTheRecordingsBetweenStartAndEndDate()
        {
            OnCommand response = Send(CommandType.GetSequences, Entity(EntityType.VideoEncoder, 1), (ParameterType.StartDate, "2026-12-01T08:30:00"), (ParameterType.EndDate, "2026-12-01T23:00:00"));

            Assert.Equal(StatusCode.Success, response.StatusCode);
            // A recording that begins before StartDate is still listed, so overlap, not
            // containment, selects recordings. Each recording gives a start and an end parameter
            // that share one index, with times written to the millisecond.
            Assert.Equal(
                new[] { "SequenceStart 0 2026-12-01T08:00:00.000", "SequenceEnd 0 2026-12-01T09:00:00.000", "SequenceStart 1 2026-12-01T10:00:00.000", "SequenceEnd 1 2026-12-01T11:30:00.000" },
                response.Params.Select(p => p.Type + " " + p.Index + " " + p.Value));
        }

        [Fact]
        public void PreloadVideo_OpensTheRecordingThatHoldsStartDate()
        {
            Guid encoder = Entity(EntityType.VideoEncoder, 1);

            OnCommand response = Send(CommandType.PreloadVideo, encoder, (ParameterType.StartDate, "2026-12-02T08:15:00"), (ParameterType.EndDate, "2026-12-02T23:00:00"));
            Assert.Equal(StatusCode.Success, response.StatusCode);
            // A successful preload answers with two parameters, and the trace shows the
            // recording's bounds and the requested start point.
            Assert.Equal(2, response.Params.Count);
            Assert.Contains(Traced("Input 1 plays back 2026-12-02T08:00:00..2026-12-02T09:00:00 from 2026-12-02T08:15:00"), m_trace.ToString());

            response = Send(CommandType.PreloadVideo, encoder, (ParameterType.StartDate, "2026-12-03T08:00:00"), (ParameterType.EndDate, "2026-12-03T23:00:00"));
            // When no recording holds StartDate, the preload fails with IoError.
            Assert.Equal(StatusCode.IoError, response.StatusCode);
        }

        [Fact]
        public void SetConfig_IsAccepted()
        {
            ConnectUnit();

            // An empty SetConfigParams is accepted for a connected unit.
            Assert.True(m_driver.SetConfig(m_unitGuid, new SetConfigParams()).IsOk());
        }

        [Fact]
        public void Disconnect_ForgetsTheUnit()
        {
            Guid encoder = Entity(EntityType.VideoEncoder, 1);

            Assert.True(m_driver.Disconnect(m_unitGuid).IsOk());
            Assert.Contains(Traced("Disconnected from 127.0.0.1"), m_trace.ToString());
            // The encoder guid taken before the disconnect no longer resolves, so the ping gets
            // EntityNotFound.
            Assert.Equal(StatusCode.EntityNotFound, Send(CommandType.Ping, encoder).StatusCode);
        }
    }
}
