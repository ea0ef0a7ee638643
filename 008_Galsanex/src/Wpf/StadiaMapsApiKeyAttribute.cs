/*
 * Class-only attribute holding one string key passed to its constructor.
 */
namespace Galsanex.Wpf;

[AttributeUsage(AttributeTargets.Class)]
public class StadiaMapsApiKeyAttribute : Attribute
{
    public StadiaMapsApiKeyAttribute(string key)
    {
        Key = key;
    }

    public string Key { get; set; }
}
