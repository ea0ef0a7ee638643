/*
 * Supplies the fixed choices a user can pick from when styling records: two colour palettes of
 * name and hex-string pairs, a random pick from either palette, and menu-item lists built from one
 * palette or from a long hard-coded icon catalogue. Everything is static and nothing is cached
 * between calls. The palettes are built once by static initialisers and exposed as IReadOnlyList,
 * while each Get method creates new MenuItem objects and a new list on every call. The caller's
 * selection callback is handed unchanged to every item built. The useReferenceColors flag picks
 * the palette in both colour methods, and a non-null host adds a trailing MoreColorsOption to the
 * colour menu.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// A static class, so it can't be instantiated or subclassed; callers reach every member
    /// through the type name, and the static properties are initialised once per application domain
    /// before first use.
    /// </summary>
    public static class SelectableIconsAndColors
    {
        /// <summary>
        /// The icon given to record types made by an import.
        /// </summary>
        public const int CloudImport = (int)AppIcon.CloudDownload;

        // The palettes are the colours the program already uses: the Material colours of ColorCodes
        // and the reserved record types (ReservedForms) for features, the other ColorCodes for
        // reference layers.
        public static IReadOnlyList<(string Name, string HexColor)> AllSelectableColors { get; } = new[]
        {
            ("Red", ColorCodes.MaterialRed), ("Pink", "#E91E63"), ("Deep Purple", ColorCodes.DeepPurple),
            ("Indigo", "#3F51B5"), ("Blue", ColorCodes.MaterialBlue), ("Cyan", "#00BCD4"),
            ("Teal", ColorCodes.Teal), ("Green", ColorCodes.Green), ("Yellow", ColorCodes.Yellow),
            ("Amber", ColorCodes.Amber), ("Deep Orange", "#FF5722"), ("Brown", "#795548"),
            ("Blue Grey", "#607D8B"),
        };

        /// <summary>
        /// The second palette has 12 entries against the first palette's 13, and every value here
        /// is a ColorCodes member rather than a hex literal. Names such as "Red" and "Blue" appear
        /// in both palettes but map to different ColorCodes members here (Red rather than
        /// MaterialRed, Blue rather than MaterialBlue), so a name alone doesn't say which palette a
        /// colour came from. Entry order is also the order of the menu built by GetSelectableColors
        /// and the index space used by GetRandomColor, so reordering changes both.
        /// </summary>
        public static IReadOnlyList<(string Name, string HexColor)> AllSelectableReferenceColors { get; } = new[]
        {
            ("Red", ColorCodes.Red), ("Orange Red", ColorCodes.OrangeRed), ("Dark Orange", ColorCodes.DarkOrange),
            ("Orange", ColorCodes.Orange), ("Juniper Orange", ColorCodes.JuniperOrange), ("Lime Green", ColorCodes.LimeGreen),
            ("Dark Teal", ColorCodes.DarkTeal), ("Light Blue", ColorCodes.LightBlue), ("Blue", ColorCodes.Blue),
            ("Dark Slate Blue", ColorCodes.DarkSlateBlue), ("Dark Orchid", ColorCodes.DarkOrchid), ("Dark Slate Gray", ColorCodes.DarkSlateGray),
        };

        /// <summary>
        /// A colour picked at random from one palette.
        /// </summary>
        public static (string Name, string HexColor) GetRandomColor(bool useReferenceColors = false)
        {
            // The flag defaults to false, so a call with no argument draws from the 13-entry
            // feature palette; passing true switches to the 12-entry reference palette.
            var colors = useReferenceColors ? AllSelectableReferenceColors : AllSelectableColors;
            // Random.Shared.Next(n) returns an integer from 0 up to n - 1, so every entry is
            // reachable and equally likely. With the feature palette n is 13, giving indexes 0 to
            // 12; for example index 4 yields ("Blue", ColorCodes.MaterialBlue). The tuple is a
            // value type, so the caller gets its own copy. Random.Shared is a shared, thread-safe
            // instance, so concurrent callers need no lock. An empty palette would give Next(0),
            // which returns 0, and indexing would then fail, so each palette must keep at least
            // one entry.
            return colors[Random.Shared.Next(colors.Count)];
        }

        /// <summary>
        /// Builds one menu item per colour of the chosen palette, each wired to onColorSelected.
        /// The host is optional: it only decides whether a final "more colours" item is added.
        /// Nothing here checks onColorSelected for null; it is passed straight into every MenuItem
        /// constructor.
        /// </summary>
        public static IList<MenuItem> GetSelectableColors(Action<MenuItem> onColorSelected, ISelectableColorHost? host = null, bool useReferenceColors = false)
        {
            // Every colour item gets this same icon, so the items differ only in name and hex
            // string; changing this line changes the glyph of the whole colour menu at once.
            var colorIcon = AppIcon.VectorLine;

            // Select keeps palette order and ToList materialises the sequence at once, so the
            // returned list holds newly built MenuItem objects that are independent of the shared
            // palette. Each item receives the palette entry's Name and HexColor unchanged. For the
            // default palette the list starts with ("Red", ColorCodes.MaterialRed) and ends with
            // ("Blue Grey", "#607D8B").
            var menuItems = (useReferenceColors ?
                AllSelectableReferenceColors : AllSelectableColors)
                .Select(c => new MenuItem(onColorSelected, c.Name, c.HexColor, colorIcon))
                .ToList();

            // With a null host the list length equals the palette size, 13 or 12. With a host one
            // MoreColorsOption is appended after all palette colours, giving 14 or 13, and it is
            // always the last item. That item is built from the host alone, not from
            // onColorSelected. Because menuItems is a List<MenuItem>, MoreColorsOption has to be a
            // MenuItem for this Add to compile.
            if (host != null)
                menuItems.Add(new MoreColorsOption(host));

            // The concrete List is returned as IList, so a caller may add, remove or reorder
            // items; since the list is new on each call, such changes never reach other callers or
            // the palettes.
            return menuItems;
        }

        /// <summary>
        /// Returns the full icon catalogue as menu items. Each entry passes, in order, the shared
        /// callback, a label string, the AppIcon member to draw, and then one or more IconCategory
        /// values. The order of the Add calls is the order of the returned list. A new list and new
        /// items are built on every call, so calling this repeatedly is more costly than the colour
        /// method: it creates several hundred objects each time.
        /// </summary>
        public static IList<MenuItem> GetSelectableIcons(Action<MenuItem> onIconSelected)
        {
            // Starts empty and grows as entries are appended; List doubles its capacity when full,
            // so the many Add calls below cause a handful of reallocations rather than one per
            // entry.
            var list = new List<MenuItem>();

            // Each entry in this method passes IconCategory.All as its first category, followed by
            // one or more specific categories, so every icon carries All plus the categories
            // listed after it. This Pushpin entry is index 0 of the returned list. The first five
            // entries (Pushpin, Location, Location Circle, Person, Line) all carry only General
            // besides All.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pushpin",
                AppIcon.PushPin,
                IconCategory.All,
                IconCategory.General));

            // The label and the AppIcon member are separate arguments: the string "Location" is
            // what the item is given as its name, while AppIcon.Location decides the glyph.
            // Editing one doesn't change the other.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Location",
                AppIcon.Location,
                IconCategory.All,
                IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Location Circle",
                AppIcon.LocationCircle,
                IconCategory.All,
                IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Person",
                AppIcon.Person,
                IconCategory.All,
                IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Line",
                AppIcon.Line,
                IconCategory.All,
                IconCategory.General));

            // Forest is the first entry with two specific categories. Passing both
            // NaturalResources and Agriculture gives the one item both tags, so it is not
            // duplicated in the list; a second Add of the same icon would instead produce a
            // second, separate item, since nothing here removes duplicates.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Forest",
                AppIcon.Forest,
                IconCategory.All,
                IconCategory.NaturalResources, IconCategory.Agriculture));

            // The label "Pine Tree" maps to AppIcon.PineTreeIcon; labels are free text and need
            // not match the enum member name.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pine Tree",
                AppIcon.PineTreeIcon,
                IconCategory.All,
                IconCategory.NaturalResources, IconCategory.Agriculture));

            // From Barley down to Leaf the crop and plant entries carry Agriculture alone, with
            // one exception, Flower Outline, which also adds NaturalResources.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Barley",
                AppIcon.Barley,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Carrot",
                AppIcon.Carrot,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Chili Mild",
                AppIcon.ChiliMild,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Corn",
                AppIcon.Corn,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Grain",
                AppIcon.Grain,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fruit Cherries",
                AppIcon.FruitCherries,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fruit Pineapple",
                AppIcon.FruitPineapple,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fruit Watermelon",
                AppIcon.FruitWatermelon,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fruit Grapes",
                AppIcon.FruitGrapes,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fruit Grapes Outline",
                AppIcon.FruitGrapesOutline,
                IconCategory.All,
                 IconCategory.Agriculture));

            // "Food Apple" is passed with AppIcon.Apple and "Food Apple Outline" with
            // AppIcon.AppleOutline, another case where the label text is longer than the enum
            // member's name.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Food Apple",
                AppIcon.Apple,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Food Apple Outline",
                AppIcon.AppleOutline,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Flower",
                AppIcon.Flower,
                IconCategory.All,
                 IconCategory.Agriculture));

            // Flower Outline carries Agriculture and NaturalResources, while the filled Flower
            // just above carries Agriculture alone; filled and outline variants get their
            // categories one by one, with nothing tying a pair together.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Flower Outline",
                AppIcon.FlowerOutline,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Flower Tulip",
                AppIcon.FlowerTulip,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Flower Tulip Outline",
                AppIcon.FlowerTulipOutline,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Mushroom",
                AppIcon.Mushroom,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Leaf",
                AppIcon.Leaf,
                IconCategory.All,
                 IconCategory.Agriculture));

            // Grass and Sprout both list Agriculture and NaturalResources, whereas Forest and Pine
            // Tree list the same two in the opposite order; the entries write specific categories
            // in differing orders.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Grass",
                AppIcon.Grass,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sprout",
                AppIcon.Sprout,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.NaturalResources));

            // Sprout Outline carries NaturalResources alone, unlike Sprout just above, which also
            // carries Agriculture.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sprout Outline",
                AppIcon.SproutOutline,
                IconCategory.All,
                 IconCategory.NaturalResources));

            // Water Percent and Water Percent Alert sit under NaturalResources only, together with
            // Leaf Maple after them.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Water Percent",
                AppIcon.WaterPercent,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Water Percent Alert",
                AppIcon.WaterPercentAlert,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Leaf Maple",
                AppIcon.LeafMaple,
                IconCategory.All,
                 IconCategory.NaturalResources));

            // Greenhouse and Heat Wave carry Agriculture only; the run of Agriculture-only items
            // resumes at Watering Can and continues through Mower.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Greenhouse",
                AppIcon.Greenhouse,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Heat Wave",
                AppIcon.HeatWave,
                IconCategory.All,
                 IconCategory.Agriculture));

            // Spray is the first entry to carry Utilities, paired here with Agriculture.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Spray",
                AppIcon.Spray,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Utilities));

            // Sprinkler is the first entry to carry Irrigation and lists three specific categories
            // (Agriculture, Utilities, Irrigation), so it appears under each of them as well as
            // All.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sprinkler",
                AppIcon.Sprinkler,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Utilities, IconCategory.Irrigation));

            // Sprinkler Variant carries Irrigation alone, narrower than the plain Sprinkler before
            // it.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sprinkler Variant",
                AppIcon.SprinklerVariant,
                IconCategory.All,
                 IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Watering Can",
                AppIcon.WateringCan,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Watering Can Outline",
                AppIcon.WateringCanOutline,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Weather Cloudy",
                AppIcon.WeatherCloudy,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hydro Power",
                AppIcon.HydroPower,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pine Tree Fire",
                AppIcon.PineTreeFire,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Mower",
                AppIcon.Mower,
                IconCategory.All,
                 IconCategory.Agriculture));

            // Gate adds General to Agriculture, so it shares General with the first five entries.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Gate",
                AppIcon.Gate,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.General));

            // Water Outline lists five specific categories: Agriculture, Utilities, Irrigation,
            // NaturalResources and General, which is every specific category used in this method
            // except AlphaNumeric.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Water Outline",
                AppIcon.WaterOutline,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Utilities, IconCategory.Irrigation, IconCategory.NaturalResources, IconCategory.General));

            // From Fence through Bug Outline, covering fences, farm buildings, land rows,
            // livestock, bees and bugs, each entry carries Agriculture alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fence",
                AppIcon.Fence,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fence Electric",
                AppIcon.FenceElectric,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Barn",
                AppIcon.Barn,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Home Silo Outline",
                AppIcon.HomeSiloOutline,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Land Rows Horizontal",
                AppIcon.LandRowsHorizontal,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Land Rows Vertical",
                AppIcon.LandRowsVertical,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Horse",
                AppIcon.Horse,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                 "Bee",
                 AppIcon.Bee,
                 IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bee Flower",
                AppIcon.BeeFlower,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Beehive Outline",
                AppIcon.BeehiveOutline,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Cow",
                AppIcon.Cow,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pig",
                AppIcon.Pig,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sheep",
                AppIcon.Sheep,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bug",
                AppIcon.Bug,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bug Outline",
                AppIcon.BugOutline,
                IconCategory.All,
                 IconCategory.Agriculture));

            // From Fish through Dog each entry carries NaturalResources alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fish",
                AppIcon.Fish,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Spider Outline",
                AppIcon.SpiderOutline,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Snake",
                AppIcon.Snake,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Palm Tree",
                AppIcon.PalmTree,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pine Tree Box",
                AppIcon.PineTreeBox,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pine Tree Variant Outline",
                AppIcon.PineTreeVariantOutline,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bat",
                AppIcon.Bat,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bird",
                AppIcon.Bird,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bone",
                AppIcon.Bone,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Cat",
                AppIcon.Cat,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Dog",
                AppIcon.Dog,
                IconCategory.All,
                 IconCategory.NaturalResources));

            // Egg carries Agriculture and NaturalResources, while Egg Outline just after carries
            // NaturalResources alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Egg",
                AppIcon.Egg,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Egg Outline",
                AppIcon.EggOutline,
                IconCategory.All,
                 IconCategory.NaturalResources));

            // The label "Droplet" is paired with AppIcon.WaterDrop. It lists the same five
            // specific categories as Water Outline, written in a different order.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Droplet",
                AppIcon.WaterDrop,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.Utilities, IconCategory.NaturalResources, IconCategory.General));

            // Waves carries Irrigation, Utilities and Agriculture; the three arrowed Waves
            // variants that follow keep Utilities and Irrigation but swap Agriculture for
            // NaturalResources.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Waves",
                AppIcon.Waves,
                IconCategory.All,
                 IconCategory.Irrigation, IconCategory.Utilities, IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Waves Arrow Left",
                AppIcon.WavesArrowLeft,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation, IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Waves Arrow Right",
                AppIcon.WavesArrowRight,
               IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation, IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Waves Arrow Up",
                AppIcon.WavesArrowUp,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation, IconCategory.NaturalResources));

            // Snow carries NaturalResources and General, and Buoy after it carries General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Snow",
                AppIcon.Snow,
                IconCategory.All,
                 IconCategory.NaturalResources, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Buoy",
                AppIcon.Buoy,
                IconCategory.All,
                 IconCategory.General));

            // Hammer starts a block of tool entries. Hammer, Toolbox, the two screws and Ladder
            // carry Utilities alone, while Tools, the wrenches and Shovel also carry Irrigation.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hammer",
                AppIcon.Hammer,
                IconCategory.All,
                 IconCategory.Utilities));

            // The label "Tools" is paired with AppIcon.Screwdriver, so the label and the member
            // name differ here.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Tools",
                AppIcon.Screwdriver,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Wrench",
                AppIcon.Wrench,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Wrench Outline",
                AppIcon.WrenchOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Toolbox",
                AppIcon.Toolbox,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Screw Round Top",
                AppIcon.ScrewRoundTop,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Screw Flat Top",
                AppIcon.ScrewFlatTop,
                IconCategory.All,
                 IconCategory.Utilities));

            // The label "Shovel" is paired with AppIcon.ScrewdriverShovel.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Shovel",
                AppIcon.ScrewdriverShovel,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Ladder",
                AppIcon.Ladder,
                IconCategory.All,
                 IconCategory.Utilities));

            // Plug carries Utilities and Irrigation; Bolt, Gas and Bulb after it carry Utilities
            // alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Plug",
                AppIcon.Plug,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bolt",
                AppIcon.Bolt,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Gas",
                AppIcon.Gas,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bulb",
                AppIcon.Bulb,
                IconCategory.All,
                 IconCategory.Utilities));

            // Thermometer carries Utilities and General, while Thermometer Low carries Utilities
            // alone; Gauge then carries Utilities and Irrigation, and Compass Utilities alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Thermometer",
                AppIcon.Thermometer,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Thermometer Low",
                AppIcon.ThermometerLow,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Gauge",
                AppIcon.Gauge,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Compass",
                AppIcon.Compass,
                IconCategory.All,
                 IconCategory.Utilities));

            // The seven pipe and valve entries from Pipe through Valve Open each carry Utilities
            // and Irrigation.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pipe",
                AppIcon.Pipe,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pipe Disconnected",
                AppIcon.PipeDisconnected,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pipe Leak",
                AppIcon.PipeLeak,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Pipe Valve",
                AppIcon.PipeValve,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Valve",
                AppIcon.Valve,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Valve Closed",
                AppIcon.ValveClosed,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Valve Open",
                AppIcon.ValveOpen,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            // Water Pump adds Agriculture to Utilities and Irrigation, while Water Pump Off
            // carries just Utilities and Irrigation.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Water Pump",
                AppIcon.WaterPump,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Water Pump Off",
                AppIcon.WaterPumpOff,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            // Water Boiler carries General alone; Remote after it carries Utilities, Irrigation
            // and General.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Water Boiler",
                AppIcon.WaterBoiler,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Remote",
                AppIcon.Remote,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Connection",
                AppIcon.Connection,
                IconCategory.All,
                 IconCategory.Utilities));

            // The six entries from Lightning Bolt through Power Plug Outline each carry Utilities
            // and Irrigation; Connection before them carries Utilities alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Lightning Bolt",
                AppIcon.LightningBolt,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Lightning Bolt Circle",
                AppIcon.LightningBoltCircle,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Lightning Bolt Outline",
                AppIcon.LightningBoltOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Power Plug Battery",
                AppIcon.PowerPlugBattery,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Power Plug Battery Outline",
                AppIcon.PowerPlugBatteryOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Power Plug Outline",
                AppIcon.PowerPlugOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            // Power carries General alone, in contrast with the power-plug entries around it.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Power",
                AppIcon.Power,
                IconCategory.All,
                 IconCategory.General));

            // The solar and wind turbine entries, five in all, carry Utilities alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Solar Power",
                AppIcon.SolarPower,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Solar Power Variant",
                AppIcon.SolarPowerVariant,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Wind Turbine",
                AppIcon.WindTurbine,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Wind Turbine Alert",
                AppIcon.WindTurbineAlert,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Wind Turbine Check",
                AppIcon.WindTurbineCheck,
                IconCategory.All,
                 IconCategory.Utilities));

            // The four meter entries, electric and gas, filled and outline, each carry Utilities
            // and Irrigation.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Meter Electric",
                AppIcon.MeterElectric,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Meter Electric Outline",
                AppIcon.MeterElectricOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Meter Gas",
                AppIcon.MeterGas,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Meter Gas Outline",
                AppIcon.MeterGasOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.Irrigation));

            // The three Transmission Tower entries carry Utilities alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Transmission Tower",
                AppIcon.TransmissionTower,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Transmission Tower Export",
                AppIcon.TransmissionTowerExport,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Transmission Tower Import",
                AppIcon.TransmissionTowerImport,
                IconCategory.All,
                 IconCategory.Utilities));

            // Shield Lock Outline and the four lock entries after it carry General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Shield Lock Outline",
                AppIcon.ShieldLockOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Lock",
                AppIcon.Lock,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Lock Open",
                AppIcon.LockOpen,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Lock Open Outline",
                AppIcon.LockOpenOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Lock Outline",
                AppIcon.LockOutline,
                IconCategory.All,
                 IconCategory.General));

            // The three key entries carry Utilities and General.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Key Variant",
                AppIcon.KeyVariant,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Key Chain",
                AppIcon.KeyChain,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Key Chain Variant",
                AppIcon.KeyChainVariant,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));
            // CCTV and the two plain Boom Gate entries carry Utilities alone; Boom Gate Alert
            // Outline adds General.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "CCTV",
                AppIcon.CCTV,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Boom Gate",
                AppIcon.BoomGate,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Boom Gate Outline",
                AppIcon.BoomGateOutline,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Boom Gate Alert Outline",
                AppIcon.BoomGateAlertOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            // The vehicle entries are split: Vehicle, Caravan and Car Battery carry General, while
            // Car Pickup carries Agriculture.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Vehicle",
                AppIcon.Vehicle,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Car Pickup",
                AppIcon.CarPickup,
                IconCategory.All,
                 IconCategory.Agriculture));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Caravan",
                AppIcon.Caravan,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Car Battery",
                AppIcon.CarBattery,
                IconCategory.All,
                 IconCategory.General));

            // Train carries Utilities, NaturalResources and General; Subway and Railroad Light
            // after it carry Utilities alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Train",
                AppIcon.Train,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.NaturalResources, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Subway",
                AppIcon.Subway,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Railroad Light",
                AppIcon.RailroadLight,
                IconCategory.All,
                 IconCategory.Utilities));

            // Sign Yield and both Traffic Light entries carry Utilities alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sign Yield",
                AppIcon.SignYield,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Traffic Light",
                AppIcon.TrafficLight,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Traffic Light Outline",
                AppIcon.TrafficLightOutline,
                IconCategory.All,
                 IconCategory.Utilities));

            // From Airplane through Bridge the travel and outdoor entries carry General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Airplane",
                AppIcon.Airplane,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bicycle",
                AppIcon.Bicycle,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bike",
                AppIcon.Bike,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Walk",
                AppIcon.Walk,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sailboat",
                AppIcon.Sailboat,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Swim",
                AppIcon.Swim,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bridge",
                AppIcon.Bridge,
                IconCategory.All,
                 IconCategory.General));

            // Clip Edit and Document carry General, while the two Clipboard Edit entries carry
            // Utilities.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Clip Edit",
                AppIcon.ClipEdit,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Document",
                AppIcon.Document,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Clipboard Edit",
                AppIcon.ClipboardEdit,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Clipboard Edit Outline",
                AppIcon.ClipboardEditOutline,
                IconCategory.All,
                 IconCategory.Utilities));

            // Camera, Antenna and the two Video Wireless entries carry General; Video Input
            // Antenna adds Utilities.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Camera",
                AppIcon.Camera,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Antenna",
                AppIcon.Antenna,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Video Input Antenna",
                AppIcon.VideoInputAntenna,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Video Wireless",
                AppIcon.VideoWireless,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Video Wireless Outline",
                AppIcon.VideoWirelessOutline,
                IconCategory.All,
                 IconCategory.General));

            // From Attention through Bell the warning, alert and message entries carry General
            // alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Attention",
                AppIcon.Attention,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Block",
                AppIcon.Block,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alert",
                AppIcon.Alert,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alert Box",
                AppIcon.AlertBox,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alert Box Outline",
                AppIcon.AlertBoxOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alert Circle",
                AppIcon.AlertCircle,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alert Rhombus Outline",
                AppIcon.AlertRhombusOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alarm Light",
                AppIcon.AlarmLight,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hazard Lights",
                AppIcon.HazardLights,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Message Badge",
                AppIcon.MessageBadge,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Message Badge Outline",
                AppIcon.MessageBadgeOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bell",
                AppIcon.Bell,
                IconCategory.All,
                 IconCategory.General));

            // The happy, neutral and sad emoji carry General alone; Poop Emoji adds Utilities.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Happy Emoji",
                AppIcon.HappyEmoji,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Neutral Emoji",
                AppIcon.NeutralEmoji,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Sad Emoji",
                AppIcon.SadEmoji,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Poop Emoji",
                AppIcon.PoopEmoji,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            // Fire carries General, while Fire Hydrant carries Utilities.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fire",
                AppIcon.Fire,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fire Hydrant",
                AppIcon.FireHydrant,
                IconCategory.All,
                 IconCategory.Utilities));

            // The three Radioactive entries carry Utilities and General; Biohazard after them
            // carries General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Radioactive",
                AppIcon.Radioactive,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Radioactive Circle",
                AppIcon.RadioactiveCircle,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Radioactive Circle Outline",
                AppIcon.RadioactiveCircleOutline,
                IconCategory.All,
                 IconCategory.Utilities, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Biohazard",
                AppIcon.Biohazard,
                IconCategory.All,
                 IconCategory.General));

            // The six plain circle entries, Circle through Circle Outline, each carry Agriculture,
            // Irrigation and General.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle",
                AppIcon.Circle,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Double",
                AppIcon.CircleDouble,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Half",
                AppIcon.CircleHalf,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Half Full",
                AppIcon.CircleHalfFull,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Opacity",
                AppIcon.CircleOpacity,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Outline",
                AppIcon.CircleOutline,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            // Among the eight Circle Slice entries, Slice 2 and Slice 6 carry Agriculture,
            // Irrigation and General; the other six carry General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 1",
                AppIcon.CircleSlice1,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 2",
                AppIcon.CircleSlice2,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 3",
                AppIcon.CircleSlice3,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 4",
                AppIcon.CircleSlice4,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 5",
                AppIcon.CircleSlice5,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 6",
                AppIcon.CircleSlice6,
                IconCategory.All,
                 IconCategory.Agriculture, IconCategory.Irrigation, IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 7",
                AppIcon.CircleSlice7,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Circle Slice 8",
                AppIcon.CircleSlice8,
                IconCategory.All,
                 IconCategory.General));

            // From Rectangle through Cards Diamond Outline the shape entries carry General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Rectangle",
                AppIcon.Rectangle,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Rectangle Outline",
                AppIcon.RectangleOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Square",
                AppIcon.Square,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Square Outline",
                AppIcon.SquareOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Square Medium",
                AppIcon.SquareMedium,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Square Medium Outline",
                AppIcon.SquareMediumOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Square Opacity",
                AppIcon.SquareOpacity,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Triangle",
                AppIcon.Triangle,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Triangle Outline",
                AppIcon.TriangleOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Triangle Down",
                AppIcon.TriangleDown,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Triangle Down Outline",
                AppIcon.TriangleDownOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Rhombus",
                AppIcon.Rhombus,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Rhombus Medium",
                AppIcon.RhombusMedium,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Rhombus Medium Outline",
                AppIcon.RhombusMediumOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Rhombus Outline",
                AppIcon.RhombusOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Simple Shape Diamond",
                AppIcon.SimpleShapeDiamond,
                IconCategory.All,
                 IconCategory.General));

            // Vector Line uses the same AppIcon.VectorLine that GetSelectableColors gives every
            // colour item; choosing it here is a separate icon choice and has no effect on the
            // colour menu.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Vector Line",
                AppIcon.VectorLine,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Vector Polyline",
                AppIcon.VectorPolyline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Vector Square",
                AppIcon.VectorSquare,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Cards Diamond Outline",
                AppIcon.CardsDiamondOutline,
                IconCategory.All,
                 IconCategory.General));

            // Plus and Minus square carry AlphaNumeric, while Minus circled just after carries
            // Utilities.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Plus",
                AppIcon.Plus,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Minus square",
                AppIcon.MinusSquare,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Minus circled",
                AppIcon.MinusCircled,
                IconCategory.All,
                 IconCategory.Utilities));

            // The three Check entries and the two Swap entries after them carry General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Check",
                AppIcon.Check,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Check Circle",
                AppIcon.CheckCircle,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Check Circle Outline",
                AppIcon.CheckCircleOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Swap Horizontal Variant",
                AppIcon.SwapHorizontalVariant,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Swap Vertical Variant",
                AppIcon.SwapVerticalVariant,
                IconCategory.All,
                 IconCategory.General));

            // The eight directional arrows, the four Bold Box arrows and the four triple chevrons
            // from here through Chevron Triple Up carry General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Up Arrow",
                AppIcon.UpArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Down Arrow",
                AppIcon.DownArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Right Arrow",
                AppIcon.RightArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Left Arrow",
                AppIcon.LeftArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Top Right Arrow",
                AppIcon.TopRightArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Top Left Arrow",
                AppIcon.TopLeftArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bottom Left Arrow",
                AppIcon.BottomLeftArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Bottom Right Arrow",
                AppIcon.BottomRightArrow,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Arrow Up Bold Box",
                AppIcon.ArrowUpBoldBox,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Arrow Down Bold Box",
                AppIcon.ArrowDownBoldBox,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Arrow Right Bold Box",
                AppIcon.ArrowRightBoldBox,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Arrow Left Bold Box",
                AppIcon.ArrowLeftBoldBox,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Chevron Triple Down",
                AppIcon.ChevronTripleDown,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Chevron Triple Left",
                AppIcon.ChevronTripleLeft,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Chevron Triple Right",
                AppIcon.ChevronTripleRight,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Chevron Triple Up",
                AppIcon.ChevronTripleUp,
                IconCategory.All,
                 IconCategory.General));

            // The letter entries run A to Z in alphabetical order, one per letter, and each
            // carries AlphaNumeric alone; the label and the AppIcon member differ only by spacing,
            // e.g. "Alpha A Box Outline" and AppIcon.AlphaABoxOutline.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha A Box Outline",
                AppIcon.AlphaABoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha B Box Outline",
                AppIcon.AlphaBBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha C Box Outline",
                AppIcon.AlphaCBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha D Box Outline",
                AppIcon.AlphaDBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha E Box Outline",
                AppIcon.AlphaEBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha F Box Outline",
                AppIcon.AlphaFBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha G Box Outline",
                AppIcon.AlphaGBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha H Box Outline",
                AppIcon.AlphaHBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha I Box Outline",
                AppIcon.AlphaIBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha J Box Outline",
                AppIcon.AlphaJBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha K Box Outline",
                AppIcon.AlphaKBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha L Box Outline",
                AppIcon.AlphaLBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha M Box Outline",
                AppIcon.AlphaMBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha N Box Outline",
                AppIcon.AlphaNBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha O Box Outline",
                AppIcon.AlphaOBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha P Box Outline",
                AppIcon.AlphaPBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha Q Box Outline",
                AppIcon.AlphaQBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha R Box Outline",
                AppIcon.AlphaRBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha S Box Outline",
                AppIcon.AlphaSBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha T Box Outline",
                AppIcon.AlphaTBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha U Box Outline",
                AppIcon.AlphaUBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha V Box Outline",
                AppIcon.AlphaVBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha W Box Outline",
                AppIcon.AlphaWBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha X Box Outline",
                AppIcon.AlphaXBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha Y Box Outline",
                AppIcon.AlphaYBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Alpha Z Box Outline",
                AppIcon.AlphaZBoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            // The digit entries run from 0 through 10, eleven in all, each carrying AlphaNumeric
            // alone; 10 is a single icon, AppIcon.Numeric10BoxOutline, rather than two digits.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 0 Box Outline",
                AppIcon.Numeric0BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 1 Box Outline",
                AppIcon.Numeric1BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 2 Box Outline",
                AppIcon.Numeric2BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 3 Box Outline",
                AppIcon.Numeric3BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 4 Box Outline",
                AppIcon.Numeric4BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 5 Box Outline",
                AppIcon.Numeric5BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 6 Box Outline",
                AppIcon.Numeric6BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 7 Box Outline",
                AppIcon.Numeric7BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 8 Box Outline",
                AppIcon.Numeric8BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 9 Box Outline",
                AppIcon.Numeric9BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Numeric 10 Box Outline",
                AppIcon.Numeric10BoxOutline,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            // The Roman numeral entries run from 1 through 10, each carrying AlphaNumeric alone,
            // after the Arabic digits.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 1",
                AppIcon.RomanNumeral1,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 2",
                AppIcon.RomanNumeral2,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 3",
                AppIcon.RomanNumeral3,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 4",
                AppIcon.RomanNumeral4,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 5",
                AppIcon.RomanNumeral5,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 6",
                AppIcon.RomanNumeral6,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 7",
                AppIcon.RomanNumeral7,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 8",
                AppIcon.RomanNumeral8,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 9",
                AppIcon.RomanNumeral9,
                IconCategory.All,
                 IconCategory.AlphaNumeric));
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Roman Numeral 10",
                AppIcon.RomanNumeral10,
                IconCategory.All,
                 IconCategory.AlphaNumeric));

            // The five star entries and Flag carry General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Star",
                AppIcon.Star,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Star Three Points",
                AppIcon.StarThreePoints,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Star Three Points Outline",
                AppIcon.StarThreePointsOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Star Four Points Outline",
                AppIcon.StarFourPointsOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Star Outline",
                AppIcon.StarOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Flag",
                AppIcon.Flag,
                IconCategory.All,
                 IconCategory.General));

            // Paw carries NaturalResources and Fire Extinguisher Utilities, between runs of
            // General entries.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Paw",
                AppIcon.Paw,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Fire Extinguisher",
                AppIcon.FireExtinguisher,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Anchor",
                AppIcon.Anchor,
                IconCategory.All,
                 IconCategory.General));

            // From Hospital Box through Liquid Spot, apart from nothing else, each entry carries
            // General alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hospital Box",
                AppIcon.HospitalBox,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hospital Box Outline",
                AppIcon.HospitalBoxOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Wheelchair",
                AppIcon.Wheelchair,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Church Outline",
                AppIcon.ChurchOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Shopping Outline",
                AppIcon.ShoppingOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Coffin",
                AppIcon.Coffin,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Cross",
                AppIcon.Cross,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Shower Head",
                AppIcon.ShowerHead,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Silverware Variant",
                AppIcon.SilverwareVariant,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hexagon Outline",
                AppIcon.HexagonOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hexagram",
                AppIcon.Hexagram,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Hexagram Outline",
                AppIcon.HexagramOutline,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Liquid Spot",
                AppIcon.LiquidSpot,
                IconCategory.All,
                 IconCategory.General));

            // Filter and the faucet entry after it carry Irrigation alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Filter",
                AppIcon.Filter,
                IconCategory.All,
                 IconCategory.Irrigation));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Facuet",
                AppIcon.Faucet,
                IconCategory.All,
                 IconCategory.Irrigation));

            // Merge carries Utilities; Test Tube and Knife after it carry NaturalResources.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Merge",
                AppIcon.Merge,
                IconCategory.All,
                 IconCategory.Utilities));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Test Tube",
                AppIcon.TestTube,
                IconCategory.All,
                 IconCategory.NaturalResources));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Knife",
                AppIcon.Knife,
                IconCategory.All,
                 IconCategory.NaturalResources));

            // The weather entries Tornado and Windy, then Tsunami and Campfire, carry General
            // alone.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Weather Tornado",
                AppIcon.WeatherTornado,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Weather Windy",
                AppIcon.WeatherWindy,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Tsunami",
                AppIcon.Tsunami,
                IconCategory.All,
                 IconCategory.General));

            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Campfire",
                AppIcon.Campfire,
                IconCategory.All,
                 IconCategory.General));

            // Chart Sankey Variant is the last entry and so the last item in the returned list;
            // new icons appended below it would follow it in that order.
            list.Add(new SelectableIconMenuItem(onIconSelected,
                "Chart Sankey Variant",
                AppIcon.ChartSankeyVariant,
                IconCategory.All,
                 IconCategory.General));

            // The list is returned as IList and is new on each call, so a caller may filter, sort
            // or trim it freely without touching later calls.
            return list;
        }
    }
}
