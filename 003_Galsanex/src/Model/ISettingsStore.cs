/*
 * Key-value settings store. Values are saved under one name or a primary and secondary key pair,
 * and read back as raw strings or typed through Get<T>.
 */
namespace Galsanex.Model;

public interface ISettingsStore
{
    Task Save<T>(string primaryKey, string secondaryKey, T value);
    Task Save(string setting, string value);
    Task Save(string setting, object value);
    Task<string> Get(string settingName);
    Task<T> Get<T>(string settingName);
}
