/*
 * Keeps every SpookScope setting as a Saved value that starts at its default, can later be bound
 * to a BepInEx config file, and can be mirrored into the game's settings menu. Callers read the
 * static getters. Three paths write the Saved values: BindBepInExConfig from the file, the
 * Menu*Setting wrappers through ApplyValue, and CurrentPreset from the hotkey methods. A Saved
 * value writes through to its config entry only after binding, so before binding, or under a
 * loader that never binds, a change lasts only for the session. CyclePreset and ToggleHidden also
 * post a toast, which is read back through LastToastMessage and LastToastTime.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Zorro.Settings;

namespace SpookScope.Config
{
    /// <summary>
    /// Which parts of the HUD draw. Hidden keeps only the toast.
    /// </summary>
    public enum HudPresetMode
    {
        Director,
        ViewfinderOnly,
        CompactBar,
        Hidden
    }

    /// <summary>
    /// Every SpookScope setting. The defaults are in force from the start, because the static
    /// constructor bootstraps before Awake binds the config file, and the game's own loader never
    /// binds it. Once bound, each change is written to the file.
    /// </summary>
    public static class ModSettings
    {
        /// <summary>
        /// Each Saved gets a section and key for the config file, a display name for the menu, a
        /// default value and a description. The ranges in the descriptions match the bounds given
        /// to MenuFloatSetting below.
        /// </summary>
        private static readonly Saved<HudPresetMode> PresetSetting = new Saved<HudPresetMode>("HUD", "Preset", "HUD Preset", HudPresetMode.Director, "Director, ViewfinderOnly, CompactBar or Hidden.");
        private static readonly Saved<float> HudScaleSetting = new Saved<float>("HUD", "HudScale", "HUD Scale", 1f, "Size of the HUD, 0.7 to 1.5.");
        private static readonly Saved<bool> ViewfinderGridSetting = new Saved<bool>("HUD", "ShowViewfinderGrid", "Viewfinder Guides", true, "Corner brackets, thirds and lens data while holding a camera.");
        private static readonly Saved<bool> SubjectScannerSetting = new Saved<bool>("HUD", "ShowSubjectScanner", "Subject Scanner", true, "Brackets and clip saturation on filmable subjects.");
        private static readonly Saved<bool> QuotaTelemetrySetting = new Saved<bool>("HUD", "ShowLiveQuotaTelemetry", "Tape Telemetry", true, "Projected views, money, quota and film left.");
        private static readonly Saved<bool> LiveCommentsSetting = new Saved<bool>("HUD", "ShowLiveComments", "Live Comments", true, "Viewer comments on what is being filmed.");
        private static readonly Saved<bool> RescueBeaconSetting = new Saved<bool>("HUD", "ShowCameraRescueBeacon", "Dropped Camera Beacons", true, "Markers on dropped cameras underground.");
        private static readonly Saved<bool> CrewTelemetrySetting = new Saved<bool>("HUD", "ShowCrewTelemetryWhenNearby", "Crew Telemetry", true, "Short telemetry for a crewmate's camera within 18 m.");
        private static readonly Saved<bool> StabilizerSetting = new Saved<bool>("Camera", "EnableCinematographyStabilizer", "Zoom Stabilizer", true, "Eases the camera's field of view toward its zoom.");
        private static readonly Saved<float> ZoomMultiplierSetting = new Saved<float>("Camera", "SmoothZoomMultiplier", "Zoom Step Multiplier", 1f, "1 keeps the game's zoom step; 2 adds 0.065 a wheel notch. 1 to 3.");
        private static readonly Saved<float> SmoothingSetting = new Saved<float>("Camera", "StabilizerSmoothing", "Stabilizer Smoothing", 0.35f, "0 to 1: how slowly the zoom eases.");
        private static readonly Saved<bool> NightShotAllowedSetting = new Saved<bool>("Camera", "AllowNightShotViewfinder", "Night-Shot Viewfinder", true, "Lets the night-shot key light the viewfinder.");
        private static readonly Saved<float> NightShotIntensitySetting = new Saved<float>("Camera", "NightShotIntensity", "Night-Shot Intensity", 1f, "Brightness of the night-shot light, 0.4 to 2.5.");
        private static readonly Saved<KeyCode> ToggleHudKeySetting = new Saved<KeyCode>("Hotkeys", "ToggleHudKey", "Toggle HUD Key", KeyCode.F7, "Hides and shows the HUD. None turns the key off.");
        private static readonly Saved<KeyCode> CyclePresetKeySetting = new Saved<KeyCode>("Hotkeys", "CyclePresetKey", "Cycle Preset Key", KeyCode.F8, "Cycles the HUD presets. None turns the key off.");
        private static readonly Saved<KeyCode> NightShotKeySetting = new Saved<KeyCode>("Hotkeys", "NightShotKey", "Night-Shot Key", KeyCode.N, "Toggles night-shot while holding a camera. None turns the key off.");

        /// <summary>
        /// Set once the menu settings have been added, so a second call cannot add them twice.
        /// </summary>
        private static bool _registeredInGameSettings;
        /// <summary>
        /// Not saved. After a restart with Hidden in the config file, un-hiding brings back
        /// Director.
        /// </summary>
        private static HudPresetMode _presetBeforeHidden = HudPresetMode.Director;
        /// <summary>
        /// Null until the menu settings are registered. CurrentPreset uses it to keep the menu's
        /// preset choice in step.
        /// </summary>
        private static MenuPresetSetting _menuPreset;

        /// <summary>
        /// The preset in force. Setting it (as F7 and F8 do) saves it and shows it in the game's
        /// settings menu, so the menu never lists a preset the HUD has left.
        /// </summary>
        public static HudPresetMode CurrentPreset
        {
            get => PresetSetting.Value;
            set
            {
                // The saved value changes first, so it reaches the config file, when one is bound,
                // even if the menu was never registered.
                PresetSetting.Value = value;
                _menuPreset?.Show(value);
            }
        }
        /// <summary>
        /// Each getter reads the in-memory value every time, so a change from the menu or a hotkey
        /// is seen on the next read.
        /// </summary>
        public static float HudScale => HudScaleSetting.Value;
        public static bool ShowViewfinderGrid => ViewfinderGridSetting.Value;
        public static bool ShowSubjectScanner => SubjectScannerSetting.Value;
        public static bool ShowLiveQuotaTelemetry => QuotaTelemetrySetting.Value;
        public static bool ShowLiveComments => LiveCommentsSetting.Value;
        public static bool ShowCameraRescueBeacon => RescueBeaconSetting.Value;
        public static bool ShowCrewTelemetryWhenNearby => CrewTelemetrySetting.Value;
        public static bool EnableCinematographyStabilizer => StabilizerSetting.Value;
        public static float SmoothZoomMultiplier => ZoomMultiplierSetting.Value;
        public static float StabilizerSmoothing => SmoothingSetting.Value;
        public static bool AllowNightShotViewfinder => NightShotAllowedSetting.Value;
        public static float NightShotIntensity => NightShotIntensitySetting.Value;
        public static KeyCode ToggleHudKey => ToggleHudKeySetting.Value;
        public static KeyCode CyclePresetKey => CyclePresetKeySetting.Value;
        public static KeyCode NightShotKey => NightShotKeySetting.Value;

        /// <summary>
        /// Runtime state, not saved: a new session starts with night-shot off.
        /// </summary>
        public static bool IsNightShotActive { get; set; }

        public static string LastToastMessage { get; private set; }

        /// <summary>
        /// Unscaled time of the last toast, which the HUD shows for 2.1 s from then.
        /// </summary>
        public static float LastToastTime { get; private set; }

        /// <summary>
        /// Binds every saved setting to the plug-in's config file. Values in the file replace the
        /// defaults, and settings missing from the file are written at their defaults.
        /// </summary>
        public static void BindBepInExConfig(ConfigFile config)
        {
            // Binding replaces each in-memory value with the file's value or the default. A change
            // made earlier by a hotkey or the menu is therefore lost, and menu settings already
            // registered keep showing the value they copied.
            PresetSetting.Bind(config);
            HudScaleSetting.Bind(config);
            ViewfinderGridSetting.Bind(config);
            SubjectScannerSetting.Bind(config);
            QuotaTelemetrySetting.Bind(config);
            LiveCommentsSetting.Bind(config);
            RescueBeaconSetting.Bind(config);
            CrewTelemetrySetting.Bind(config);
            StabilizerSetting.Bind(config);
            ZoomMultiplierSetting.Bind(config);
            SmoothingSetting.Bind(config);
            NightShotAllowedSetting.Bind(config);
            NightShotIntensitySetting.Bind(config);
            ToggleHudKeySetting.Bind(config);
            CyclePresetKeySetting.Bind(config);
            NightShotKeySetting.Bind(config);
        }

        /// <summary>
        /// Adds the settings to the game's settings menu once; later calls add nothing. A change
        /// made in the menu takes effect at once and reaches the config file when one is bound.
        /// </summary>
        public static void EnsureRegisteredInGameSettings(SettingsHandler handler)
        {
            // A null handler returns before the flag is set, so a later call with a real handler
            // still registers the settings.
            if (_registeredInGameSettings || handler == null)
            {
                return;
            }
            _registeredInGameSettings = true;

            // The preset setting is kept in _menuPreset so that CurrentPreset can update what the
            // menu shows.
            handler.AddSetting(_menuPreset = new MenuPresetSetting(PresetSetting));
            // Saved enforces no range itself. These bounds are given only to the menu sliders.
            handler.AddSetting(new MenuFloatSetting(HudScaleSetting, 0.7f, 1.5f));
            handler.AddSetting(new MenuBoolSetting(ViewfinderGridSetting));
            handler.AddSetting(new MenuBoolSetting(SubjectScannerSetting));
            handler.AddSetting(new MenuBoolSetting(QuotaTelemetrySetting));
            handler.AddSetting(new MenuBoolSetting(LiveCommentsSetting));
            handler.AddSetting(new MenuBoolSetting(RescueBeaconSetting));
            handler.AddSetting(new MenuBoolSetting(CrewTelemetrySetting));
            handler.AddSetting(new MenuBoolSetting(StabilizerSetting));
            handler.AddSetting(new MenuFloatSetting(ZoomMultiplierSetting, 1f, 3f));
            handler.AddSetting(new MenuFloatSetting(SmoothingSetting, 0f, 1f));
            handler.AddSetting(new MenuBoolSetting(NightShotAllowedSetting));
            handler.AddSetting(new MenuFloatSetting(NightShotIntensitySetting, 0.4f, 2.5f));
            handler.AddSetting(new MenuKeySetting(ToggleHudKeySetting));
            handler.AddSetting(new MenuKeySetting(CyclePresetKeySetting));
            handler.AddSetting(new MenuKeySetting(NightShotKeySetting));
        }

        /// <summary>
        /// Director, then CompactBar, then ViewfinderOnly, then Director again. From Hidden it
        /// shows Director.
        /// </summary>
        public static void CyclePreset()
        {
            // ViewfinderOnly and Hidden both fall to default and become Director. Cycling out of
            // Hidden leaves _presetBeforeHidden unchanged.
            switch (CurrentPreset)
            {
                case HudPresetMode.Director:
                    CurrentPreset = HudPresetMode.CompactBar;
                    break;
                case HudPresetMode.CompactBar:
                    CurrentPreset = HudPresetMode.ViewfinderOnly;
                    break;
                default:
                    CurrentPreset = HudPresetMode.Director;
                    break;
            }
            // The toast uses the preset's name in capitals, for example "HUD PRESET: COMPACTBAR".
            NotifyToast("HUD PRESET: " + CurrentPreset.ToString().ToUpperInvariant());
        }

        /// <summary>
        /// Hides the HUD, or shows again the preset that was in force before it was hidden.
        /// </summary>
        public static void ToggleHidden()
        {
            // Coming back from Hidden restores _presetBeforeHidden, which is Director until the
            // HUD has been hidden once in this session.
            if (CurrentPreset == HudPresetMode.Hidden)
            {
                CurrentPreset = _presetBeforeHidden;
                NotifyToast("HUD: SHOWN (" + CurrentPreset.ToString().ToUpperInvariant() + ")");
                return;
            }

            // The preset is remembered before it is overwritten with Hidden.
            _presetBeforeHidden = CurrentPreset;
            CurrentPreset = HudPresetMode.Hidden;
            NotifyToast("HUD: HIDDEN");
        }

        public static void NotifyToast(string message)
        {
            LastToastMessage = message;
            // Uses unscaled time, so pausing or a changed time scale does not shorten or stretch
            // the toast.
            LastToastTime = Time.unscaledTime;
        }

        /// <summary>
        /// One saved setting: its value, and once bound, the config entry each change is written to.
        /// </summary>
        private sealed class Saved<T>
        {
            private readonly string _section;
            private readonly string _description;
            private readonly T _defaultValue;
            private ConfigEntry<T> _entry;
            /// <summary>
            /// The value in force: the default until something is set or Bind reads the file.
            /// </summary>
            private T _value;

            public Saved(string section, string key, string displayName, T defaultValue, string description)
            {
                _section = section;
                Key = key;
                DisplayName = displayName;
                _defaultValue = defaultValue;
                _value = defaultValue;
                _description = description;
            }

            public string Key { get; }
            public string DisplayName { get; }

            public T Value
            {
                get => _value;
                set
                {
                    _value = value;
                    // Before binding there is no entry, so the change stays in memory only.
                    if (_entry != null)
                    {
                        _entry.Value = value;
                    }
                }
            }

            public void Bind(ConfigFile config)
            {
                // Passes the stored default, not the current value, so the file lists the declared
                // default.
                _entry = config.Bind(_section, Key, _defaultValue, _description);
                _value = _entry.Value;
            }
        }

        /// <summary>
        /// Each menu wrapper copies the Saved value once, when it is built, and pushes the menu's
        /// value back through ApplyValue. The "SpookScope " prefix is part of the name the menu
        /// shows and that a lookup by name must match.
        /// </summary>
        private sealed class MenuBoolSetting : BoolSetting, IExposedSetting
        {
            private readonly Saved<bool> _saved;

            public MenuBoolSetting(Saved<bool> saved)
            {
                _saved = saved;
                Value = saved.Value;
            }

            /// <summary>
            /// Writing through Saved.Value also sets the bound config entry, if there is one.
            /// </summary>
            public override void ApplyValue() => _saved.Value = Value;

            public string GetDisplayName() => "SpookScope " + _saved.DisplayName;
        }

        private sealed class MenuFloatSetting : FloatSetting, IExposedSetting
        {
            private readonly Saved<float> _saved;
            private readonly Vector2 _range;

            public MenuFloatSetting(Saved<float> saved, float min, float max)
            {
                _saved = saved;
                _range = new Vector2(min, max);
                Value = saved.Value;
            }

            /// <summary>
            /// The menu gets the slider's range from here, not from Saved.
            /// </summary>
            public override Vector2 GetMinMaxValue() => _range;

            public override void ApplyValue() => _saved.Value = Value;

            public string GetDisplayName() => "SpookScope " + _saved.DisplayName;
        }

        private sealed class MenuPresetSetting : EnumSetting, IExposedSetting
        {
            private readonly Saved<HudPresetMode> _saved;

            public MenuPresetSetting(Saved<HudPresetMode> saved)
            {
                _saved = saved;
                Value = (int)saved.Value;
            }

            /// <summary>
            /// The names come in declaration order, so a choice's index equals the enum's number
            /// (Director 0, ViewfinderOnly 1, CompactBar 2, Hidden 3). The int casts in this class
            /// rely on that.
            /// </summary>
            public override List<string> GetChoices() => new List<string>(Enum.GetNames(typeof(HudPresetMode)));

            public override void ApplyValue() => _saved.Value = (HudPresetMode)Value;

            /// <summary>
            /// Assigns the menu's Value directly rather than through ApplyValue, so CurrentPreset
            /// can call it without the menu writing the preset back.
            /// </summary>
            public void Show(HudPresetMode preset) => Value = (int)preset;

            public string GetDisplayName() => "SpookScope " + _saved.DisplayName;
        }

        private sealed class MenuKeySetting : KeyCodeSetting, IExposedSetting
        {
            private readonly Saved<KeyCode> _saved;

            public MenuKeySetting(Saved<KeyCode> saved)
            {
                _saved = saved;
                Value = saved.Value;
            }

            public override void ApplyValue() => _saved.Value = Value;

            public string GetDisplayName() => "SpookScope " + _saved.DisplayName;
        }
    }
}
