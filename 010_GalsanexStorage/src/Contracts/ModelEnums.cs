namespace Galsanex.Storage.Model
{
    /// <summary>
    /// The basic type a trait stores its values as. Each has its value types in Model/TraitValueTypes.
    /// Stored as its number in the trait table.
    /// </summary>
    public enum DataType
    {
        String = 0,
        Number = 1,
        Decimal = 2,
        Bool = 3,
        DateTime = 4,
        GeoSpatial = 5,
        Link = 6,
        Blob = 7,
        Attachment = 8,
        Logic = 9,
        Date = DateTime,
        Time = 11,
        LinkList = 12,
        List = 13,
        SelectList = 14,
        FormData = 15,
        Form = 16,
        Mixed = 17,
    }
}

namespace Galsanex.Storage.Model.MetaData
{
    /// <summary>
    /// The workspace (screen) a record type or project opens in.
    /// </summary>
    public enum WorkspaceType
    {
        Auto = 0,
        Undefined,
        None,
        /// <summary>The tabs worked out from the data, as <see cref="Auto"/> (the map's View asks for it).</summary>
        Default = Auto,
        List = 4,
        Map,
        Details,
        ProjectDetails,
        RecordDetails,
        RecordViewer,
        History,
        Todo,
        Inspection,
        Home,
        Find,
        Search,
        Origin,
        Mobile,
        Desktop,
        Web,
        FieldTools,
        Manage,
        Groups,
        Equipment,
        Attachments,
        Notes,
        Stage,
        Rows,
        FixedRows,
        ListSelection,
        Blank,
        Calendar,
    }

    /// <summary>
    /// Where a trait's default value comes from.
    /// </summary>
    public enum DefaultValueStrategy
    {
        None = 0,
        DefaultValue,
        Predefined,
        Fixed,
        AssignDefault,
        User,
        Recent,
        Retained,
        PreviewLast,
        RecordUuid,
    }

    /// <summary>
    /// The default a date trait starts with.
    /// </summary>
    public enum DateTraitDefaultType
    {
        Now = 0,
        Current,
        RecordedDate,
        TraitDateTime,
    }

    /// <summary>
    /// The style properties a style override may set (combined as flags).
    /// </summary>
    [Flags]
    public enum StyleProperties
    {
        None = 0,
        Color = 1,
        Icon = 1 << 1,
        IconSelectionOnly = 1 << 2,
        Opacity = 1 << 3,
        Scale = 1 << 4,
        StrokeThickness = 1 << 5,
        LineStyle = 1 << 6,
        RecordType = 1 << 7,
        TeamOverride = 1 << 8,
        Default = Color | Icon,
    }

    /// <summary>
    /// Stroke thickness choices; ToStrokeThickness turns them into a width.
    /// </summary>
    public enum StrokeThicknessOption
    {
        None = 0,
        Thin,
        MediumThin,
        Medium,
        Thick,
    }

    /// <summary>
    /// The keyboard a text trait asks for.
    /// </summary>
    public enum InputScope
    {
        Default = 0,
        Url, FullFilePath, FileName, EmailUserName, EmailSmtpAddress, EmailNameOrAddress, LogOnName,
        PersonalFullName, PersonalNamePrefix, PersonalGivenName, PersonalMiddleName, PersonalSurname, PersonalNameSuffix,
        PostalAddress, PostalCode, AddressStreet, AddressStateOrProvince, AddressCity, AddressCountryName, AddressCountryShortName, AddressPostalCode,
        CurrencyAmountAndSymbol, CurrencyAmount,
        Date, DateMonth, DateDay, DateYear, DateMonthName, DateDayName,
        Digits, Number, OneChar, Password,
        TelephoneNumber, TelephoneCountryCode, TelephoneAreaCode, TelephoneLocalNumber,
        Time, TimeHour, TimeMinorSec,
        NumberFullWidth, AlphanumericHalfWidth, AlphanumericFullWidth,
        Xml, Srgs, RegularExpression, PhraseList, NumbersAndPunctuation, NumberPad, DecimalValue,
    }
}

namespace Galsanex.Storage.Model.Logic
{
    /// <summary>
    /// What a conditional action does to its target trait when its condition holds.
    /// </summary>
    public enum ConditionalActionType
    {
        Show = 0,
        Hide,
        ShowFields,
        HideFields,
        SetValue,
        Set,
        RequireValue,
        Require,
        MakeRequired,
        OptionalValue,
        MakeUnrequired,
        MakeNotRequired,
        Unrequire,
        Style,
        SetStyle,
        DisplayStyle,
        RemoveStyle,
        ResetStyle,
        ClearStyle,
        StyleClear,
        CompleteForm,
        Enable,
        Disable,
        RunScript,
    }

    /// <summary>
    /// How filters are combined.
    /// </summary>
    public enum LogicOperator
    {
        And = 0,
        Or = 1,
    }
}

namespace Galsanex.Storage.Model.TraitData
{
    /// <summary>
    /// Named trait value types (Trait.ValueType numbers) that the program tests for.
    /// </summary>
    public static class TraitType
    {
        public const int String = (int)TraitValueTypes.StringValueTypes.Default;
        public const int Barcode = (int)TraitValueTypes.StringValueTypes.NumericText;
        public const int Integer = (int)TraitValueTypes.NumberValueTypes.Default;
        public const int SequenceNumber = (int)TraitValueTypes.NumberValueTypes.Sequence;
        public const int Date = (int)TraitValueTypes.DateTimeValueTypes.Default;
        public const int Geopoint = (int)TraitValueTypes.GeoSpatialValueTypes.Point;
        public const int Record = (int)TraitValueTypes.LinkValueTypes.Default;
        public const int Column = (int)TraitValueTypes.LinkValueTypes.List;
        public const int Section = (int)TraitValueTypes.LinkValueTypes.Subsection;
        public const int RelatedRecord = (int)TraitValueTypes.LinkValueTypes.RelatedTable;
        public const int Relationship = (int)TraitValueTypes.LinkValueTypes.RelatedTable;
    }
}

namespace Galsanex.Models
{
    /// <summary>
    /// Named trait value types (Trait.ValueType numbers) beyond the per-data-type value types.
    /// </summary>
    public static class TraitValueType
    {
        public const int Value = 0;
        public const int NumberArray = (int)Galsanex.Storage.Model.TraitValueTypes.NumberValueTypes.List;
        public const int RecordArray = (int)Galsanex.Storage.Model.TraitValueTypes.LinkValueTypes.Subsection;
        public const int MultiSpatial = (int)Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.MultiGeometry;
        public const int Link = (int)Galsanex.Storage.Model.TraitValueTypes.LinkValueTypes.List;
        public const int SelectList = (int)Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.SelectList;
        public const int Notes = (int)Galsanex.Storage.Model.TraitValueTypes.StringValueTypes.MultilineText;
        public const int Method = (int)Galsanex.Storage.Model.TraitValueTypes.LogicValueTypes.ConditionalLogic;
        public const int RecordParents = 20;
    }
}

namespace Galsanex
{
    /// <summary>
    /// Size steps for map symbols; ToScaleRatio turns them into a factor.
    /// </summary>
    public enum ScaleSizeOption
    {
        Automatic = -1,
        Normal = 0,
        ExtraSmall,
        Small,
        Large,
        ExtraLarge,
    }

    /// <summary>
    /// Line styles of map strokes (StyleMetaData.LineStyle).
    /// </summary>
    public enum StrokeStyle
    {
        Solid = 0,
        Dashed,
        Dotted,
        DashDotted,
        DotDash,
        Dash,
    }
}
