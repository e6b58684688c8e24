// Stand-in for the game's settings menu (Zorro.Settings), its GameHandler and its plug-in
// attribute: a list of settings whose values the menu sets, clamped to their ranges.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Settings;

[AttributeUsage(AttributeTargets.Class)]
public sealed class ContentWarningPluginAttribute : Attribute
{
    public ContentWarningPluginAttribute(string id, string version, bool vanillaCompatible)
    {
        Id = id;
        Version = version;
        VanillaCompatible = vanillaCompatible;
    }

    public string Id { get; }
    public string Version { get; }
    public bool VanillaCompatible { get; }
}

public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance { get; private set; }

    public SettingsHandler SettingsHandler { get; private set; }

    private void Awake()
    {
        Instance = this;
        Initialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        SettingsHandler = new SettingsHandler();
    }
}

namespace Zorro.Settings
{
    public interface IExposedSetting
    {
        string GetDisplayName();
    }

    public sealed class SettingsHandler
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public void AddSetting(Setting setting) => _settings.Add(setting);

        public IReadOnlyList<Setting> GetAllSettings() => _settings;
    }

    public abstract class Setting
    {
        /// <summary>
        /// Called after the menu changes the value, so that it takes effect at once.
        /// </summary>
        public abstract void ApplyValue();
    }

    public abstract class BoolSetting : Setting
    {
        public bool Value { get; protected set; }

        public void SetValue(bool value)
        {
            Value = value;
            ApplyValue();
        }
    }

    public abstract class FloatSetting : Setting
    {
        public float Value { get; protected set; }

        /// <summary>
        /// The slider's range: x the least value, y the greatest.
        /// </summary>
        public abstract Vector2 GetMinMaxValue();

        public void SetValue(float value)
        {
            Vector2 range = GetMinMaxValue();
            Value = Mathf.Clamp(value, range.x, range.y);
            ApplyValue();
        }
    }

    public abstract class EnumSetting : Setting
    {
        public int Value { get; protected set; }

        public abstract List<string> GetChoices();

        public void SetValue(int value)
        {
            Value = Mathf.Clamp(value, 0, GetChoices().Count - 1);
            ApplyValue();
        }
    }

    public abstract class KeyCodeSetting : Setting
    {
        public KeyCode Value { get; protected set; }

        public void SetValue(KeyCode value)
        {
            Value = value;
            ApplyValue();
        }
    }
}
