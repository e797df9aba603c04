/*
 * String settings read and written under a path or by name alone. Keys under a path can be listed
 * or deleted, and OnUserSettingChanged reports the name and value.
 */
namespace ValsaNia.Contracts.Features.Settings;

public delegate void UserSettingChangedEvent(string name, string value);

public interface IUserSettings
{
    public event UserSettingChangedEvent OnUserSettingChanged;

    string GetValue(string path, string name);
    string GetValue(string name);
    void SetValue(string path, string name, string value);
    void SetValue(string name, string value);
    string[] GetKeys(string path);
    void DeleteKey(string path, string name);
}
