// Stand-in for the Risk of Options plugin: the mod settings page that ModSettingsManager keeps
// (description, icon, options in order, each with its entry and its disabled check), and the
// plugin itself, so that the chainloader lists it as loaded.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public sealed class RiskOfOptionsPlugin : BaseUnityPlugin { }

    /// <summary>
    /// One description, icon and option list is shared by every caller; Risk of Options files them
    /// under the calling mod and builds its settings page from them.
    /// </summary>
    public static class ModSettingsManager
    {
        public static string Description { get; private set; }
        public static Sprite Icon { get; private set; }
        public static List<BaseOption> Options { get; } = new List<BaseOption>();

        public static void SetModDescription(string description) => Description = description;
        public static void SetModIcon(Sprite icon) => Icon = icon;
        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();
        public IsDisabledDelegate checkIfDisabled;
    }

    public class CheckBoxConfig : BaseOptionConfig { }
    public class ChoiceConfig : BaseOptionConfig { }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min, max;
        public string formatString;
    }

    public class StepSliderConfig : BaseOptionConfig
    {
        public float min, max, increment;
        public string FormatString;
    }

    public class InputFieldConfig : BaseOptionConfig
    {
        public enum SubmitEnum { OnChar, OnSubmit, OnExit, OnExitOrSubmit }
        public SubmitEnum submitOn;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config ?? new BaseOptionConfig(); }
    }

    public class CheckBoxOption : BaseOption { public CheckBoxOption(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config) { } }
    public class ChoiceOption : BaseOption { public ChoiceOption(ConfigEntryBase entry, ChoiceConfig config) : base(entry, config) { } }
    public class KeyBindOption : BaseOption { public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry, null) { } }
    public class IntSliderOption : BaseOption { public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry, config) { } }
    public class StepSliderOption : BaseOption { public StepSliderOption(ConfigEntry<float> entry, StepSliderConfig config) : base(entry, config) { } }
    public class StringInputFieldOption : BaseOption { public StringInputFieldOption(ConfigEntry<string> entry, InputFieldConfig config) : base(entry, config) { } }
}
