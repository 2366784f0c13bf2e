/*
 * Holds the setting definitions, indexed by id, in two scopes: global ones and per-game ones. It
 * gives them typed read and write access and applies them at lifecycle points. Categories must be
 * added before Initialized, because that step builds the id dictionaries and applies every global
 * setting. Game settings are applied on NewGame and PostLoad, and their stored values are cleared
 * on ResetGame. Among the fields shown, only the game settings store lacks OctSaveIgnoreField.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SettingsManager : Manager<SettingsManager>
{
    [OctSaveIgnoreField]
    public List<SettingsCategory> globalSettingsCategories = new List<SettingsCategory>();
    [OctSaveIgnoreField]
    public List<SettingsCategory> gameSettingsCategories = new List<SettingsCategory>();
    [field: OctSaveIgnoreField]
    public Dictionary<string, SettingDefinition> globalSettingDefinitions { get; private set; } = new Dictionary<string, SettingDefinition>();
    [field: OctSaveIgnoreField]
    public Dictionary<string, SettingDefinition> gameSettingDefinitions { get; private set; } = new Dictionary<string, SettingDefinition>();

    [field: OctSaveIgnoreField]
    public GlobalSettingsStore globalSettings { get; private set; } = new GlobalSettingsStore();
    public GameSettingsStore gameSettings { get; private set; } = new GameSettingsStore();

    public void AddGlobalSettingsCategory(SettingsCategory category)
    {
        globalSettingsCategories.Add(category);
    }

    public void AddGameSettingsCategory(SettingsCategory category)
    {
        gameSettingsCategories.Add(category);
    }

    public UISettingsWindowContents settingsContents { get; private set; }
    public void SetSettingsContents(UISettingsWindowContents settingsContents)
    {
        this.settingsContents = settingsContents;
    }

    public override void Initialized()
    {
        base.Initialized();
        // When two settings share an id, the one registered last replaces the earlier entry in the
        // dictionary.
        foreach (var category in globalSettingsCategories)
        {
            foreach (var setting in category.settings)
            {
                globalSettingDefinitions[setting.id] = setting;
            }
        }
        foreach (var category in gameSettingsCategories)
        {
            foreach (var setting in category.settings)
            {
                gameSettingDefinitions[setting.id] = setting;
            }
        }
        // Global settings are applied once here. Game settings wait for NewGame or PostLoad, when
        // a game exists.
        foreach (var pair in globalSettingDefinitions)
        {
            pair.Value.Apply();
        }
    }

    public override void ResetGame()
    {
        base.ResetGame();
        // Clears the stored game values so that the next game starts from the definitions'
        // defaults.
        gameSettings.Reset();
    }

    public override void NewGame()
    {
        base.NewGame();
        foreach (var pair in gameSettingDefinitions)
        {
            pair.Value.Apply();
        }
    }

    public override void PostLoad()
    {
        base.PostLoad();
        foreach (var pair in gameSettingDefinitions)
        {
            pair.Value.Apply();
        }
    }

    public T GetSetting<T>(string id) where T : SettingDefinition
    {
        // Global ids are checked before game ids. If the definition is not of type T, the result
        // is null rather than an exception.
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            return globalSetting as T;
        }
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            return gameSetting as T;
        }
        return null;
    }

    /// <summary>
    /// A missing id, or an id whose definition is not a slider, gives 0 instead of failing. The
    /// cast unboxes, so the stored value must be a float.
    /// </summary>
    public float GetGlobalFloatValue(string id)
    {
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            if (globalSetting is SliderSettingDefinition setting)
            {
                return (float)setting.GetValue();
            }
        }
        return 0f;
    }

    /// <summary>
    /// The setter does nothing when the id is unknown or its definition is of another kind.
    /// </summary>
    public void SetGlobalFloatValue(string id, float value)
    {
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            if (globalSetting is SliderSettingDefinition setting)
            {
                setting.SetValue(value);
            }
        }
    }

    /// <summary>
    /// Returns false for an unknown id or for a definition that is not a toggle.
    /// </summary>
    public bool GetGlobalBoolValue(string id)
    {
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            if (globalSetting is ToggleSettingDefinition setting)
            {
                return (bool)setting.GetValue();
            }
        }
        return false;
    }

    public void SetGlobalBoolValue(string id, bool value)
    {
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            if (globalSetting is ToggleSettingDefinition setting)
            {
                setting.SetValue(value);
            }
        }
    }

    /// <summary>
    /// Returns null for an unknown id or for a definition that is not a choice setting.
    /// </summary>
    public string GetGlobalStringValue(string id)
    {
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            if (globalSetting is ChoiceSettingDefinition setting)
            {
                return (string)setting.GetValue();
            }
        }
        return null;
    }

    public void SetGlobalStringValue(string id, string value)
    {
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            if (globalSetting is ChoiceSettingDefinition setting)
            {
                setting.SetValue(value);
            }
        }
    }

    /// <summary>
    /// True only when the id is a game setting and the store holds an entry keyed by that
    /// definition object.
    /// </summary>
    public bool HasGameValue(string id)
    {
        return gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting) && gameSettings.gameSettings.ContainsKey(gameSetting);
    }

    /// <summary>
    /// The game-scope accessors follow the same pattern as the global ones: a missing id or a
    /// different definition type gives 0, false or null, and the setters are ignored.
    /// </summary>
    public float GetGameFloatValue(string id)
    {
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            if (gameSetting is SliderSettingDefinition setting)
            {
                return (float)setting.GetValue();
            }
        }
        return 0f;
    }

    public void SetGameFloatValue(string id, float value)
    {
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            if (gameSetting is SliderSettingDefinition setting)
            {
                setting.SetValue(value);
            }
        }
    }

    public bool GetGameBoolValue(string id)
    {
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            if (gameSetting is ToggleSettingDefinition setting)
            {
                return (bool)setting.GetValue();
            }
        }
        return false;
    }

    public void SetGameBoolValue(string id, bool value)
    {
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            if (gameSetting is ToggleSettingDefinition setting)
            {
                setting.SetValue(value);
            }
        }
    }

    public string GetGameStringValue(string id)
    {
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            if (gameSetting is ChoiceSettingDefinition setting)
            {
                return (string)setting.GetValue();
            }
        }
        return null;
    }

    public void SetGameStringValue(string id, string value)
    {
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            if (gameSetting is ChoiceSettingDefinition setting)
            {
                setting.SetValue(value);
            }
        }
    }

    /// <summary>
    /// Applies only the global setting with this id. An unknown id does nothing.
    /// </summary>
    public void ApplyGlobalSetting(string id)
    {
        if (globalSettingDefinitions.TryGetValue(id, out SettingDefinition globalSetting))
        {
            globalSetting.Apply();
        }
    }

    public void ApplyGameSetting(string id)
    {
        if (gameSettingDefinitions.TryGetValue(id, out SettingDefinition gameSetting))
        {
            gameSetting.Apply();
        }
    }

    /// <summary>
    /// Meant to be iterated as a coroutine. It waits for two fixed updates and then one more frame.
    /// </summary>
    public static IEnumerable FrameAfterNext()
    {
        yield return new WaitForFixedUpdate();
        yield return new WaitForFixedUpdate();
        yield return null;
    }
}
