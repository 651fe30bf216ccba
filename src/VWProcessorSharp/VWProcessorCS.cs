/*
 * Drives a networked video-wall processor through its REST API over HTTP or HTTPS and a websocket
 * event feed, and reports its state to the host program through callback delegates keyed by the
 * join enums. InitializeConnections must run first: it stores the address and SSL flag, builds the
 * HTTP and websocket message handlers, publishes default preset names, and creates the timers,
 * including a delay timer whose firing queues the first poll of windows and canvases. HTTP replies
 * are dispatched by the tag of the sent item in OnCompleteHttpMessageReceived, and websocket
 * events by category in OnCompleteWsMessageReceived. Both paths end in processCanvasUpdate or
 * processWindowUpdate, which fire feedback callbacks and update cached per-canvas volume and mute
 * arrays. A volume command raises a throttle flag for a while, and volumes that arrive during that
 * time are held as targets and applied only when a second timer fires.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Janus.Comms;
using Janus.Debug;
using Janus.MessageHandler;
using Janus.StandardTypes;
using Janus.Timer;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VWProcessorSharp
{
    /// <summary>
    /// Holds per-canvas volume and mute caches and the shared throttle flag, so all calls are
    /// expected on one instance that the host keeps for the life of the connection.
    /// </summary>
    public class VWProcessorCS
    {

        /// <summary>
        /// MIN and MAX bound every volume sent by setCanvasVolume, and INCREMENT is the step that
        /// setCanvasVolumeStep adds or subtracts.
        /// </summary>
        public enum Volumes
        {
            MIN = 0,
            MAX = 100,
            INCREMENT = 2,
            OFFSET = 0
        }

        /// <summary>
        /// Passed as the first argument of AnalogOutArrayCallbackFn to choose which per-canvas
        /// analog array gets the value: the volume level or the selected storyboard number.
        /// </summary>
        public enum AnalogOutArray
		{ 
    		volume = 1,
    		PresetSelected = 2
		}

        public enum AnalogArrayJoin
		{
    		SetVideoAudioModeFb = 1
		}
            
		/// <summary>
		/// Selects the per-canvas mute array in DigitalOutArrayCallbackFn calls made by
		/// updateMuteFb.
		/// </summary>
		public enum DigitalOutputArrayJoin
		{ 
    		isMute = 1,
		}

        /// <summary>
        /// IsOk is driven to 1 on a websocket connect and to 0 on a disconnect by SendConnStatus.
        /// </summary>
        public enum DigitalOutputJoin
		{ 
    		IsOk = 1
		}

        /// <summary>
        /// CurrentStatus receives the text "CONNECTED" or "DISCONNECTED".
        /// </summary>
        public enum SerialJoin
		{ 
    		CurrentStatus = 1}

        /// <summary>
        /// PresetName is indexed by storyboard number and WindowSource is indexed by window number.
        /// </summary>
        public enum SerialArrayJoin
		{ 
    		PresetName = 1,
    		WindowSource = 2,
		}

        /// <summary>
        /// Returns the name of the debug printer created in the constructor.
        /// </summary>
        public string DebugSystem
        {
            get
            {
                return _debug.Name;
            }
        }

            public delegate void Analog_TwoIntParamDelegate
            (uint value, uint value2);
            Analog_TwoIntParamDelegate _analogOutCallback ;
          	public Analog_TwoIntParamDelegate AnalogOutCallbackFn
            {
                get { return _analogOutCallback; }
                set { _analogOutCallback = value; }
            }

            /// <summary>
            /// Called as (join, index, value); for example updateVolumeFb passes (volume join,
            /// canvas, level).
            /// </summary>
            public delegate void AnalogArrayParamDelegate
            (uint value, uint value2, uint value3);
            AnalogArrayParamDelegate _analogOutArrayCallback ;
          	public AnalogArrayParamDelegate AnalogOutArrayCallbackFn
            {
                get { return _analogOutArrayCallback; }
                set { _analogOutArrayCallback = value; }
            }

            /// <summary>
            /// Called as (join, state) by SendConnStatus only.
            /// </summary>
            public delegate void Digital_TwoIntParamDelegate
            (uint value, uint value2);
            Digital_TwoIntParamDelegate _digitalOutCallback ;
          	public Digital_TwoIntParamDelegate DigitalOutCallbackFn
            {
                get { return _digitalOutCallback; }
                set { _digitalOutCallback = value; }
            }

            /// <summary>
            /// Called as (join, canvas, state) for mute feedback; it is invoked without a null
            /// check, so the host assigns it before any mute traffic.
            /// </summary>
            public delegate void DigitalArrayParamDelegate
            (uint value, uint value2, uint value3);
            DigitalArrayParamDelegate _digitalOutArrayCallback ;
          	public DigitalArrayParamDelegate DigitalOutArrayCallbackFn
            {
                get { return _digitalOutArrayCallback; }
                set { _digitalOutArrayCallback = value; }
            }

            /// <summary>
            /// Called as (join, text); SendConnStatus checks this one for null and sends nothing at
            /// all when it is unset.
            /// </summary>
            public delegate void StringParamDelegate
            (uint value, SimplSharpString str);
            StringParamDelegate _strOutCallback ;
          	public StringParamDelegate StrOutCallbackFn
            {
                get { return _strOutCallback; }
                set { _strOutCallback = value; }
            }

            /// <summary>
            /// Called as (join, index, text) with no null check, and defaultStoryBoardNames calls
            /// it during InitializeConnections, so it must be assigned before that call.
            /// </summary>
            public delegate void StringArrayParamDelegate
            (uint value, uint value2, SimplSharpString str);
            StringArrayParamDelegate _strOutArrayCallback ;
          	public StringArrayParamDelegate StrOutArrayCallbackFn
            {
                get { return _strOutArrayCallback; }
                set { _strOutArrayCallback = value; }
            }

        // Debug
        Printer _debug;

        // Communications to/from processor
        VWProcessorMsgHandlerHttps _msgHandlerHttps;
        /// <summary>
        /// Both handlers are first built in the constructor and are replaced with fresh instances
        /// when connections are created, so the state-change subscriptions exist only on the
        /// replacements.
        /// </summary>
        VWProcessorMsgHandlerWebsocket _msgHandlerWebsocket;

        /// <summary>
        /// Reports whether one step in the given direction stays within [min, max]. Any action
        /// other than "UP" is treated as down. For example, current 99 with increment 2 and max 100
        /// gives 101 &gt; 100, so it returns false.
        /// </summary>
        public bool valueCheck(string action, double current, int max, int min, int increment)
        {

            if (action == "UP")
            {
                if (current + increment <= max)
                {
                    return true;
                }
            }
            else
            {
                if (current - increment >= min)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Integer form of the step check, written with negated comparisons but with the same
        /// inclusive limits. setCanvasVolumeStep uses this overload because canvasVolume holds
        /// ints.
        /// </summary>
        public bool valueCheck(string action, int current, int max, int min, int increment)
        {

            if (action == "UP")
            {
                if (!(current + increment > max))
                {
                    return true;
                }
            }
            else
            {
                if (!(current - increment < min))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Inclusive range test; a value equal to min or max passes.
        /// </summary>
        public bool valueCheck(double value, int max, int min)
        {
            if (value <= max && value >= min)
            {
                return true;
            }
            else return false;
        }
        /// <summary>
        /// Overload chosen by setCanvasVolume: a ushort volume converts to int in preference to
        /// double.
        /// </summary>
        public bool valueCheck(int value, int max, int min)
        {
            if (value <= max && value >= min)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Creates the printer and placeholder handlers so the handler fields are not null before
        /// InitializeConnections replaces them.
        /// </summary>
        public VWProcessorCS()
        {
            _debug = Janus.Debug.Manager.CreatePrinter(this);

            _msgHandlerHttps = new VWProcessorMsgHandlerHttps(this);
            _msgHandlerWebsocket = new VWProcessorMsgHandlerWebsocket(this);
        }
      
        /// <summary>
        /// Splits on single spaces. Only when the first word contains "debug", in any case, is the
        /// whole argument array passed to the debug manager, and the confirmation is printed
        /// whatever the remaining arguments are. An empty command yields [""], which matches
        /// nothing.
        /// </summary>
        public void ConsoleCommand(string cmd)
        {
            string[] args = cmd.Split(' ');

            if (args[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Manager.ConsoleCommand(args);

                _debug.PrintLine("Debugging has been enabled");
            }
        }
      
        /// <summary>
        /// A secure value of 1 selects HTTPSClient, and any other value selects HTTPClient. The
        /// address is only checked here; each request later carries it in its own URL built from
        /// _ipAddress.
        /// </summary>
        public void CreateHttpConnection(ushort secure, string Ip_Address, string username, string password)
        {
            if (!validateIPv4Address(Ip_Address))
            {
                _debug.PrintLine("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }
            
            CrestronConsole.PrintLine("CreateHttpConnection,  " + Ip_Address + " Secure :: " + secure);

            if (secure == 1)
            {
                CrestronConsole.PrintLine("CreateHttpConnection - Creating HTTPS Connection");

                HTTPSClient _commsObject = new HTTPSClient();
                _commsObject.Initialise(username, password);

                // A new handler is built for every call so that its state event is wired to
                // httpConnectionStateChanged. Initialize must come before OpenComms.
                _msgHandlerHttps = new VWProcessorMsgHandlerHttps(this);
                _msgHandlerHttps.onConnectStateChanged += httpConnectionStateChanged;

                _msgHandlerHttps.Initialize(_commsObject);
                _msgHandlerHttps.OpenComms();
            }
            else
            {   
                CrestronConsole.PrintLine("CreateHttpConnection - Creating HTTP Connection");

                HTTPClient commsObject = new HTTPClient();
                commsObject.Initialise(username, password);

                _msgHandlerHttps = new VWProcessorMsgHandlerHttps(this);
                _msgHandlerHttps.onConnectStateChanged += httpConnectionStateChanged;

                _msgHandlerHttps.Initialize(commsObject);
                _msgHandlerHttps.OpenComms();
            }
        }

        /// <summary>
        /// Opens the event feed on port 443 with SSL when secure is 1, and on port 80 otherwise, at
        /// the _wsURL path.
        /// </summary>
        public void CreateWebsocketConnection(ushort secure, string Ip_Address, string username, string password)
        {
            if (!validateIPv4Address(Ip_Address))
            {
                _debug.PrintLine("CreateTCPConnection, Bad address passed as argument - " + Ip_Address);
                return;
            }
                        
            CrestronConsole.PrintLine("CreateTCPConnection,  " + Ip_Address);

            WebSocket _commsObject = new WebSocket();

            if (secure == 1)
            {
                _commsObject.SSL = true;
                _commsObject.Initialise(Ip_Address, 443, Socket.DEFAULT_BUFFERSIZE, _wsURL);
            }
            else
            {
                _commsObject.SSL = false;
                _commsObject.Initialise(Ip_Address, 80, Socket.DEFAULT_BUFFERSIZE, _wsURL);
            }

            _msgHandlerWebsocket = new VWProcessorMsgHandlerWebsocket(this);
            _msgHandlerWebsocket.onConnectStateChanged += wsConnectionStateChanged;

            _msgHandlerWebsocket.Initialize(_commsObject);
            _msgHandlerWebsocket.OpenComms();

            // Queues the subscription immediately; wsConnectionStateChanged queues it again each
            // time the link becomes operational.
            wsMessageSendHeartbeat();
        }

        bool validateIPv4Address(string address)
        {
            Regex r = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");
            Match m = r.Match(address);

            return m.Success;
        }

        string _ipAddress;
        bool ssl; 

        /// <summary>
        /// MaxPresets is stored before defaultStoryBoardNames runs, so the number of placeholder
        /// names matches it. A secure value of 1 sets ssl, and any other value means plain
        /// transport. The target and throttle timers are created here and started only by the
        /// _restart methods, so volume commands depend on this method having run.
        /// </summary>
        public void InitializeConnections(int secure, string Ip_Address, string UserName, string Password, int MaxPresets)
        {

            _debug.PrintLine("InitializeConnections - secure : " + secure);
            _debug.PrintLine("InitializeConnections - Ip_Address : " + Ip_Address);
            _debug.PrintLine("InitializeConnections - UserName : " + UserName);
            _debug.PrintLine("InitializeConnections - Password : ********");
            _ipAddress = Ip_Address;
            MAX_PRESETS = MaxPresets;

            if (secure == 1)
            {
                ssl = true;
            }
            else
            {
                ssl = false;
            }

            CreateHttpConnection((ushort)secure, Ip_Address, UserName, Password);
            CreateWebsocketConnection((ushort)secure, Ip_Address, UserName, Password);
            defaultStoryBoardNames();

            delayStartTimer = new AsyncTimer("delayStart");
            delayStartTimer.Callback = _onDelayStartTimer;
            delayStartTimer.CreateTimer(5000);

            targetVolumeTimer = new AsyncTimer("targertVolTimer");
            targetVolumeTimer.Callback = _onTargetVolumeTimer;

            throttleVolumeTimer = new AsyncTimer("throttleVolumeTimer");
            throttleVolumeTimer.Callback = _onThrottleVolumeTimer;
        }

        /// <summary>
        /// Base paths appended after the host: the REST prefix for HTTP requests and the event path
        /// for the websocket.
        /// </summary>
        string _apiURL = "/api/v1/";
        string _wsURL = "/ws/v1/";

        /// <summary>
        /// Sent with PUT and POST bodies and with paddingGet; single-storyboard GETs use
        /// _getHeaders, and the list polls set no headers.
        /// </summary>
        private Dictionary<string, string> _headers = new Dictionary<string, string>
        {
            {"Connection","Keep-Alive" },
            {"Content-Type","application/json" },
            {"Transfer-Encoding","identity" },
            {"KeepAlive","true" }
        };

        Dictionary<string, string> _getHeaders = new Dictionary<string, string>
        {
            {"Connection","Keep-Alive" },
            {"KeepAlive","true" }
        };

        SimplSharpString _strMessage = "";
        /// <summary>
        /// Starts as null, so an initial non-operational state reports nothing while the first
        /// operational state reports CONNECTED. After that, only real transitions are reported.
        /// </summary>
        bool? _connected;

        /// <summary>
        /// Tags identify the request kind when a reply returns. The SET_* tags and PADDING_GET have
        /// no branch in OnCompleteHttpMessageReceived, so those replies are only logged.
        /// </summary>
        string GET_STORY_BOARDS = "GET_STORY_BOARDS";
        string GET_STORY_BOARD = "GET_STORY_BOARD";
        string SET_STORY_BOARD = "SET_STORY_BOARD";
        string SET_WINDOW = "SET_WINDOW";
        string GET_CANVASES = "GET_CANVASES";
        string GET_WINDOWS = "GET_WINDOWS";
        string PADDING_GET = "PADDING_GET";

        /// <summary>
        /// Defaults to 10 until InitializeConnections sets it. It is the count of placeholder names
        /// and of storyboards requested by getAllStoryboards.
        /// </summary>
        int MAX_PRESETS = 10;

        /// <summary>
        /// These arrays are indexed directly by canvas number. processCanvasUpdate accepts ids 0–4,
        /// and the target timer scans 1–4. A target of 0 counts as nothing pending, and entries are
        /// not cleared after being applied, so each later firing applies the last target again.
        /// </summary>
        int[] canvasVolume = new int[5];
        int[] canvasTargetVolume = new int[5];
        bool[] canvasMute = new bool[5];
        /// <summary>
        /// True from a volume command until the throttle timer fires; while set, incoming volumes
        /// are held rather than shown.
        /// </summary>
        bool throttleVolume = false;

        AsyncTimer delayStartTimer;
        AsyncTimer targetVolumeTimer;
        AsyncTimer throttleVolumeTimer;

        /// <summary>
        /// Stops and recreates the timer, so each new held value pushes the apply time back by a
        /// full 3000 period, and only the last of a burst is applied.
        /// </summary>
        void _restartTargetVolumeTimer()
        {
            targetVolumeTimer.Stop();
            targetVolumeTimer.CreateTimer(3000);
        }

        /// <summary>
        /// Sets the flag before restarting, so a run of step commands keeps the throttle open until
        /// 5000 after the last one.
        /// </summary>
        void _restartThrottleVolumeTimer()
        {
            throttleVolume = true;
            throttleVolumeTimer.Stop();
            throttleVolumeTimer.CreateTimer(5000);
        }

        /// <summary>
        /// Fires once after the startup delay to queue the first window and canvas poll.
        /// </summary>
        void _onDelayStartTimer(AsyncTimer firedBy)
        {
            MessageSendHeartbeat();
        }

        /// <summary>
        /// Applies held targets to feedback and to the cache for canvases 1–4; canvas 0 is never
        /// scanned.
        /// </summary>
        void _onTargetVolumeTimer(AsyncTimer firedBy)
        {
            for (int i = 1; i <= 4; i++)
            {
                if (canvasTargetVolume[i] > 0)
                {
                    updateVolumeFb((ushort)i, (ushort)canvasTargetVolume[i]);
                    canvasVolume[i] = canvasTargetVolume[i];
                }
            }
        }

        /// <summary>
        /// Ends the throttle, so later device volumes go straight to feedback.
        /// </summary>
        void _onThrottleVolumeTimer(AsyncTimer firedBy)
        {
            throttleVolume = false;
        }

        /// <summary>
        /// When the link becomes operational for the first time or after a drop, this reports
        /// CONNECTED, subscribes again and polls, so state is refreshed after a reconnect. Any
        /// other state counts as disconnected.
        /// </summary>
        void wsConnectionStateChanged(int newState, int oldState)
        {
            if (newState == Janus.MessageHandler.MessageHandler.OPERATIONAL)
            {
                _debug.PrintLine("CONNECTED");
                if (_connected != true)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                    wsMessageSendHeartbeat();
                    MessageSendHeartbeat();
                }
            }
            else
            {
                _debug.PrintLine("DISCONNECTED");
                if (_connected == true)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }

        }

        /// <summary>
        /// Only logs the HTTP state; connection status reaches the host solely through the
        /// websocket path.
        /// </summary>
        void httpConnectionStateChanged(int newState, int oldState)
        {
            if (newState == (int)ConnectStates.CONNECTED)
            {
                _debug.PrintLine("CONNECTED");
            }
            else
            {
                _debug.PrintLine("DISCONNECTED");
            }
        }

        /// <summary>
        /// When StrOutCallbackFn is unset, neither the text nor IsOk is sent. Otherwise IsOk is 1
        /// only for the exact string "CONNECTED".
        /// </summary>
        void SendConnStatus(string connStatus, ushort connState)
        {
            if (null != StrOutCallbackFn)
            {
                StrOutCallbackFn((uint)SerialJoin.CurrentStatus, connStatus);

                if (connStatus == "CONNECTED")
                {
                    DigitalOutCallbackFn((uint)DigitalOutputJoin.IsOk, 1);
                }
                else
                {
                    DigitalOutCallbackFn((uint)DigitalOutputJoin.IsOk, 0);
                }
            }
        }

        /// <summary>
        /// Queued as expecting no response; events from the device arrive separately through
        /// OnCompleteWsMessageReceived.
        /// </summary>
        void sendToWsQueue(string cmd, string tag)
        {
            _debug.PrintLine("sendtoQueue " + cmd);
            _msgHandlerWebsocket.AddMessage(new MessageItem(cmd, tag, 10000, Janus.MessageHandler.MessageHandler.EXPECT_NO_RESPONSE));
        }

        /// <summary>
        /// Queues the window poll before the canvas poll; their replies are handled by the
        /// GET_WINDOWS and GET_CANVASES branches.
        /// </summary>
        internal void MessageSendHeartbeat()
        {
            getWindows();
            getCanvases();
        }

        /// <summary>
        /// Subscribes to the CANVAS and WINDOW categories in one array, matching the two cases
        /// switched on in OnCompleteWsMessageReceived.
        /// </summary>
        internal void wsMessageSendHeartbeat()
        {
            sendToWsQueue("[{\"subscribe\":{\"category\":\"CANVAS\"}},{\"subscribe\":{\"category\":\"WINDOW\"}}]","subscribe");
        }

        internal void OnCompleteHttpMessageReceived(MessageItem lastSent, string resp)
        {

            // Each storyboard id, with "Storyboard" removed, becomes the preset index. For
            // example, id "Storyboard3" named "Lobby" sets PresetName[3] to "Lobby". Empty names
            // are skipped, so the placeholder stays in place.
            if (lastSent.Tag == GET_STORY_BOARDS)
            {
                List<STORYBOARD> storyboards = JsonConvert.DeserializeObject<List<STORYBOARD>>(resp);

                foreach (STORYBOARD storyboard in storyboards)
                {
                    if (storyboard.sb_value.Name.Length != 0)
                    {
                        _debug.PrintLine("OnCompleteHttpMessageReceived - StoryBoard Name " + storyboard.sb_value.Name);

                        string newPreset = storyboard.id.Replace("Storyboard", "");
                        StrOutArrayCallbackFn((uint)SerialArrayJoin.PresetName, ushort.Parse(newPreset), storyboard.sb_value.Name);
                    }
                }

            }
            else if (lastSent.Tag == GET_STORY_BOARD)
            {
                // Handles one storyboard per reply, as queued by getStoryBoard or
                // getAllStoryboards, with the same id-to-index mapping.
                STORYBOARD storyboard = JsonConvert.DeserializeObject<STORYBOARD>(resp);

                if (storyboard.sb_value.Name.Length != 0)
                {
                    _debug.PrintLine("OnCompleteHttpMessageReceived - StoryBoard Name " + storyboard.sb_value.Name);

                    string newStoryBoard = storyboard.id.Replace("Storyboard", "");
                    StrOutArrayCallbackFn((uint)SerialArrayJoin.PresetName, ushort.Parse(newStoryBoard), storyboard.sb_value.Name);
                }
            }
            else if (lastSent.Tag == GET_CANVASES)
            {
                // A full canvas list; each entry goes through the polled overload. A null parse
                // result is logged instead of processed.
                List<CANVAS> updates = JsonConvert.DeserializeObject<List<CANVAS>>(resp);

                if (updates != null)
                {
                    foreach (CANVAS update in updates)
                    {
                        processCanvasUpdate(update);
                    }
                }
                else
                {
                    _debug.PrintLine("OnCompleteHttpMessageReceived - Failed JSON Parse :: " + GET_CANVASES);
                }
            }
            else if (lastSent.Tag == GET_WINDOWS)
            {
                List<WINDOWS> updates = JsonConvert.DeserializeObject<List<WINDOWS>>(resp);

                if (updates != null)
                {
                    foreach (WINDOWS update in updates)
                    {
                        processWindowUpdate(update);
                    }
                }
                else
                {
                    _debug.PrintLine("OnCompleteHttpMessageReceived - Failed JSON Parse :: " + GET_WINDOWS);
                }
            }
            else
            {
                // Write commands and the padding request end here because their tags match no
                // branch.
                _debug.PrintLine("OnCompleteHttpMessageReceived - Tage Not Processed :: " + lastSent.Tag);
            }
        }

        /// <summary>
        /// The category selects the event overload of the canvas or window handler; other
        /// categories are only logged.
        /// </summary>
        public void OnCompleteWsMessageReceived(string resp)
        {
            _debug.PrintLine("OnCompleteWsMessageReceived - message : " + resp);

            WS_EVENT data = JsonConvert.DeserializeObject<WS_EVENT>(resp);

            if (data != null)
            {
                switch (data.category)
                {
                    case "CANVAS":
                        processCanvasUpdate(data);
                        break;
                    case "WINDOW":
                        processWindowUpdate(data);
                        break;
                    default:
                        _debug.PrintLine("OnCompleteWsMessageReceived - Not Processing " + data.category);
                        break;
                }
            }
            else
            {
                _debug.PrintLine("OnCompleteWsMessageReceived - Failed JSON Parse");
            }
        }

        /// <summary>
        /// The id comes from "CanvasN". For example, canvas "Canvas2" with property "AudioVolume"
        /// and value "40" shows 40 on canvas 2, or holds 40 as the target while throttled. For
        /// mute, only "On" counts as muted.
        /// </summary>
        void processCanvasUpdate(WS_EVENT canvasUpdate)
        {
            int canvasId = ushort.Parse(canvasUpdate.data.canvas.Replace("Canvas", ""));

            _debug.PrintLine("processCanvasUpdate - canvasId : " + canvasId);
            _debug.PrintLine("processCanvasUpdate - propertyName : " + canvasUpdate.data.propertyName);
            _debug.PrintLine("processCanvasUpdate - value : " + canvasUpdate.data.value);

            // The bounds keep the index inside the five-element cache arrays; ids outside them are
            // ignored silently.
            if (canvasId >= 0 && canvasId < canvasMute.Length)
            {
                if (canvasUpdate.data.propertyName == "AudioMute")
                {
                    canvasMute[canvasId] = (canvasUpdate.data.value == "On");
                    updateMuteFb((ushort)canvasId, canvasMute[canvasId]);

                }
                if (canvasUpdate.data.propertyName == "AudioVolume")
                {
                    if (throttleVolume)
                    {
                        updateTargetVolumeFb((ushort)canvasId, ushort.Parse(canvasUpdate.data.value));
                    }
                    else
                    {
                        updateVolumeFb((ushort)canvasId, ushort.Parse(canvasUpdate.data.value));
                    }
                }
                
                    // Preset feedback is sent on every canvas event, whatever property changed.
                    // "NULL" maps to preset 0, and "StbdN" maps to N.
                    if (canvasUpdate.data.stbd != "NULL")
                    {
                        int newStoryboard = ushort.Parse(canvasUpdate.data.stbd.Replace("Stbd", ""));

                        if (newStoryboard >= 0)
                        {
                            updateCanvasPreset((ushort)canvasId, (ushort)newStoryboard);
                        }
                    }
                    else
                    {
                        updateCanvasPreset((ushort)canvasId, 0);
                    }
                
            }
        }

        /// <summary>
        /// Polled counterpart of the websocket canvas handler; the reply's mute state is reported
        /// and stored.
        /// </summary>
        void processCanvasUpdate(CANVAS canvasUpdate)
        {
            // A polled entry carries every property, so mute, volume and preset are all pushed on
            // each poll, and the volume obeys the same throttle as events do.
            int canvasId = ushort.Parse(canvasUpdate.id.Replace("Canvas", ""));

            if (canvasId >= 0 && canvasId < canvasMute.Length)
            {
                updateMuteFb((ushort)canvasId, canvasUpdate.c_value.AudioMute);

                if (throttleVolume)
                {
                    updateTargetVolumeFb((ushort)canvasId, (ushort)canvasUpdate.c_value.AudioVolume);
                }
                else
                {
                    updateVolumeFb((ushort)canvasId, (ushort)canvasUpdate.c_value.AudioVolume);
                }
                
                if (canvasUpdate.c_value.StbdCurrent != "NULL")
                {
                    int newStoryboard = ushort.Parse(canvasUpdate.c_value.StbdCurrent.Replace("Stbd", ""));

                    if (newStoryboard >= 0)
                    {
                        updateCanvasPreset((ushort)canvasId, (ushort)newStoryboard);
                    }
                }
                else
                {
                    updateCanvasPreset((ushort)canvasId, 0);
                }
            }
        }

        /// <summary>
        /// Only events whose ws_event is "INPUT" change anything. Window 0 is ignored, and dots in
        /// the input become slashes, for example "a.b" becomes "a/b".
        /// </summary>
        void processWindowUpdate(WS_EVENT windowsUpdate)
        {
            ushort windowId = ushort.Parse(windowsUpdate.data.window.Replace("Window", ""));

            if (windowId > 0)
            {
                switch (windowsUpdate.ws_event)
                {
                    case "INPUT":
                        if (windowsUpdate.data.input != null)
                        {
                            updateWindowSource(windowId, windowsUpdate.data.input.Replace(".", "/"));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Polled form of the window handler with the same id parsing and dot-to-slash conversion;
        /// a null Input leaves the window's feedback unchanged.
        /// </summary>
        void processWindowUpdate(WINDOWS windowsUpdate)
        {

            ushort windowId = ushort.Parse(windowsUpdate.id.Replace("Window", ""));

            if (windowId > 0)
            {
                if (windowsUpdate.w_value.Input != null)
                {
                    updateWindowSource(windowId, windowsUpdate.w_value.Input.Replace(".", "/"));
                }
            }
        }

        void updateMuteFb(ushort canvas, bool state)
        {
            ushort st = state ? (ushort)1 : (ushort)0;

            DigitalOutArrayCallbackFn((uint)DigitalOutputArrayJoin.isMute, canvas, st);
            canvasMute[canvas] = state;
        }
        /// <summary>
        /// The raw value goes to the host, but only 1 is cached as muted.
        /// </summary>
        void updateMuteFb(ushort canvas, ushort state)
        {
            DigitalOutArrayCallbackFn((uint)DigitalOutputArrayJoin.isMute, canvas, state);
            canvasMute[canvas] = (state == 1);
        }

        /// <summary>
        /// Sends the level and then caches it; the cache is the base from which setCanvasVolumeStep
        /// steps.
        /// </summary>
        void updateVolumeFb(ushort canvas, ushort volume)
        {
            _debug.PrintLine("updateVolumeFb - canvas :: " + canvas);
            _debug.PrintLine("updateVolumeFb - canvas :: " + volume);
            
            AnalogOutArrayCallbackFn((uint)AnalogOutArray.volume, canvas, volume);

            canvasVolume[canvas] = volume;
            
        }

        /// <summary>
        /// Sends nothing now; the value reaches the host only when the target timer fires.
        /// </summary>
        void updateTargetVolumeFb(ushort canvas, ushort volume)
        {
            canvasTargetVolume[canvas] = volume;
            _restartTargetVolumeTimer();
        }

        void updateWindowSource(ushort window, string source)
        {
			StrOutArrayCallbackFn((uint)SerialArrayJoin.WindowSource, window, source);
        }

        /// <summary>
        /// Preset 0 is sent when the canvas reports no current storyboard.
        /// </summary>
        void updateCanvasPreset(ushort canvas, ushort preset)
        {
			AnalogOutArrayCallbackFn((uint)AnalogOutArray.PresetSelected, canvas, preset);
        }

        /// <summary>
        /// With SSL on, the system-constraints GET is queued ahead of the take; its reply is not
        /// processed.
        /// </summary>
        public void PresetSelect(ushort preset)
        {
            if (ssl)
            {
                paddingGet();
            }

            activateStoryBoard(preset);
        }

        public void SetWindowSource(ushort window, string source)
        {
       
            setWindowSource(window, source);
        }

        #region Public Methods

        /// <summary>
        /// Requests the whole storyboard list without custom headers; replies fan out into
        /// PresetName entries.
        /// </summary>
        public void getStoryBoards() 
        {
            _debug.PrintLine("sendtoQueueGet");

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "GET";
            string httpPrefix = ssl ? "https://" : "http://";
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/storyboards";

            _debug.PrintLine(newMsg.Url);

            _msgHandlerHttps.AddMessage(new MessageItem(newMsg,GET_STORY_BOARDS,BlockTagsType.SINGLE,20000));
        }

        /// <summary>
        /// For example, sb 3 requests ".../routing/storyboards/Storyboard3".
        /// </summary>
        public void getStoryBoard(ushort sb)
        {
            _debug.PrintLine("sendtoQueueGet");

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "GET";
            newMsg.Headers = _getHeaders;
            string httpPrefix = ssl ? "https://" :"http://";
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/storyboards/" + "Storyboard"+sb;
            
            _msgHandlerHttps.AddMessage(new MessageItem(newMsg, GET_STORY_BOARD, BlockTagsType.SINGLE,10000));
        }

        /// <summary>
        /// Queues one request per preset from 1 to MAX_PRESETS, all under the GET_STORY_BOARD tag;
        /// each reply updates its own index.
        /// </summary>
        public void getAllStoryboards()
        {
            for (int i = 1; i <= MAX_PRESETS; i++)
            {
                _debug.PrintLine("sendtoQueueGet");

                HTTPMsg newMsg = new HTTPMsg();
                newMsg.Method = "GET";
                newMsg.Headers = _getHeaders;
                string httpPrefix = ssl ? "https://" :"http://";
                newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/storyboards/" + "Storyboard" + i;

                _msgHandlerHttps.AddMessage(new MessageItem(newMsg, GET_STORY_BOARD, BlockTagsType.NONE, 10000));
            }
        }

        /// <summary>
        /// Publishes "Storyboard N" for 1..MAX_PRESETS; for example, a count of 3 gives "Storyboard
        /// 1" to "Storyboard 3". Real names from the device overwrite these later.
        /// </summary>
        public void defaultStoryBoardNames()
        {
            for (int j = 1; j <= MAX_PRESETS; j++)
            {
                StrOutArrayCallbackFn((uint)SerialArrayJoin.PresetName, (uint)j, "Storyboard " + j);
            }
        }

        /// <summary>
        /// Sends a POST with an empty body to ".../storyboards/stbdN/Take", for example stbd4/Take.
        /// Preset feedback is not set here; it comes back through the canvas updates.
        /// </summary>
        public void activateStoryBoard(ushort storyboard)
        {
            _debug.PrintLine("sendtoQueueGet");

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "POST";
            newMsg.Data = "";
            newMsg.Headers = _headers;
            string httpPrefix = ssl ? "https://" : "http://";
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/storyboards/" + "stbd" + storyboard + "/Take";
           
            _msgHandlerHttps.AddMessage(new MessageItem(newMsg, SET_STORY_BOARD, BlockTagsType.SINGLE,10000));
        }

        public void getWindows()
        {
            _debug.PrintLine("getWindows");

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "GET";
            string httpPrefix = ssl ? "https://" : "http://";
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/windows";

            _debug.PrintLine(newMsg.Url);

            _msgHandlerHttps.AddMessage(new MessageItem(newMsg,GET_WINDOWS, 10000));
        }

        /// <summary>
        /// Builds the JSON body by concatenation, for example {"Input":"x"}, and sends it to
        /// ".../routing/windows/windowN". The tag includes the window number, for example
        /// "SET_WINDOW2".
        /// </summary>
        public void setWindowSource(ushort window, string windowSource)
        {
            _debug.PrintLine("setWindowSource");

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "PUT";
            newMsg.Data = "{\"Input\":\"" + windowSource + "\"}";
            newMsg.Headers = _headers;
            _debug.PrintLine("setWindowSource - " + newMsg.Data);
            string httpPrefix = ssl ? "https://" : "http://";
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/windows/" + "window" + window;
            
            _msgHandlerHttps.AddMessage(new MessageItem(newMsg, SET_WINDOW + window.ToString(), BlockTagsType.SINGLE,10000));
        }

        /// <summary>
        /// Out-of-range values are only logged. Otherwise feedback and the cache update at once,
        /// ahead of the device, and the throttle then opens so device echoes are held back. For
        /// example, canvas 1 at 50 sends {"AudioVolume":50} to ".../canvases/Canvas1".
        /// </summary>
        public void setCanvasVolume(ushort canvas, ushort volume)
        {
            _debug.PrintLine("setCanvasVolume");

            if (valueCheck(volume, (int)Volumes.MAX, (int)Volumes.MIN))
            {
                HTTPMsg newMsg = new HTTPMsg();
                newMsg.Method = "PUT";
                newMsg.Data = "{\"AudioVolume\":" + volume + "}";
                string httpPrefix = ssl ? "https://" : "http://";
                newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/canvases/" + "Canvas" + canvas;
                newMsg.Headers = _headers;

                _debug.PrintLine("setCanvasVolume - " + newMsg.Data);
                _debug.PrintLine("setCanvasVolume - " + newMsg.Url);

                updateVolumeFb(canvas, volume); 

                _msgHandlerHttps.AddMessage(new MessageItem(newMsg, SET_WINDOW + "VOLUME" + canvas.ToString(), BlockTagsType.SINGLE,10000));

                _restartThrottleVolumeTimer();
            }
            else
            {   _debug.PrintLine("setCanvasVolume - Volume Out of range : " + volume);           
            }
        }

        public void getCanvases()
        {
            _debug.PrintLine("getCanvases");

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "GET";
            string httpPrefix = ssl ? "https://" : "http://";
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/canvases";

            _debug.PrintLine(newMsg.Url);

            _msgHandlerHttps.AddMessage(new MessageItem(newMsg,GET_CANVASES, 10000));                     
        }


        /// <summary>
        /// Steps from the cached level. For example, 40 with UP gives 42. If a step would leave the
        /// range, the volume is set to the limit instead: 99 with UP gives 100, and 1 with down
        /// gives 0. Any action other than "UP" steps down.
        /// </summary>
        public void setCanvasVolumeStep(ushort canvas, string action)
        {
            if (valueCheck(action, canvasVolume[canvas], (int)Volumes.MAX, (int)Volumes.MIN, (int)Volumes.INCREMENT))
            {
                if (action == "UP")
                {
                    int newVolume = canvasVolume[canvas] + (int)Volumes.INCREMENT;

                    setCanvasVolume(canvas, (ushort)newVolume);
                }
                else
                {
                    int newVolume = canvasVolume[canvas] - (int)Volumes.INCREMENT;
                    setCanvasVolume(canvas, (ushort)newVolume);
                }
            }
            else
            {
                if (action == "UP")
                {
                    setCanvasVolume(canvas, (ushort)Volumes.MAX);
                }
                else
                {
                    setCanvasVolume(canvas, (ushort)Volumes.MIN);
                }
            }
        }

        /// <summary>
        /// Only a value of 1 sends "true"; any other value sends "false". Feedback is pushed right
        /// after queuing the request, without waiting for the device.
        /// </summary>
        public void setCanvasMute(ushort canvas, ushort mute)
        {
            _debug.PrintLine("setCanvasMute");
            
            string mu = mute == 1 ? "true" : "false";

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "PUT";
            newMsg.Data = "{\"AudioMute\":" + mu + "}";
            newMsg.Headers = _headers;
            string httpPrefix = ssl ? "https://" : "http://";
            _debug.PrintLine("setCanvasMute - " + newMsg.Data);
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "routing/canvases/" + "Canvas" + canvas;

            _msgHandlerHttps.AddMessage(new MessageItem(newMsg, SET_WINDOW + "MUTE" + canvas.ToString(), BlockTagsType.SINGLE,10000));

            updateMuteFb(canvas, mute);     
        }

        /// <summary>
        /// Uses the cached state, which both local commands and device feedback update.
        /// </summary>
        public void setCanvasMuteToggle(ushort canvas)
        {
            if (canvasMute[canvas])
            {
                setCanvasMute(canvas, 0);
            }
            else
            {
                setCanvasMute(canvas, 1);
            }
        }   

        /// <summary>
        /// Queues a GET of "system/constraints" under PADDING_GET, whose reply is only logged.
        /// </summary>
        public void paddingGet()
        {
            _debug.PrintLine("paddingGet");

            HTTPMsg newMsg = new HTTPMsg();
            newMsg.Method = "GET";
            newMsg.Headers = _headers;
            string httpPrefix = ssl ? "https://" : "http://";
            newMsg.Url = httpPrefix + _ipAddress + _apiURL + "system/constraints";

            _msgHandlerHttps.AddMessage(new MessageItem(newMsg, PADDING_GET, BlockTagsType.SINGLE,10000));
        }

        #endregion
    }
}
