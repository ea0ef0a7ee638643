// Stand-in for SharpKml.Core: KmlFile (load and save a whole KML document) and element cloning.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SharpKml.Base;
using SharpKml.Dom;

namespace SharpKml.Engine
{
    public sealed class KmlFile
    {
        private KmlFile(Element? root)
        {
            Root = root;
        }

        public Element? Root { get; }

        public static KmlFile Load(Stream input)
        {
            var parser = new Parser();
            parser.Parse(input, true);
            return new KmlFile(parser.Root);
        }

        /// <summary>
        /// The duplicates argument is ignored in this stub; in SharpKml, passing false makes Create
        /// throw when object ids repeat.
        /// </summary>
        public static KmlFile Create(Element root, bool duplicates) => new KmlFile(root ?? throw new ArgumentNullException(nameof(root)));

        public void Save(Stream output)
        {
            if (Root is null) throw new InvalidOperationException("There is no root element to save");
            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), Root.ToXml());
            using var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false });
            document.Save(writer);
        }
    }

    public static class ElementExtensions
    {
        /// <summary>A deep copy made by writing the element out and reading it back.</summary>
        public static T Clone<T>(this T element) where T : Element
        {
            var xml = element.ToXml();
            return (T)(Element.FromXml(xml) ?? throw new InvalidOperationException($"{typeof(T).Name} cannot be cloned"));
        }
    }
}
