/// <summary>
/// Where a setting applies: universal settings always, debug settings only in debug builds.
/// </summary>
public enum SettingScope
{
	Universal,
	Debug
}
