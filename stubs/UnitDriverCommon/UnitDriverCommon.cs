// Stand-in for Security Center's unit-driver types (UnitDriverCommon), written from the driver's
// calls: responses, parameters, commands, the caps configuration read from XML, the caps tree,
// entity Guids and debug traces.
namespace UnitDriverCommon
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Xml.Serialization;

    public enum StatusCode
    {
        Success = 0,
        S_OK,
        InvalidParameters,
        IoError,
        Feature_Not_Available,
        EntityNotFound,
    }

    public enum EntityType
    {
        Unit,
        VideoEncoder,
        VideoSource,
        Ptz,
    }

    public enum CommandType
    {
        Ping,
        GetStreamUri,
        StartStream,
        StopStream,
        GetStreamBitmapHeader,
        PtzMove,
        PreloadVideo,
        RewindVideo,
        PlayVideo,
        GetSequences,
    }

    public enum ParameterType
    {
        Manufacturer,
        VideoStandard,
        PalAchievableResolution,
        NtscAchievableResolution,
        ImageResolution,
        Ptz,
        PtzPort,
        VideoFlowType,
        Port,
        MulticastRtpPort,
        MulticastIpv4Address,
        StartDate,
        EndDate,
        SequenceStart,
        SequenceEnd,
        StreamBitmapInfoHeaderBiSize,
        StreamBitmapInfoHeaderBiWidth,
        StreamBitmapInfoHeaderBiHeight,
        StreamBitmapInfoHeaderBiPlanes,
        StreamBitmapInfoHeaderBiBitCount,
        StreamBitmapInfoHeaderBiCompression,
        StreamBitmapInfoHeaderBiSizeImage,
        StreamBitmapInfoHeaderBiXPelsPerMeter,
        StreamBitmapInfoHeaderBiYPelsPerMeter,
        StreamBitmapInfoHeaderBiClrUsed,
        StreamBitmapInfoHeaderBiClrImportant,
    }

    /// <summary>
    /// Where to reach a unit, as the host gives it.
    /// </summary>
    public class ConnectParams
    {
        public string IPv4 { get; set; }
        public IPAddress IPv4Obj { get { return IPAddress.Parse(IPv4); } }
        public int ControlPort { get; set; }
        public string ModelName { get; set; }
        public string ArchiverIPv4 { get; set; }
    }

    #region Responses

    public class ResponseParams
    {
        public StatusCode StatusCode { get; set; }
        public string ErrorText { get; set; }
    }

    public class OnConnectParams : ResponseParams
    {
        public Guid UnitGuid { get; set; }
    }

    public class OnCommand : ResponseParams
    {
        public List<ParamValuePairResponse> Params { get; } = new List<ParamValuePairResponse>();
    }

    public class OnGetCapabilitiesParams : ResponseParams
    {
        public EntityCaps UnitCaps { get; set; }
    }

    public class ResponseMsg
    {
        public ResponseMsg(ResponseParams responseParams = null)
        {
            ResponseParams = responseParams ?? new ResponseParams();
        }

        public ResponseParams ResponseParams { get; }

        public bool IsOk()
        {
            return ResponseParams.StatusCode == StatusCode.Success || ResponseParams.StatusCode == StatusCode.S_OK;
        }

        public void ResetToOkStatus()
        {
            SetErrorInfo(StatusCode.Success, null);
        }

        public void SetErrorInfo(StatusCode statusCode, string errorText)
        {
            ResponseParams.StatusCode = statusCode;
            ResponseParams.ErrorText = errorText;
        }

        public void SetErrorEntityNotFound(Guid entityGuid)
        {
            SetErrorInfo(StatusCode.EntityNotFound, "Entity " + entityGuid + " not found");
        }
    }

    #endregion

    #region Parameters

    public class ParamValuePair
    {
        [XmlAttribute]
        public ParameterType Type { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }

    public class ParamValuePairResponse
    {
        public ParamValuePairResponse(ParameterType type, string value)
            : this(type, 0, value)
        {
        }

        public ParamValuePairResponse(ParameterType type, int index, string value)
        {
            Type = type;
            Index = index;
            Value = value;
        }

        public ParameterType Type { get; }
        public int Index { get; }
        public string Value { get; }
    }

    public class ParamValuePairContainer
    {
        [XmlElement("Param")]
        public List<ParamValuePair> Items { get; set; } = new List<ParamValuePair>();

        public ParamValuePair this[ParameterType type]
        {
            get { return Items.First(p => p.Type == type); }
        }

        public bool TryGetValue(ParameterType type, out ParamValuePair param)
        {
            param = Items.FirstOrDefault(p => p.Type == type);
            return param != null;
        }

        public void UpdateOrAdd(ParameterType type, object value)
        {
            ParamValuePair param;
            if (!TryGetValue(type, out param))
            {
                param = new ParamValuePair { Type = type };
                Items.Add(param);
            }
            param.Value = value.ToString();
        }

        internal ParamValuePairContainer Copy()
        {
            return new ParamValuePairContainer { Items = Items.Select(p => new ParamValuePair { Type = p.Type, Value = p.Value }).ToList() };
        }
    }

    public class Command
    {
        public Guid EntityGuid { get; set; }
        public CommandType CommandType { get; set; }
        public ParamValuePairContainer Params { get; set; } = new ParamValuePairContainer();
    }

    public class SetConfigParams
    {
    }

    #endregion

    #region Caps

    /// <summary>
    /// An entity's caps configuration, as read from the driver's XML file.
    /// </summary>
    public class EntityCapsConfiguration
    {
        [XmlAttribute]
        public EntityType EntityType { get; set; }

        /// Instances of this entity; one where it is not specified.
        public int NumberOfInstances { get; set; }

        [XmlIgnore]
        public bool NumberOfInstancesSpecified { get; set; }

        public ParamValuePairContainer Capabilities { get; set; } = new ParamValuePairContainer();
        public ParamValuePairContainer InternalParams { get; set; } = new ParamValuePairContainer();
        public List<EntityCapsConfiguration> SubEntities { get; set; } = new List<EntityCapsConfiguration>();

        public EntityCapsConfiguration GetSubEntityCapsConfiguration(EntityType entityType)
        {
            return SubEntities.FirstOrDefault(e => e.EntityType == entityType);
        }
    }

    /// <summary>
    /// An entity of a unit and its caps, as the host gets them.
    /// </summary>
    public class EntityCaps
    {
        public EntityType EntityType { get; set; }
        public Guid Guid { get; set; }
        public uint Number { get; set; }
        public ParamValuePairContainer Params { get; set; }
        public ParamValuePairContainer InternalParams { get; set; }
        public List<EntityCaps> SubEntities { get; } = new List<EntityCaps>();

        public List<EntityCaps> GetSubEntityCapsList(EntityType entityType)
        {
            return SubEntities.Where(e => e.EntityType == entityType).ToList();
        }

        public EntityCaps GetSubEntityCaps(EntityType entityType, uint number)
        {
            return SubEntities.FirstOrDefault(e => e.EntityType == entityType && e.Number == number);
        }
    }

    #endregion

    public static class CommonGuidHelpers
    {
        /// <summary>
        /// The unit's Guid: the disambiguator, the IPv4 address and the port, so the same unit always gets the same Guid.
        /// </summary>
        public static Guid GenerateGuidFromIpAddrAndPort(uint disambiguator, IPAddress address, int port)
        {
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(disambiguator).CopyTo(bytes, 0);
            address.GetAddressBytes().CopyTo(bytes, 4);
            BitConverter.GetBytes(port).CopyTo(bytes, 8);
            return new Guid(bytes);
        }

        /// <summary>
        /// A sub-entity's Guid: a hash of its parent, its type and its number, ending with its number.
        /// </summary>
        public static Guid GenerateExGuid(Guid parentGuid, EntityType entityType, uint number)
        {
            byte[] bytes = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(parentGuid + "/" + entityType + "/" + number));
            BitConverter.GetBytes(number).CopyTo(bytes, 12);
            return new Guid(bytes);
        }

        public static int GetChannelIdFromExGuid(Guid entityGuid)
        {
            return BitConverter.ToInt32(entityGuid.ToByteArray(), 12);
        }
    }

    public static class DebugTrace
    {
        public static void Info(string source, Guid unitGuid, string message)
        {
            Console.WriteLine("[Info] " + source + " " + unitGuid + ": " + message);
        }

        public static void Warning(string source, Guid unitGuid, string message)
        {
            Console.WriteLine("[Warning] " + source + " " + unitGuid + ": " + message);
        }

        public static void Error(string source, Guid unitGuid, string message)
        {
            Console.WriteLine("[Error] " + source + " " + unitGuid + ": " + message);
        }
    }

    /// <summary>
    /// What a unit may call back on its host; the driver's units call nothing on it.
    /// </summary>
    public interface IUnitDriverCallbacks
    {
    }
}
