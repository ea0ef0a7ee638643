/*
 * Lazily loads the fontello JSON config embedded as a resource and indexes its glyphs by code.
 * AppIconView checks this index first to decide whether a code point is drawn in the fontello
 * font.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galsanex.Wpf.Views.Icons {
    public static class Fontello {

        private static Root _config;

        public static Root Config => _config ?? (_config = LoadConfig());
        private static IReadOnlyDictionary<int, Glyph> _icons;
        /// <summary>
        /// Built from Config on first use; ToDictionary throws if two glyphs share a code.
        /// </summary>
        public static IReadOnlyDictionary<int, Glyph> Icons => _icons ?? (_icons = Config.glyphs.ToDictionary(k => k.code));

        private static Root LoadConfig() {
            var jsonConfig = Encoding.UTF8.GetString(Properties.Resources.fontello_config);
            return Newtonsoft.Json.JsonConvert.DeserializeObject < Root> (jsonConfig);
        }

        /// <summary>
        /// Mirrors one glyph entry of the JSON; only code is read here.
        /// </summary>
        public class Glyph {
            public string uid { get; set; }
            public string css { get; set; }
            public int code { get; set; }
            public string src { get; set; }
        }

        public class Root {
            public string name { get; set; }
            public string css_prefix_text { get; set; }
            public bool css_use_suffix { get; set; }
            public bool hinting { get; set; }
            public int units_per_em { get; set; }
            public int ascent { get; set; }
            public List<Glyph> glyphs { get; set; }
        }
    }
}
