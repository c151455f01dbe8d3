/*
 * Plugs a VisioWave unit driver into a COM-hosted unit driver framework. At construction the
 * driver loads unit settings from an XML file next to its assembly. Connect and capability queries
 * run as CCR iterator tasks. Connect first lets the base ProcessConnectResponse handle the connect
 * under a GUID derived from IPv4 and control port, and only on success looks that unit up and runs
 * its own Connect. A COM adapter wraps a new driver and initialises it with itself and its
 * dispatcher queue, while a separate info class reports name, version, path and the adapter's
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Ccr.Core;

using UnitDriverBase;
using UnitDriverCommon;
using System.Xml.Serialization;

namespace VisioWaveUnitDriver
{
    public class CVisioWaveUnitDriver : AbstractUnitDriver
    {
        #region Public

        /// Unit driver name.
        public const string UnitDriverName = "VisioWave";

        /// Default constructor.
        public CVisioWaveUnitDriver()
        {
            // The path is the assembly folder plus a fixed file name, so the XML must sit beside
            // the driver assembly; loading happens here, before the adapter calls Init.
            LoadUnitsConfiguration(GetSpecificDriverAssemblyPath() + "\\VisioWaveUnitConfiguration.xml");
        }

        #endregion

        #region Protected

        /// Get the path of the driver assembly
        protected override String GetSpecificDriverAssemblyPath()
        {
            return GetCallingAssemblyPath();
        }

        /// Get driver guid disambiguator
        protected override UInt32 GetDriverGuidDisambiguator()
        {
            // 30 for VisioWave.
            return 30;
        }

        #endregion

        #region Overriden

        /// <summary>
        /// GetCapabilities below takes the capabilities from the VisioWaveUnit instance rather than
        /// building them in the driver.
        /// </summary>
        public override bool DriverCreatesCaps
        {
            get { return false; }
        }

        public override string DriverName
        {
            get { return UnitDriverName; }
        }

        /// <summary>
        /// Create a unit instance.
        /// </summary>
        /// <param name="connectParams">Connect parameters.</param>
        /// <param name="optionnal">(optionnal) Create unit parameters.</param>
        protected override AbstractUnit CreateUnit(ConnectParams connectParams, Object optionnal)
        {
            // The optional parameter is ignored; each unit shares the driver's COM adapter and
            // dispatcher queue.
            return new VisioWaveUnit(connectParams, m_comAdapter, m_dispatcherQueue);
        }

        public override IEnumerator<ITask> Connect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg)
        {
            // Create unit ID from ip v4
            Guid newUnitGuid = CommonGuidHelpers.GenerateGuidFromIpAddrAndPort(GetDriverGuidDisambiguator(),
                                                                               connectParams.IPv4Obj,
                                                                               connectParams.ControlPort);

            // Yielding the IterativeTask makes CCR finish ProcessConnectResponse before resuming,
            // so responseMsg is filled in before IsOk is checked.
            yield return new IterativeTask(delegate()
                                           {
                                               return ProcessConnectResponse(unitGuid,
                                                                             connectParams,
                                                                             responseMsg,
                                                                             newUnitGuid,
                                                                             connectParams.ModelName,
                                                                             null);
                                           });

            // Connect to VisioWave once the connect response returned with success.
            if (responseMsg.IsOk())
            {
                // The lookup uses the derived GUID, not unitGuid; the direct cast throws
                // InvalidCastException if another unit type is stored there.
                var unit = (VisioWaveUnit)GetUnit(newUnitGuid);
                if (unit != null)
                {
                    yield return new IterativeTask(delegate()
                                                   {
                                                       return unit.Connect(responseMsg);
                                                   });
                }
            }
        }

        public override IEnumerator<ITask> GetCapabilities(Guid unitGuid, ResponseMsg responseMsg)
        {
            // The cast assumes the response carries OnGetCapabilitiesParams; it is taken before
            // the lookup so both branches can write to it.
            var getCapabilitiesResponse = (OnGetCapabilitiesParams)responseMsg.ResponseParams;

            AbstractUnit absUnit;
            if (m_unitMap.TryGetValue(unitGuid, out absUnit) && absUnit != null && absUnit is VisioWaveUnit)
            {
                var unitVisioWave = absUnit as VisioWaveUnit;

                // Get capabilities
                yield return new IterativeTask(delegate()
                                               {
                                                   // The base call runs to completion first, then
                                                   // UnitCaps and StatusCode are overwritten with the
                                                   // unit's own caps and S_OK.
                                                   return base.GetCapabilities(unitGuid, responseMsg);
                                               });

                getCapabilitiesResponse.UnitCaps = unitVisioWave.Caps;
                getCapabilitiesResponse.StatusCode = StatusCode.S_OK;
            }
            else
            {
                // A missing, null or non-VisioWave entry returns no caps and a not-found error for
                // the requested GUID.
                getCapabilitiesResponse.UnitCaps = null;
                responseMsg.SetErrorEntityNotFound(unitGuid);
            }
        }
        #endregion
    }

    /// <summary>
    /// Com adapter
    /// </summary>
    [Guid("BE598B77-1D46-4550-A634-FA195B53AC5F")]
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(UnitDriversInterfaces.IUnitDriverEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(UnitDriversInterfaces.IUnitDriver))]
    [Obfuscation(Exclude = true, StripAfterObfuscation = true, ApplyToMembers = true)]
    public class VisioWaveUnitDriverComAdapter : UnitDriverComAdapter
    {
        public VisioWaveUnitDriverComAdapter()
            : base(new CVisioWaveUnitDriver())
        {
            // Init runs after the base constructor has stored the driver, passing this adapter and
            // its dispatcher queue.
            m_driver.Init(this, m_dispatcherQueue);
        }
    }

    /// <summary>
    /// Discovery driver com adapter
    /// </summary>
    [Guid("7727352B-8641-4273-8F70-4699A79DA149")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(UnitDriversInterfaces.IUnitDriverInfo))]
    [Obfuscation(Exclude = true, StripAfterObfuscation = true, ApplyToMembers = true)]
    public class CVisioWaveUnitDriverInfo : AbstractUnitDriverInfo
    {
        #region Public methods
        public CVisioWaveUnitDriverInfo()
        {
            m_driverIdGuid = new Guid("{CF6D2545-81D4-4F17-80BB-04F54DF43321}");
        }

        public override void GetDriverInfo(out String driverName, out String version, out String path)
        {
            InternalGetDriverInfo(out driverName, out version, out path);
        }

        public override void GetDriverGuid(out String driverGuid)
        {
            // Format "B" yields the adapter's COM GUID in braces, for example
            // {be598b77-1d46-4550-a634-fa195b53ac5f}.
            driverGuid = typeof(VisioWaveUnitDriverComAdapter).GUID.ToString("B");
        }

        public override void GetDriverDiscoveryGuid(out String discoveryGuid)
        {
            // No discovery GUID is reported; callers receive null.
            discoveryGuid = null;
        }

        #endregion
    }
}
