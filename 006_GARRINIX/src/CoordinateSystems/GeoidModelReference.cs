namespace GARRINIX.CoordinateSystems;

/// <summary>
/// Names the geoid model a project's heights refer to: its id in the geoid library and its
/// display name.
/// </summary>
public sealed class GeoidModelReference
{
    public GeoidModelReference(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }

    public string Name { get; }
}
