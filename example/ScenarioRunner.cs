/*
 * Drives the plug-in from a text script without the game. Boot loads the SpookScope assembly in
 * the order the chosen loader would, builds the scene objects the plug-in looks for and takes a
 * snapshot of every menu setting as text; ResetWorld then sets the starting state. Run hands each
 * line to Execute, which strips comments, splits words and passes them to TryExecute. Each command
 * either changes world state or advances simulated time through RunFrames, which steps EngineHost
 * at a fixed 60 frames a second. Objects that commands create go through Spawn so that a reset can
 * destroy them, and Show prints what the last frame drew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using Zorro.Settings;

namespace SpookScope.Example
{
    /// <summary>
    /// Does the hosts' part: loads the plug-in as BepInEx or the game's own loader does, makes the
    /// local player underground on day 1, then plays scenario commands a frame loop at a time.
    /// </summary>
    public sealed class ScenarioRunner
    {
        /// <summary>
        /// Every simulated frame lasts 1/60 s, so one second of scenario time is 60 calls to
        /// EngineHost.RunFrame.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        private static readonly Vector3 StartPosition = new Vector3(0f, 1.6f, 0f);

        /// <summary>
        /// Every object made through Spawn, so that ResetWorld can destroy it. The player and the
        /// objects Boot creates are not in this list and survive a reset.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Each menu setting's value as text, taken at boot, in the form ValueText writes and
        /// SetSetting reads back.
        /// </summary>
        private readonly Dictionary<Setting, string> _bootSettings = new Dictionary<Setting, string>();
        private Player _player;
        /// <summary>
        /// The camera the local player holds, or null. The drop, record and flip commands need it,
        /// and the camera command refuses a second one.
        /// </summary>
        private VideoCamera _heldCamera;

        /// <summary>
        /// BepInEx: a manager object gets each plug-in component, then the game creates
        /// GameHandler. The game's loader: the game starts first, then the class constructor of
        /// each type marked ContentWarningPlugin runs.
        /// </summary>
        public static ScenarioRunner Boot(string loader)
        {
            Assembly plugin = Assembly.Load("SpookScope");
            if (loader == "vanilla")
            {
                // In this path GameHandler exists before any plug-in code runs. The runtime runs a
                // static constructor at most once, so booting twice in one process does not run it
                // again.
                new GameObject("GameHandler").AddComponent<GameHandler>();
                foreach (Type type in plugin.GetTypes().Where(t => t.IsDefined(typeof(ContentWarningPluginAttribute))))
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
            else
            {
                // Here the plug-in components are added before GameHandler is created, the reverse
                // of the vanilla order.
                var manager = new GameObject("BepInEx_Manager");
                foreach (Type type in plugin.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
                {
                    manager.AddComponent(type);
                }
                new GameObject("GameHandler").AddComponent<GameHandler>();
            }

            new GameObject("PhotonGameLobbyHandler").AddComponent<PhotonGameLobbyHandler>();
            var mainCamera = new GameObject("Main Camera");
            mainCamera.AddComponent<Camera>().fieldOfView = 70f;
            mainCamera.AddComponent<MainCamera>();

            var runner = new ScenarioRunner();
            runner._player = new GameObject("LocalPlayer").AddComponent<Player>();
            // Player.localPlayer is set by hand because crewmates made later are Player components
            // too, and only this one is local.
            Player.localPlayer = runner._player;
            // The snapshot is taken after the plug-in has booted, so it includes any settings the
            // plug-in added to the menu by then, at their values at that moment.
            foreach (Setting setting in GameHandler.Instance.SettingsHandler.GetAllSettings())
            {
                runner._bootSettings[setting] = ValueText(setting);
            }
            // ResetWorld also plays 10 s, so Boot returns with 600 frames already run.
            runner.ResetWorld();
            return runner;
        }

        public void Run(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Execute(line);
            }
        }

        /// <summary>
        /// Plays one command; a bad one prints one line saying so.
        /// </summary>
        public void Execute(string line)
        {
            // Everything from the first '#' on is a comment. A null separator splits on any
            // whitespace, and RemoveEmptyEntries drops runs of it, so "  wait 2  # settle" gives
            // the words wait and 2.
            int hash = line.IndexOf('#');
            string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            // Only a FormatException from int.Parse or Number, for text such as "1,5" or "abc",
            // becomes an error line; any other exception leaves Execute.
            try
            {
                // Only the command word is lowercased. Arguments keep their case, so on and off
                // must be typed in lowercase, while key and setting names match in any case.
                if (!TryExecute(words[0].ToLowerInvariant(), words.Skip(1).ToArray()))
                {
                    Console.WriteLine("error: unknown command or wrong arguments: " + line.Trim());
                }
            }
            catch (FormatException)
            {
                Console.WriteLine("error: bad number in: " + line.Trim());
            }
        }

        /// <summary>
        /// Clears what scenarios made and puts the player, the room, input and the settings menu
        /// back as at the start, then lets 10 s pass so toasts and comments run out. For a host
        /// that plays several scenarios in one process.
        /// </summary>
        public void ResetWorld()
        {
            // Destroy is passed as a method group to each spawned object. The list is then cleared
            // so that a later reset does not destroy the same objects again.
            _spawned.ForEach(UnityEngine.Object.Destroy);
            _spawned.Clear();
            _heldCamera = null;
            _player.transform.SetPositionAndRotation(StartPosition, Quaternion.identity);
            PhotonGameLobbyHandler.IsSurface = false;
            SurfaceNetworkHandler.RoomStats = null;
            GameAPI.CurrentDay = 1;
            GlobalInputHandler.IsTyping = false;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            // Restores each boot value through SetSetting. A value ValueText printed as "?" cannot
            // be parsed back, so that setting is left as it is and the false result is ignored.
            foreach (KeyValuePair<Setting, string> boot in _bootSettings)
            {
                SetSetting(boot.Key, boot.Value);
            }
            RunFrames(10f);
        }

        private bool TryExecute(string command, string[] args)
        {
            // Cases are tried from top to bottom and the first whose when-guard holds wins. A
            // wrong argument count falls to default and returns false, which Execute reports.
            // Cases that print their own error return true, so no second error line appears.
            switch (command)
            {
                // room DAY A B: the day goes to GameAPI.CurrentDay and is also the first argument
                // of the new RoomStatsHolder, followed by the other two integers. int.Parse
                // rejects a decimal such as 2.5 with a FormatException.
                case "room" when args.Length == 3:
                    GameAPI.CurrentDay = int.Parse(args[0], CultureInfo.InvariantCulture);
                    SurfaceNetworkHandler.RoomStats = new RoomStatsHolder(GameAPI.CurrentDay, int.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2], CultureInfo.InvariantCulture));
                    return true;
                case "surface" when args.Length == 1 && IsOnOff(args[0]):
                    PhotonGameLobbyHandler.IsSurface = args[0] == "on";
                    return true;
                case "pos" when args.Length == 3:
                    _player.transform.position = ParseVector(args, 0);
                    return true;
                // look YAW PITCH: Euler takes x before y, so the second argument is the pitch
                // about x and the first is the yaw about y. For example, look 90 0 turns the
                // player to face along +x.
                case "look" when args.Length == 2:
                    _player.transform.rotation = Quaternion.Euler(Number(args[1]), Number(args[0]), 0f);
                    return true;
                // monster NAME X Y Z VALUE: the name can be only one word, because words are split
                // on whitespace. The box collider is a 1.2 m cube centred on the spawn point.
                case "monster" when args.Length == 5:
                    GameObject monster = Spawn(args[0], ParseVector(args, 1));
                    monster.AddComponent<BoxCollider>().size = new Vector3(1.2f, 1.2f, 1.2f);
                    monster.AddComponent<MonsterContentProvider>().value = Number(args[4]);
                    return true;
                case "camera" when args.Length == 0:
                    // A camera command while a camera is already held prints its own error and
                    // returns true, so the generic error line is not added.
                    if (_heldCamera != null)
                    {
                        Console.WriteLine("error: the player already holds a camera");
                        return true;
                    }
                    _heldCamera = Spawn("VideoCamera", _player.transform.position).AddComponent<VideoCamera>();
                    _heldCamera.Grab(_player);
                    return true;
                // crew X Y Z [rec]: the guard accepts a fourth word only when it is rec, so the
                // recording flag is simply whether four words were given.
                case "crew" when args.Length == 3 || (args.Length == 4 && args[3] == "rec"):
                    GameObject body = Spawn("Crewmate", ParseVector(args, 0));
                    BoxCollider box = body.AddComponent<BoxCollider>();
                    // The collider's centre is 0.8 below the origin and it is 1.8 tall, so it
                    // spans from 1.7 below to 0.1 above the spawn point.
                    box.center = new Vector3(0f, -0.8f, 0f);
                    box.size = new Vector3(0.6f, 1.8f, 0.6f);
                    Player crewmate = body.AddComponent<Player>();
                    body.AddComponent<PlayerContentProvider>();
                    // Each crewmate gets its own camera, which is also listed in _spawned and is
                    // held by the crewmate, not by the local player.
                    VideoCamera crewCamera = Spawn("CrewCamera", body.transform.position).AddComponent<VideoCamera>();
                    crewCamera.Grab(crewmate);
                    crewCamera.SetRecording(args.Length == 4);
                    return true;
                // The guarded drop, record and flip cases come before the unguarded ones below, so
                // those below match only when no camera is held.
                case "drop" when args.Length == 0 && _heldCamera != null:
                    _heldCamera.Drop();
                    _heldCamera = null;
                    return true;
                case "record" when args.Length == 0 && _heldCamera != null:
                    _heldCamera.SetRecording(!_heldCamera.recording);
                    return true;
                case "flip" when args.Length == 0 && _heldCamera != null:
                    _heldCamera.Flip();
                    return true;
                case "drop" when args.Length == 0:
                case "record" when args.Length == 0:
                case "flip" when args.Length == 0:
                    Console.WriteLine("error: the player holds no camera");
                    return true;
                // Enum.TryParse ignores case and also accepts digits, so IsDefined rejects a
                // number that names no KeyCode. For example, key escape and key Escape press the
                // same key.
                case "key" when args.Length == 1 && Enum.TryParse(args[0], true, out KeyCode key) && Enum.IsDefined(key):
                    Input.PressKey(key);
                    return true;
                case "scroll" when args.Length == 1:
                    Input.Scroll(Number(args[0]));
                    return true;
                // The flag is the inverse of the word: input off marks the player as typing, and
                // input on clears IsTyping.
                case "input" when args.Length == 1 && IsOnOff(args[0]):
                    GlobalInputHandler.IsTyping = args[0] == "off";
                    return true;
                // menu on makes the cursor visible and unlocked. menu off hides and locks it
                // again, which is the state ResetWorld sets.
                case "menu" when args.Length == 1 && IsOnOff(args[0]):
                    Cursor.visible = args[0] == "on";
                    Cursor.lockState = args[0] == "on" ? CursorLockMode.None : CursorLockMode.Locked;
                    return true;
                case "wait" when args.Length == 1:
                    RunFrames(Number(args[0]));
                    return true;
                case "settings" when args.Length == 0:
                    foreach (Setting setting in GameHandler.Instance.SettingsHandler.GetAllSettings())
                    {
                        Console.WriteLine("{0} = {1}", DisplayName(setting), ValueText(setting));
                    }
                    return true;
                // set NAME... VALUE: every word but the last forms the setting name, matched
                // against DisplayName in any case, and the first match wins. For example, set
                // SpookScope HUD Scale 1.2 looks up "SpookScope HUD Scale" with the value 1.2.
                case "set" when args.Length >= 2:
                    string name = string.Join(" ", args.Take(args.Length - 1));
                    Setting target = GameHandler.Instance.SettingsHandler.GetAllSettings().FirstOrDefault(s => string.Equals(DisplayName(s), name, StringComparison.OrdinalIgnoreCase));
                    if (target == null)
                    {
                        Console.WriteLine("error: no setting named " + name);
                    }
                    else if (!SetSetting(target, args[args.Length - 1]))
                    {
                        Console.WriteLine("error: " + name + " cannot take " + args[args.Length - 1]);
                    }
                    return true;
                case "show" when args.Length == 0:
                    Show();
                    return true;
                default:
                    return false;
            }
        }

        private GameObject Spawn(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            _spawned.Add(go);
            return go;
        }

        private static void RunFrames(float seconds)
        {
            // The frame count is the time divided by 1/60, rounded: wait 10 runs 600 frames, wait
            // 0.01 runs one (0.6 rounds up), and a zero or negative time runs none.
            for (int i = 0; i < Mathf.RoundToInt(seconds / FrameTime); i++)
            {
                EngineHost.RunFrame(FrameTime);
            }
        }

        /// <summary>
        /// Each label of the last frame with its rect, colour and text; the boxes counted by
        /// colour; the lights on while each camera rendered; the held camera's zoom.
        /// </summary>
        private void Show()
        {
            Console.WriteLine("-- frame {0}, {1:0.00} s", Time.frameCount, Time.unscaledTime);
            // Draw calls with text are labels. Newlines become " | " so that each label stays on
            // one output line.
            foreach (GuiDrawCall call in GUI.LastRepaint.Where(c => c.Text != null))
            {
                Console.WriteLine("label {0} {1} {2}", call.Rect, call.Color, call.Text.Replace("\n", " | "));
            }
            // Draw calls without text are boxes, counted per colour using the colour's string
            // form.
            foreach (IGrouping<string, GuiDrawCall> boxes in GUI.LastRepaint.Where(c => c.Text == null).GroupBy(c => c.Color.ToString()))
            {
                Console.WriteLine("boxes {0} x{1}", boxes.Key, boxes.Count());
            }
            // Every camera in the scene is listed, the main camera and any spawned video cameras
            // alike.
            foreach (Camera cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                Console.WriteLine("render {0}: lights {1}", cam.name, cam.LightsOnAtLastRender.Count == 0 ? "none" : string.Join(", ", cam.LightsOnAtLastRender));
            }
            if (_heldCamera != null)
            {
                Console.WriteLine("held camera: zoom {0:0.00}, fov {1:0.0}", _heldCamera.ZoomLevel, _heldCamera.Lens.fieldOfView);
            }
        }

        /// <summary>
        /// Settings that implement IExposedSetting use their display name. Any other setting falls
        /// back to its type name, which the set command must then match.
        /// </summary>
        private static string DisplayName(Setting setting) => (setting as IExposedSetting)?.GetDisplayName() ?? setting.GetType().Name;

        private static string ValueText(Setting setting)
        {
            switch (setting)
            {
                case BoolSetting b:
                    return b.Value ? "on" : "off";
                case FloatSetting f:
                    // A slider prints its value with up to three decimals, followed by its range,
                    // for example "0.35 (0-1)".
                    return f.Value.ToString("0.###", CultureInfo.InvariantCulture) + string.Format(CultureInfo.InvariantCulture, " ({0}-{1})", f.GetMinMaxValue().x, f.GetMinMaxValue().y);
                case EnumSetting e:
                    // A choice prints the name at its index in GetChoices.
                    return e.GetChoices()[e.Value];
                case KeyCodeSetting k:
                    return k.Value.ToString();
                default:
                    return "?";
            }
        }

        /// <summary>
        /// As the menu does: a toggle takes on or off, a slider a number (held to its range), a
        /// choice one of its names, a key binding a key name.
        /// </summary>
        private static bool SetSetting(Setting setting, string text)
        {
            // Only the first space-separated word counts. That is what lets a slider's "0.35
            // (0-1)" from ValueText be set back as 0.35.
            string word = text.Split(' ')[0];
            switch (setting)
            {
                // A toggle takes on, off, or true and false in any case. The value is true for on
                // or true, and false for anything else that passed the guard.
                case BoolSetting b when IsOnOff(word) || bool.TryParse(word, out _):
                    b.SetValue(word == "on" || string.Equals(word, "true", StringComparison.OrdinalIgnoreCase));
                    return true;
                case FloatSetting f when float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float value):
                    f.SetValue(value);
                    return true;
                // FindIndex gives -1 for an unknown name, which the choice >= 0 test turns into no
                // match. The pattern binds the index so it can be used as the choice.
                case EnumSetting e when e.GetChoices().FindIndex(c => string.Equals(c, word, StringComparison.OrdinalIgnoreCase)) is int choice && choice >= 0:
                    e.SetValue(choice);
                    return true;
                case KeyCodeSetting k when Enum.TryParse(word, true, out KeyCode key) && Enum.IsDefined(key):
                    k.SetValue(key);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The comparison is case-sensitive, so ON and Off are rejected.
        /// </summary>
        private static bool IsOnOff(string word) => word == "on" || word == "off";

        /// <summary>
        /// Invariant culture, so a point is always the decimal mark whatever the machine's culture.
        /// </summary>
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static Vector3 ParseVector(string[] args, int start) => new Vector3(Number(args[start]), Number(args[start + 1]), Number(args[start + 2]));
    }
}
