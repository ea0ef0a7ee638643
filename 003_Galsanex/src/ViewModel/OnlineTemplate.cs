/*
 * Shapes for deserializing an online template catalogue from XML: a templates root with repeated
 * template entries, each holding name, description, download URL, format, Unix time in seconds,
 * icon number and color.
 */
using System.Xml.Serialization;

namespace Galsanex.ViewModel;

[XmlRoot("templates")]
public class TemplateGallery {
    public const string ConfigEndPoint = "Content/Templates/templates.xml";

    /// <summary>
    /// Each template element sits directly under the root, with no wrapping list element.
    /// </summary>
    [XmlElement(ElementName = "template")]
    public List<OnlineTemplate> Templates { get; set; }
}

[XmlRoot(ElementName = "template")]
public class OnlineTemplate {

    [XmlElement(ElementName = "name")]
    public string Name { get; set; }

    [XmlElement(ElementName = "description")]
    public string Description { get; set; }

    [XmlElement(ElementName = "url")]
    public string Url { get; set; }

    [XmlElement(ElementName = "format")]
    public string Format { get; set; }

    [XmlElement(ElementName = "unixtime")]
    public long UnixTime { get; set; }

    [XmlElement(ElementName = "icon")]
    public int Icon { get; set; }

    [XmlElement(ElementName = "color")]
    public string Color { get; set; }
}
