/*
 * Adapts one networked video unit to the driver framework by wrapping a single SDK unit object.
 * The SDK object is created in the constructor and released in Dispose. Its debug events are
 * routed to DebugTrace only while this instance is not disposed. Commands arrive as cooperative
 * CCR iterators. Each one turns command parameters into SDK calls on the unit and writes the
 * outcome into the ResponseMsg it is given. Capabilities are built first from the unit's video
 * ports. DoPostGetCapabilitiesSetup then adds the video standard, the image resolution and
 * per-input PTZ availability to the caps that were built.
 */
namespace VisioWaveUnitDriver
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using GenetecVisiowaveSDK;
    using GenetecVisiowaveSDK.Sdk.Playback;
    using GenetecVisiowaveSDK.UnitConfiguration;
    using Microsoft.Ccr.Core;
    using UnitDriverBase;
    using UnitDriverCommon;
    using StatusCode = UnitDriverCommon.StatusCode;

    /// <summary>
    /// Channel ids passed to the SDK come from the entity GUID of each command, through
    /// CommonGuidHelpers.GetChannelIdFromExGuid.
    /// </summary>
    internal class VisioWaveUnit : AbstractUnit
    {
        // the SDK unit object
        private Unit m_sdkUnit;

        public VisioWaveUnit(ConnectParams connectParams, IUnitDriverCallbacks driver, DispatcherQueue dispatcherQueue)
            : base(connectParams, driver, dispatcherQueue)
        {
            // The SDK unit shares this driver's dispatcher queue, so its iterators run on the same
            // CCR queue as the tasks started here.
            m_sdkUnit = new Unit(dispatcherQueue);

            m_sdkUnit.onDebugInfoEvent    += OnDebugInfo;  // debug routine for info to be passed to driver
            m_sdkUnit.onDebugWarningEvent += this.OnDebugWarning;  // debug routine for warnings to be passed to driver
            m_sdkUnit.onDebugErrorEvent   += OnDebugError; // debug routine for errors to be passed to driver
        }

        /// <summary>
        /// The SDK unit is disposed only on an explicit dispose (disposing == true). The debug
        /// handlers are detached first, so no event reaches this instance after it is torn down.
        /// The base class runs last, whatever the disposing flag.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                // Release managed object here
                if (disposing && m_sdkUnit != null)
                {
                    m_sdkUnit.onDebugInfoEvent    -= OnDebugInfo;  // debug routine for info to be passed to driver
                    m_sdkUnit.onDebugWarningEvent -= OnDebugWarning;  // debug routine for warnings to be passed to driver
                    m_sdkUnit.onDebugErrorEvent   -= OnDebugError; // debug routine for errors to be passed to driver
                    m_sdkUnit.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        //***********************************************************
        // METHODS
        //***********************************************************

        /// <summary>
        /// task to connect to the unit
        /// </summary>
        /// <returns>iterator</returns>
        public IEnumerator<ITask> Connect(ResponseMsg responseMsg)
        {
            // Connecting runs as a nested iterator: the caller resumes only when the SDK connect
            // sequence finishes. The result is left in responseMsg.
            yield return new IterativeTask(() => {
                return m_sdkUnit.Connect(m_connectParams.IPv4, responseMsg);
            });
        }

        public override IEnumerator<ITask> Stop()
        {
            // Disconnect is called synchronously; nothing is waited on before the iterator ends.
            m_sdkUnit.Disconnect();

            yield break;
        }

        public override IEnumerator<ITask> GetCapabilities(ResponseMsg responseMsg)
        {
            // The unit's model name is stored under the Manufacturer parameter of the unit-level
            // caps configuration.
            EntityCapsConfiguration unitCapsConfig = m_capsBuilder.Configuration;
            unitCapsConfig.Capabilities.UpdateOrAdd(ParameterType.Manufacturer, m_sdkUnit.Capabilites.ModelName);

            EntityCapsConfiguration videoEncoderCapsConfig = m_capsBuilder.Configuration.GetSubEntityCapsConfiguration(EntityType.VideoEncoder);
            // Both counts start at zero and are set as specified, so a unit with no input ports
            // advertises zero encoders and zero PTZ entities instead of a default count.
            videoEncoderCapsConfig.NumberOfInstancesSpecified = true;
            videoEncoderCapsConfig.NumberOfInstances = 0;
            EntityCapsConfiguration ptzCapsConfig = m_capsBuilder.Configuration.GetSubEntityCapsConfiguration(EntityType.Ptz);
            ptzCapsConfig.NumberOfInstancesSpecified = true;
            ptzCapsConfig.NumberOfInstances = 0;
            // One encoder and one PTZ instance are counted per input port. For example, ports
            // [input, output, input] give 2 encoders and 2 PTZ entities, so both lists built below
            // always have the same length.
            foreach (VideoPort vp in m_sdkUnit.Capabilites.VideoPorts)
            {
                if (vp.IsInput == true)
                {
                    videoEncoderCapsConfig.NumberOfInstances += 1;
                    ptzCapsConfig.NumberOfInstances += 1;
                }
            }
            // The caps are built only after both instance counts are final, so the encoder and PTZ
            // sub-entity lists match the input ports counted above.
            Caps = CapsBuilder.BuildEntityCaps(UnitGuid, true);
            yield break;
        }

        public override IEnumerator<ITask> DoPostGetCapabilitiesSetup(ResponseMsg responseMsg)
        {
            List<EntityCaps> videoEncoderCapsList = Caps.GetSubEntityCapsList(EntityType.VideoEncoder);
            List<EntityCaps> ptzCapsList = Caps.GetSubEntityCapsList(EntityType.Ptz);
            Port<EmptyValue> ptzCheckCompletionPort = new Port<EmptyValue>();
            // Only input ports are kept, in their original order, so index i here lines up with
            // the i-th encoder caps entry built from the same filtered count.
            VideoPort[] inputVideoPorts = Array.FindAll(m_sdkUnit.Capabilites.VideoPorts, vp => vp.IsInput == true);
            for (int videoPortIndex = 0; videoPortIndex < videoEncoderCapsList.Count; ++videoPortIndex)
            {
                var entityCaps = videoEncoderCapsList[videoPortIndex];

                //*** Video Standard detection.
                if (videoPortIndex < inputVideoPorts.Length)
                {
                    // PAL is the default. NTSC is chosen only when the port's format string
                    // contains "ntsc" in any letter case; for example, "NTSC-M" gives ntsc and
                    // "SECAM" gives pal.
                    string videoStandard = "pal";
                    ParameterType achievableResolution = ParameterType.PalAchievableResolution;
                    if (inputVideoPorts[videoPortIndex].Format.ToLower().Contains("ntsc"))
                    {
                        videoStandard = "ntsc";
                        achievableResolution = ParameterType.NtscAchievableResolution;
                    }

                    entityCaps.Params.UpdateOrAdd(ParameterType.VideoStandard, videoStandard);

                    // When ImageResolution is mapped in SMC DriverInterface.xml to VisioWave's VS_RESOLUTION video output setting, 
                    // we need to make sure the source entity capability has the same resolution as its related transcoder source
                    // capability. This prevents a mismatch error for video output resolution when a user zooms to a video output
                    // when the output is not transcoded.
                    
                    EntityCaps videoSourceCaps = entityCaps.GetSubEntityCaps(EntityType.VideoSource, 1);
                    // Only the video source sub-entity numbered 1 is updated. If the encoder has
                    // no such sub-entity, the resolution step is skipped.
                    if (videoSourceCaps != null)
                    {
                        // The achievable resolution for the detected standard is read from the
                        // source's internal parameters and published as its public
                        // ImageResolution.
                        videoSourceCaps.Params.UpdateOrAdd(ParameterType.ImageResolution, videoSourceCaps.InternalParams[achievableResolution].Value);
                    }
                }

                // The loop index is copied because the lambda runs later on the dispatcher.
                // Capturing the for variable directly would let every task see its final value and
                // index past the PTZ list.
                var videoPortIndexForLambda = videoPortIndex;
                // Each PTZ check is started as an independent task, so the checks for all inputs
                // can run at the same time instead of one after another.
                Arbiter.Activate(m_dispatcherQueue, new IterativeTask(() =>
                {
                    return CheckPtzAvailability(ptzCapsList[videoPortIndexForLambda], ptzCheckCompletionPort);
                }));
            }

            // Wait for all PTZ port checks to complete.
            if (videoEncoderCapsList.Count > 0)
            {
                // Join completes after exactly Count posts, one from each CheckPtzAvailability.
                // The guard avoids waiting when there are no encoders and therefore no checks.
                yield return ptzCheckCompletionPort.Join(videoEncoderCapsList.Count, (args) => { });
            }
        }

        /// <summary>
        /// Uses its own ResponseMsg, so a failed PTZ probe only marks that entity as lacking PTZ
        /// and never sets an error on the caller's response.
        /// </summary>
        private IEnumerator<ITask> CheckPtzAvailability(EntityCaps entityCaps, Port<EmptyValue> ptzCheckCompletionPort)
        {
            ResponseMsg responseMsg = new ResponseMsg();
            yield return new IterativeTask(() =>
            {
                return m_sdkUnit.CheckPTZPort((int)entityCaps.Number, responseMsg);
            });

            // The PTZ port parameter is the entity's number. The Ptz flag is true only if the SDK
            // probe of that number succeeded.
            entityCaps.Params.UpdateOrAdd(ParameterType.PtzPort, (int)entityCaps.Number);
            entityCaps.Params.UpdateOrAdd(ParameterType.Ptz, responseMsg.IsOk());
            // The completion is posted whether or not the probe succeeded, so the Join in
            // DoPostGetCapabilitiesSetup counts every check.
            ptzCheckCompletionPort.Post(null);
        }

        public override IEnumerator<ITask> DoSendCommand_Ping(ResponseMsg responseMsg, Command sendCommandParams)
        {
            // Ping reports only the SDK unit's current connection flag; no traffic is sent to the
            // unit.
            if (m_sdkUnit.IsConnected)
            {
                responseMsg.ResponseParams.StatusCode = StatusCode.Success;
            }                
            else
            {
                responseMsg.ResponseParams.StatusCode = StatusCode.IoError;
            }
            yield break;
        }

        public override IEnumerator<ITask> DoSendCommand_GetStreamUri(ResponseMsg responseMsg, Command sendCommandParams)
        {
            // No URI is produced; the command always reports Success.
            responseMsg.ResponseParams.StatusCode = StatusCode.Success;
            yield break;
        }

        public override IEnumerator<ITask> DoSendCommand_StartStream(ResponseMsg responseMsg, Command sendCommandParams)
        {
            IPAddress destinationAddress;
            int destinationPort;
            bool isMulticast;
            // When a parameter is missing or the transport is unknown, the error is already set in
            // responseMsg and the iterator ends without calling the SDK.
            if (GetStreamingParamaters(responseMsg, sendCommandParams.Params, out destinationAddress, out destinationPort, out isMulticast))
            {
                var inputId = CommonGuidHelpers.GetChannelIdFromExGuid(sendCommandParams.EntityGuid);

                yield return new IterativeTask(() =>
                {
                    // For unicast, the destination is the archiver address from the connect
                    // parameters. For multicast, it is the group address taken from the command.
                    return m_sdkUnit.StartVideoInput(inputId, destinationAddress.ToString(), destinationPort, responseMsg);
                });
            }
        }

        public override IEnumerator<ITask> DoSendCommand_StopStream(ResponseMsg responseMsg, Command sendCommandParams)
        {
            // The stop call is not awaited and responseMsg is left untouched, so the command
            // reports whatever status the response already held.
            var inputId = CommonGuidHelpers.GetChannelIdFromExGuid(sendCommandParams.EntityGuid);

            // Stop the input.
            m_sdkUnit.StopVideoInput(inputId);
            yield break;
        }

        public override IEnumerator<ITask> DoSetConfig(ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            // Configuration changes are accepted and ignored; the response is not modified.
            yield break;
        }

        public override IEnumerator<ITask> DoSendCommand_Ptz(ResponseMsg responseMsg, Command sendCommandParams)
        {
            var inputId = CommonGuidHelpers.GetChannelIdFromExGuid(sendCommandParams.EntityGuid);

            yield return new IterativeTask(() =>
            {
                // The raw command type and parameters are passed through unchanged to the SDK,
                // which decides the PTZ action.
                return m_sdkUnit.ControlPtz(inputId, sendCommandParams.CommandType, sendCommandParams.Params, responseMsg);
            });
            
            // return an error if PTZ is not available on this unit
            if (!responseMsg.IsOk())
            {
                // Any failure is replaced by Feature_Not_Available with a message naming 8000 plus
                // the input id; for example, inputId 3 is reported as port 8003.
                responseMsg.ResetToOkStatus();
                responseMsg.SetErrorInfo(StatusCode.Feature_Not_Available, "The PTZ port " + (8000 + inputId).ToString() + " is not configured on the unit");
            }
        }

        public override IEnumerator<ITask> DoSendCommand_GetStreamBitmapHeader(ResponseMsg responseMsg, Command sendCommandParams)
        {
            var inputId = CommonGuidHelpers.GetChannelIdFromExGuid(sendCommandParams.EntityGuid);

            BITMAPINFOHEADER bitmapInfoHeader = new BITMAPINFOHEADER();

            yield return new IterativeTask(() =>
            {
                // The SDK delivers the header through a callback that overwrites the captured
                // local, so the fields read below hold the unit's header only after the task
                // completes successfully.
                return m_sdkUnit.GetBitmapHeader(inputId, (bmih) =>
                {
                    bitmapInfoHeader = bmih;
                }, responseMsg);
            });

            if (responseMsg.IsOk())
            {
                // Eleven header fields are returned, each as the string form of its numeric value.
                var onCommand = (OnCommand)responseMsg.ResponseParams;
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiSize, bitmapInfoHeader.biSize.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiWidth, bitmapInfoHeader.biWidth.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiHeight, bitmapInfoHeader.biHeight.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiPlanes, bitmapInfoHeader.biPlanes.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiBitCount, bitmapInfoHeader.biBitCount.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiCompression, bitmapInfoHeader.biCompression.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiSizeImage, bitmapInfoHeader.biSizeImage.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiXPelsPerMeter, bitmapInfoHeader.biXPelsPerMeter.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiYPelsPerMeter, bitmapInfoHeader.biYPelsPerMeter.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiClrUsed, bitmapInfoHeader.biClrUsed.ToString()));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.StreamBitmapInfoHeaderBiClrImportant, bitmapInfoHeader.biClrImportant.ToString()));
            }
        }
        #region _Privates

        /// <summary>
        /// Query sequences from the unit for given input channel and time span.
        /// </summary>
        /// <param name="inputId">Input channel to query.</param>
        /// <param name="startDateTime">Start of the queried time span.</param>
        /// <param name="endDateTime">End of the queried time span.</param>
        /// <param name="sequences">Collection that will receive the queried sequences.</param>
        /// <param name="responseMsg">Response message tha track success of the operation.</param>
        /// <returns>Cooperative task.</returns>
        private IEnumerator<ITask> QuerySequences(int inputId, DateTime startDateTime, DateTime endDateTime, List<ISequence> sequences, ResponseMsg responseMsg)
        {
            // The SDK call fills the caller's sequences list; this method then turns that list
            // into response parameters.
            yield return new IterativeTask(() =>
            {
                return m_sdkUnit.QuerySequences(inputId, startDateTime, endDateTime, sequences, responseMsg);
            });


            // 
            // build list of sequence into response
            //
            var onCommand = (OnCommand)responseMsg.ResponseParams;
            // The index pairs each start with its end. For example, two sequences give
            // SequenceStart/SequenceEnd at index 0 and index 1.
            int i = 0;
            foreach (var sequence in sequences)
            {
                // Timestamps use a fixed ISO-like pattern with milliseconds, such as
                // 2000-01-02T03:04:05.678.
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.SequenceStart, i, sequence.Start.ToString("yyyy-MM-ddTHH:mm:ss.fff")));
                onCommand.Params.Add(new ParamValuePairResponse(ParameterType.SequenceEnd, i, sequence.End.ToString("yyyy-MM-ddTHH:mm:ss.fff")));
                i++;
                // Success is set only inside the loop, so it is written only when at least one
                // sequence was returned. With none, the status stays as the SDK call left it.
                onCommand.StatusCode = StatusCode.Success;
            }   
        }

        /// <summary>
        /// Get streaming parameters (transport type, port, etc.) from parameters
        /// received in a message.
        /// </summary>
        /// <param name="params">Parameters received in the message.</param>
        /// <param name="destinationAddress">IP Address of the recipient (multicast address or
        /// unicast IP).</param>
        /// <param name="destinationPort">PPort number.</param>
        /// <param name="isMulticast">Specify whether destination address is multicast.</param>
        /// <returns>
        /// Whether the required parameters has been properly found in the message.
        /// </returns>
        /// <remarks>
        /// The responseMsg is where the error-reply will be saved when parameters
        /// can not be found.
        /// </remarks>
        private bool GetStreamingParamaters(ResponseMsg responseMsg, ParamValuePairContainer @params, out IPAddress destinationAddress, out int destinationPort, out bool isMulticast)
        {
            // The outputs are set to neutral values first because out parameters must be assigned
            // on every return path, including the early error returns.
            destinationAddress  = IPAddress.None;
            destinationPort     = 0;
            isMulticast         = false;

            ParamValuePair param;
            if (!@params.TryGetValue(ParameterType.VideoFlowType, out param))
            {
                this.SetResponseError(responseMsg, "Command should contain connection type.");
                return false;
            }

            string transport = param.Value.Trim();
            if (string.IsNullOrEmpty(transport))
            {
                this.SetResponseError(responseMsg, "Command should contain connection type.");
                return false;
            }

            // Transport names are compared without regard to case, so "UNICAST_UDP" and
            // "unicast_udp" both match.
            if (string.Compare("unicast_udp", transport, true) == 0)
            {
                if (!@params.TryGetValue(ParameterType.Port, out param))
                {
                    this.SetResponseError(responseMsg, "Command should contain a unicast port value.");
                    return false;
                }

                // Unicast sends to the archiver's address. Only the port comes from the command,
                // and isMulticast stays false.
                destinationPort     = Convert.ToInt32(param.Value);
                destinationAddress  = IPAddress.Parse(m_connectParams.ArchiverIPv4);
            }
            else if (string.Compare("multicast_udp", transport, true) == 0)
            {
                // For multicast, the port is read before the address, so a command missing both
                // reports the missing port.
                if (!@params.TryGetValue(ParameterType.MulticastRtpPort, out param))
                {
                    this.SetResponseError(responseMsg, "Command should contain a multicast port value.");
                    return false;
                }

                destinationPort = Convert.ToInt32(param.Value);

                if (!@params.TryGetValue(ParameterType.MulticastIpv4Address, out param))
                {
                    this.SetResponseError(responseMsg, "Command should contain a multicast IP address value.");
                    return false;
                }

                // isMulticast is set only after both multicast values have been found.
                isMulticast         = true;
                destinationAddress  = IPAddress.Parse(param.Value);
            }
            else
            {
                this.SetResponseError(responseMsg, string.Format("Unsupported transport type <{0}>.", transport));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set the error status and message in response to message.
        /// </summary>
        /// <param name="responseMsg">Response message to fill.</param>
        /// <param name="errorMessage">Describe error encountered.</param>
        private void SetResponseError(ResponseMsg responseMsg, string errorMessage)
        {
            // Every parameter error in this class is reported as InvalidParameters with the given
            // text.
            responseMsg.SetErrorInfo(StatusCode.InvalidParameters, errorMessage);
        }

        /// <summary>
        /// show debug information
        /// </summary>
        /// <param name="message">message to show</param>

        private void OnDebugInfo(string message)
        {
            // Events that arrive after disposal are dropped, since the unit GUID and tracing may
            // no longer be usable.
            if (m_isDisposed)
                return;

            // An exception from tracing is rethrown only if the unit was not disposed while
            // tracing, so a dispose racing with a debug event does not raise.
            try
            {
                DebugTrace.Info("VisioWave", UnitGuid, message);
            }
            catch (System.Exception ex)
            {
                if (!m_isDisposed)
                    throw ex;
            }
        }

        private void OnDebugWarning(string message)
        {
            // Uses the same disposal guard as OnDebugInfo, at warning level.
            if (m_isDisposed)
                return;

            try
            {
                DebugTrace.Warning("VisioWave", UnitGuid, message);
            }
            catch (System.Exception ex)
            {
                if (!m_isDisposed)
                    throw ex;
            }
        }

        /// <summary>
        /// show debug error
        /// </summary>
        /// <param name="message">error to show</param>

        private void OnDebugError(string message)
        {
            // Uses the same disposal guard as OnDebugInfo, at error level.
            if (m_isDisposed)
                return;

            try
            {
                DebugTrace.Error("VisioWave", UnitGuid, message);
            }
            catch (System.Exception ex)
            {
                if (!m_isDisposed)
                    throw ex;
            }
        }
        #endregion

        #region Playback

        /// <summary>
        /// Start playback for a given sequence.
        /// </summary>
        /// <param name="responseMsg">Contain the result of the operation.</param>
        /// <param name="sendCommandParams"> Information to send command.</param>
        /// <returns>A cooperative task that performs the playback command.</returns>
        public override IEnumerator<ITask> DoSendCommand_UnitPlayback(ResponseMsg responseMsg, Command sendCommandParams)
        {
            var inputId = CommonGuidHelpers.GetChannelIdFromExGuid(sendCommandParams.EntityGuid);

            // Validate if the start and end ticks are present in sendCommandParams
            DateTime startDateTime = DateTime.MinValue;
            // A missing or empty date leaves the range open at that end, from DateTime.MinValue to
            // DateTime.MaxValue.
            DateTime endDateTime = DateTime.MaxValue;

            ParamValuePair startDateParam;
            // A non-empty value is parsed with DateTime.Parse under the current culture's rules.
            if (sendCommandParams.Params.TryGetValue(ParameterType.StartDate, out startDateParam) && startDateParam.Value != string.Empty)
            {
                //fill start date
                startDateTime = DateTime.Parse(startDateParam.Value);
            }

            ParamValuePair endDateParam;
            if (sendCommandParams.Params.TryGetValue(ParameterType.EndDate, out endDateParam) && endDateParam.Value != string.Empty)
            {
                endDateTime = DateTime.Parse(endDateParam.Value);
            }

            switch (sendCommandParams.CommandType)
            {
                // PreloadVideo and RewindVideo leave the switch and go on to open a playback
                // sequence below.
                case CommandType.PreloadVideo:
                    break; // case PreloadVideo
                case CommandType.RewindVideo:
                        break; // case RewindVideo
                // PlayVideo and GetSequences only list the sequences in the range and end the
                // command; they never open a playback controller.
                case CommandType.PlayVideo:
                case CommandType.GetSequences:
                    #region playvideo or GetSequences
                    {
                        var sequences = new List<ISequence>();

                        yield return new IterativeTask(() =>
                        {
                            return QuerySequences(inputId, startDateTime, endDateTime, sequences, responseMsg);
                        });
                        yield break; // case Play video or Get sequences
                    }
                    #endregion
                // Any other command type ends without changing the response.
                default:
                    yield break;
            };

            {
                // A new controller is created per command, and its debug events are forwarded to
                // this unit's trace handlers for the duration of the command.
                PlaybackController playback = new PlaybackController(m_dispatcherQueue);
                playback.onDebugInfoEvent += this.OnDebugInfo;
                playback.onDebugWarningEvent += this.OnDebugWarning;
                playback.onDebugErrorEvent += this.OnDebugError;

                yield return new IterativeTask(() =>
                {
                    // The sequence is opened at the start date only. The end date is used only by
                    // the sequence query that follows.
                    return m_sdkUnit.OpenSequence(inputId, startDateTime, playback, responseMsg);
                });

                // Validate if there are sequences in between start date & end date
                var sequences = new List<ISequence>();

                // Both this query and OpenSequence write to the same responseMsg, so the query's
                // result is what the caller receives last.
                yield return new IterativeTask(() =>
                {
                    return QuerySequences(inputId, startDateTime, endDateTime, sequences, responseMsg);
                });

                // The handlers are detached so the controller keeps no references to this unit
                // once the command ends.
                playback.onDebugInfoEvent -= this.OnDebugInfo;
                playback.onDebugWarningEvent -= this.OnDebugWarning;
                playback.onDebugErrorEvent -= this.OnDebugError;
            }
        }
        #endregion
    }
}
