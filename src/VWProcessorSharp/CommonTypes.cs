/*
 * Data classes that Newtonsoft.Json reads and writes for storyboard, canvas, window and event
 * messages. STORYBOARD, CANVAS and WINDOWS each pair an id with a value object stored under the
 * JSON key value, while WS_EVENT wraps a category, an event name and a WS_DATA payload. Every
 * property is a plain get and set over a private field, with no checks.
 */
using Debug = Janus.Debug.Manager;
using Newtonsoft.Json;

namespace VWProcessorSharp
{
    public class STORYBOARD
    {
        private string _id;
        private STORYBOARD_VALUE _value;

        public string id { get { return _id; } set { _id = value; } }
        /// <summary>
        /// JsonProperty maps the JSON key value onto sb_value both when reading and writing;
        /// without it the key written would be sb_value.
        /// </summary>
        [JsonProperty("value")]
        public STORYBOARD_VALUE sb_value { get { return _value; } set { _value = value; } }
    }

    /// <summary>
    /// Its properties carry no attributes, so their JSON keys are Name and Canvas, the latter
    /// backed by the canvas name field.
    /// </summary>
    public class STORYBOARD_VALUE 
    {
        private string _name;
        private string _canvasName;

        public string Name { get { return _name; } set { _name = value; } }
        public string Canvas { get { return _canvasName; } set { _canvasName = value; } }
    }

    public class WS_EVENT
    {
        private string _category;
        private string _wsEvent; // "event" is a keyword in C#
        private WS_DATA _data;

        public string category { get { return _category; } set { _category = value; } }
        /// <summary>
        /// The attribute makes the JSON key event, so messages using that key fill this property
        /// and serialized events carry it back.
        /// </summary>
        [JsonProperty("event")]
        public string ws_event { get { return _wsEvent; } set { _wsEvent = value; } }
        /// <summary>
        /// A message without a data key leaves this null, so readers must check it before using the
        /// fields inside.
        /// </summary>
        public WS_DATA data { get { return _data; } set { _data = value; } }
    }

    public class WS_DATA
    {
        private string _canvasName;
        private string _windowName;
        private string _propertyName;
        private string _value;
        private string _input;
        private string _stbd;

        /// <summary>
        /// These lowercase names are the JSON keys as written on output.
        /// </summary>
        public string canvas { get { return _canvasName; } set { _canvasName = value; } }
        public string window { get { return _windowName; } set { _windowName = value; } }
        public string propertyName { get { return _propertyName; } set { _propertyName = value; } }
        public string value { get { return _value; } set { _value = value; } }
        public string input { get { return _input; } set { _input = value; } }
        public string stbd { get { return _stbd; } set { _stbd = value; } }
    }

    public class CANVAS
    {
        private string _id;
        private CANVAS_VALUE _value;

        public string id { get { return _id; } set { _id = value; } }
        [JsonProperty("value")]
        public CANVAS_VALUE c_value { get { return _value; } set { _value = value; } }
    }

    public class CANVAS_VALUE
    {
        private string _fullName;
        private string _status;
        private string _alias;
        private string _windowList;
        private string _layoutList;
        private string _stbdCurrent;
        private string _audioMode;
        private string _audioSource;
        private string _audioFollowWindow;
        /// <summary>
        /// Unlike the other fields these are value types, so a missing key leaves volume 0 and mute
        /// false rather than null.
        /// </summary>
        private int _audioVolume;
        private bool _audioMute;

        /// <summary>
        /// When reading, Newtonsoft.Json matches keys to these PascalCase names without regard to
        /// case, so fullName or FullName both fill FullName; output uses the names as written.
        /// </summary>
        public string FullName { get { return _fullName; } set { _fullName = value; } }
        public string Status { get { return _status; } set { _status = value; } }
        public string Alias { get { return _alias; } set { _alias = value; } }
        public string WindowList { get { return _windowList; } set { _windowList = value; } }
        public string LayoutList { get { return _layoutList; } set { _layoutList = value; } }
        public string StbdCurrent { get { return _stbdCurrent; } set { _stbdCurrent = value; } }
        public string AudioMode { get { return _audioMode; } set { _audioMode = value; } }
        public string AudioSource { get { return _audioSource; } set { _audioSource = value; } }
        public string AudioFollowWindow { get { return _audioFollowWindow; } set { _audioFollowWindow = value; } }
        public int AudioVolume { get { return _audioVolume; } set { _audioVolume = value; } }
        public bool AudioMute { get { return _audioMute; } set { _audioMute = value; } }
    }

    public class WINDOWS
    {
        private string _id;
        private WINDOW_VALUE _value;

        public string id { get { return _id; } set { _id = value; } }
        /// <summary>
        /// Same value-key mapping as STORYBOARD and CANVAS, for the window record.
        /// </summary>
        [JsonProperty("value")]
        public WINDOW_VALUE w_value { get { return _value; } set { _value = value; } }
    }

    public class WINDOW_VALUE 
    {
        private string _fullName;
        private string _status;
        private string _alias;
        private string _input;
        private string _canvas;

        public string FullName { get { return _fullName; } set { _fullName = value; } }
        public string Status { get { return _status; } set { _status = value; } }
        public string Alias { get { return _alias; } set { _alias = value; } }
        public string Input { get { return _input; } set { _input = value; } }
        public string Canvas { get { return _canvas; } set { _canvas = value; } }
    }
}
