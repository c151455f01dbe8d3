// Stand-in for Security Center's unit-driver framework (UnitDriverBase), written from the driver's
// calls: the COM adapter runs the driver's tasks, the driver keeps its units by Guid and routes the
// host's calls to them, and each unit's caps tree is built from its own copy of the configuration.
namespace UnitDriverBase
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;
    using Microsoft.Ccr.Core;
    using UnitDriverCommon;
    using UnitDriversInterfaces;

    /// <summary>
    /// What the host loads through COM: answers each call once the driver's task for it is done.
    /// </summary>
    public abstract class UnitDriverComAdapter : IUnitDriver, IUnitDriverCallbacks
    {
        protected AbstractUnitDriver m_driver;
        protected DispatcherQueue m_dispatcherQueue = new DispatcherQueue();

        protected UnitDriverComAdapter(AbstractUnitDriver driver)
        {
            m_driver = driver;
        }

        public ResponseMsg Connect(ConnectParams connectParams)
        {
            return Run(new ResponseMsg(new OnConnectParams()), r => m_driver.Connect(Guid.Empty, connectParams, r));
        }

        public ResponseMsg GetCapabilities(Guid unitGuid)
        {
            return Run(new ResponseMsg(new OnGetCapabilitiesParams()), r => m_driver.GetCapabilities(unitGuid, r));
        }

        public ResponseMsg SendCommand(Guid unitGuid, Command command)
        {
            return Run(new ResponseMsg(new OnCommand()), r => m_driver.SendCommand(unitGuid, command, r));
        }

        public ResponseMsg SetConfig(Guid unitGuid, SetConfigParams setConfigParams)
        {
            return Run(new ResponseMsg(), r => m_driver.SetConfig(unitGuid, setConfigParams, r));
        }

        public ResponseMsg Disconnect(Guid unitGuid)
        {
            return Run(new ResponseMsg(), r => m_driver.Disconnect(unitGuid, r));
        }

        private ResponseMsg Run(ResponseMsg responseMsg, Func<ResponseMsg, IEnumerator<ITask>> job)
        {
            // The response is complete when it is returned only because this stub's
            // DispatcherQueue runs the task on the calling thread. In the Concurrency and
            // Coordination Runtime, Enqueue only queues the task for the dispatcher's threads and
            // returns at once, so the task would finish later.
            m_dispatcherQueue.Enqueue(new IterativeTask(() => job(responseMsg)));
            return responseMsg;
        }
    }

    /// <summary>
    /// A driver: creates its units and keeps them by Guid.
    /// </summary>
    public abstract class AbstractUnitDriver
    {
        private static readonly XmlSerializer s_configurationSerializer = new XmlSerializer(typeof(EntityCapsConfiguration));

        protected IUnitDriverCallbacks m_comAdapter;
        protected DispatcherQueue m_dispatcherQueue;
        protected Dictionary<Guid, AbstractUnit> m_unitMap = new Dictionary<Guid, AbstractUnit>();
        private string m_unitsConfiguration;

        public abstract bool DriverCreatesCaps { get; }
        public abstract string DriverName { get; }

        public void Init(IUnitDriverCallbacks comAdapter, DispatcherQueue dispatcherQueue)
        {
            m_comAdapter = comAdapter;
            m_dispatcherQueue = dispatcherQueue;
        }

        /// <summary>
        /// Reads the units' caps configuration; the path may use Windows' separator.
        /// </summary>
        protected void LoadUnitsConfiguration(string path)
        {
            m_unitsConfiguration = File.ReadAllText(path.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The folder of the driver's assembly.
        /// </summary>
        protected string GetCallingAssemblyPath()
        {
            return Path.GetDirectoryName(GetType().Assembly.Location);
        }

        protected abstract string GetSpecificDriverAssemblyPath();
        protected abstract uint GetDriverGuidDisambiguator();
        protected abstract AbstractUnit CreateUnit(ConnectParams connectParams, object optionnal);
        public abstract IEnumerator<ITask> Connect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg);

        /// <summary>
        /// Creates the unit, with a caps builder over its own copy of the configuration, and keeps it.
        /// </summary>
        protected IEnumerator<ITask> ProcessConnectResponse(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg, Guid newUnitGuid, string modelName, object optionnal)
        {
            AbstractUnit unit = CreateUnit(connectParams, optionnal);
            unit.UnitGuid = newUnitGuid;
            unit.CapsBuilder = new CapsBuilder((EntityCapsConfiguration)s_configurationSerializer.Deserialize(new StringReader(m_unitsConfiguration)));
            m_unitMap[newUnitGuid] = unit;
            ((OnConnectParams)responseMsg.ResponseParams).UnitGuid = newUnitGuid;
            yield break;
        }

        protected AbstractUnit GetUnit(Guid unitGuid)
        {
            AbstractUnit unit;
            return m_unitMap.TryGetValue(unitGuid, out unit) ? unit : null;
        }

        public virtual IEnumerator<ITask> GetCapabilities(Guid unitGuid, ResponseMsg responseMsg)
        {
            AbstractUnit unit = GetUnit(unitGuid);
            yield return new IterativeTask(() => unit.GetCapabilities(responseMsg));
            yield return new IterativeTask(() => unit.DoPostGetCapabilitiesSetup(responseMsg));
        }

        public IEnumerator<ITask> SendCommand(Guid unitGuid, Command command, ResponseMsg responseMsg)
        {
            return RunOnUnit(unitGuid, responseMsg, unit => unit.SendCommand(responseMsg, command));
        }

        public IEnumerator<ITask> SetConfig(Guid unitGuid, SetConfigParams setConfigParams, ResponseMsg responseMsg)
        {
            return RunOnUnit(unitGuid, responseMsg, unit => unit.DoSetConfig(responseMsg, setConfigParams));
        }

        /// <summary>
        /// Stops the unit, disposes it and forgets it.
        /// </summary>
        public IEnumerator<ITask> Disconnect(Guid unitGuid, ResponseMsg responseMsg)
        {
            return RunOnUnit(unitGuid, responseMsg, unit =>
            {
                m_unitMap.Remove(unitGuid);
                return StopAndDispose(unit);
            });
        }

        private static IEnumerator<ITask> StopAndDispose(AbstractUnit unit)
        {
            yield return new IterativeTask(unit.Stop);
            unit.Dispose();
        }

        private IEnumerator<ITask> RunOnUnit(Guid unitGuid, ResponseMsg responseMsg, Func<AbstractUnit, IEnumerator<ITask>> job)
        {
            AbstractUnit unit = GetUnit(unitGuid);
            if (unit == null)
            {
                responseMsg.SetErrorEntityNotFound(unitGuid);
                yield break;
            }
            yield return new IterativeTask(() => job(unit));
        }
    }

    /// <summary>
    /// A unit of a driver: answers the host's commands through its DoSendCommand_ methods.
    /// </summary>
    public abstract class AbstractUnit : IDisposable
    {
        protected ConnectParams m_connectParams;
        protected DispatcherQueue m_dispatcherQueue;
        protected bool m_isDisposed;
        protected CapsBuilder m_capsBuilder;

        protected AbstractUnit(ConnectParams connectParams, IUnitDriverCallbacks driver, DispatcherQueue dispatcherQueue)
        {
            m_connectParams = connectParams;
            m_dispatcherQueue = dispatcherQueue;
        }

        public Guid UnitGuid { get; set; }
        public EntityCaps Caps { get; protected set; }
        public CapsBuilder CapsBuilder { get { return m_capsBuilder; } set { m_capsBuilder = value; } }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            m_isDisposed = true;
        }

        public abstract IEnumerator<ITask> Stop();
        public abstract IEnumerator<ITask> GetCapabilities(ResponseMsg responseMsg);
        public abstract IEnumerator<ITask> DoPostGetCapabilitiesSetup(ResponseMsg responseMsg);
        public abstract IEnumerator<ITask> DoSetConfig(ResponseMsg responseMsg, SetConfigParams setConfigParams);
        public abstract IEnumerator<ITask> DoSendCommand_Ping(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_GetStreamUri(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_StartStream(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_StopStream(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_Ptz(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_GetStreamBitmapHeader(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_UnitPlayback(ResponseMsg responseMsg, Command sendCommandParams);

        /// <summary>
        /// Hands a command to the method for its type.
        /// </summary>
        public IEnumerator<ITask> SendCommand(ResponseMsg responseMsg, Command command)
        {
            switch (command.CommandType)
            {
                case CommandType.Ping:
                    return DoSendCommand_Ping(responseMsg, command);
                case CommandType.GetStreamUri:
                    return DoSendCommand_GetStreamUri(responseMsg, command);
                case CommandType.StartStream:
                    return DoSendCommand_StartStream(responseMsg, command);
                case CommandType.StopStream:
                    return DoSendCommand_StopStream(responseMsg, command);
                case CommandType.GetStreamBitmapHeader:
                    return DoSendCommand_GetStreamBitmapHeader(responseMsg, command);
                case CommandType.PtzMove:
                    return DoSendCommand_Ptz(responseMsg, command);
                default:
                    return DoSendCommand_UnitPlayback(responseMsg, command);
            }
        }
    }

    /// <summary>
    /// Builds a unit's caps tree from its configuration.
    /// </summary>
    public class CapsBuilder
    {
        public CapsBuilder(EntityCapsConfiguration configuration)
        {
            Configuration = configuration;
        }

        public EntityCapsConfiguration Configuration { get; }

        public EntityCaps BuildEntityCaps(Guid unitGuid, bool withSubEntities)
        {
            return Build(Configuration, unitGuid, 0, withSubEntities);
        }

        private static EntityCaps Build(EntityCapsConfiguration configuration, Guid guid, uint number, bool withSubEntities)
        {
            var caps = new EntityCaps
            {
                EntityType = configuration.EntityType,
                Guid = guid,
                Number = number,
                Params = configuration.Capabilities.Copy(),
                InternalParams = configuration.InternalParams.Copy(),
            };
            if (!withSubEntities)
            {
                return caps;
            }
            foreach (EntityCapsConfiguration sub in configuration.SubEntities)
            {
                int instances = sub.NumberOfInstancesSpecified ? sub.NumberOfInstances : 1;
                for (uint instance = 1; instance <= instances; ++instance)
                {
                    caps.SubEntities.Add(Build(sub, CommonGuidHelpers.GenerateExGuid(guid, sub.EntityType, instance), instance, true));
                }
            }
            return caps;
        }
    }

    /// <summary>
    /// What the host asks of a driver before loading it, read from the driver's assembly.
    /// </summary>
    public abstract class AbstractUnitDriverInfo : IUnitDriverInfo
    {
        protected Guid m_driverIdGuid;

        public abstract void GetDriverInfo(out string driverName, out string version, out string path);
        public abstract void GetDriverGuid(out string driverGuid);
        public abstract void GetDriverDiscoveryGuid(out string discoveryGuid);

        protected void InternalGetDriverInfo(out string driverName, out string version, out string path)
        {
            AssemblyName name = GetType().Assembly.GetName();
            driverName = name.Name;
            version = name.Version.ToString();
            path = GetType().Assembly.Location;
        }
    }
}
