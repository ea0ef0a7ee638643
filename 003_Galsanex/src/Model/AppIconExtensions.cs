/*
 * Translates AppIcon values to and from other enums and to a font glyph. Shape icons are told
 * apart from other icons by a negative underlying value, and glyph icons by a value inside a fixed
 * code point range. The two shape mappings pair the same members in both directions. They differ
 * on unknown input: ToShapeType falls back to Circle, while ToAppIcon throws.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using GARRINIX.Devices.Configurations;

namespace Galsanex.Model;

public static class AppIconExtensions
{
    /// <summary>
    /// The sign of the underlying integer is the whole test. An icon backed by -3 returns true, and
    /// any icon backed by zero or a positive value returns false.
    /// </summary>
    public static bool IsShapeIcon(this AppIcon icon)
    {
        return (int)icon < 0;
    }

    public static SimpleShapeType ToShapeType(this AppIcon icon)
    {
        switch (icon)
        {
            case AppIcon.SimpleShapeDiamond: return SimpleShapeType.Diamond;
            case AppIcon.SimpleShapeSquare: return SimpleShapeType.Square;
            case AppIcon.SimpleShapeDot: return SimpleShapeType.Dot;
            case AppIcon.SimpleShapePlus: return SimpleShapeType.Plus;
            case AppIcon.SimpleShapeTriangle: return SimpleShapeType.Triangle;
            case AppIcon.SimpleShapeX: return SimpleShapeType.X;
            case AppIcon.SimpleShapeStar: return SimpleShapeType.Star;
            case AppIcon.SimpleShapeBore: return SimpleShapeType.Bore;
            case AppIcon.SimpleShapePentagon: return SimpleShapeType.Pentagon;
            case AppIcon.SimpleShapeHexagon: return SimpleShapeType.Hexagon;
            case AppIcon.SimpleShapeOctagon: return SimpleShapeType.Octagon;
            case AppIcon.SimpleShapeRhombus: return SimpleShapeType.Rhombus;
            case AppIcon.SimpleShapeStar4: return SimpleShapeType.Star4;
            case AppIcon.SimpleShapeDiamond2: return SimpleShapeType.Diamond2;
            case AppIcon.SimpleShapeSquareCircle: return SimpleShapeType.SquareCircle;
            case AppIcon.SimpleShapeHalfCircle: return SimpleShapeType.HalfCircle;
            case AppIcon.SimpleShapeBullseye: return SimpleShapeType.Bullseye;
            // The names differ here: RadioCircle maps to Radiobox, and ToAppIcon maps it back the
            // same way.
            case AppIcon.SimpleShapeRadioCircle: return SimpleShapeType.Radiobox;
            case AppIcon.SimpleShapeValve: return SimpleShapeType.Valve;
            case AppIcon.SimpleShapeFocus: return SimpleShapeType.Focus;
            // SimpleShapeCircle has no case of its own and lands here. So does every non-shape
            // icon, so for example a glyph icon also yields Circle.
            default: return SimpleShapeType.Circle;
        }
    }
    
    public static AppIcon ToAppIcon(this SimpleShapeType shape)
    {
        switch(shape)
        {
            case SimpleShapeType.Circle: return AppIcon.SimpleShapeCircle;
            case SimpleShapeType.Square: return AppIcon.SimpleShapeSquare;
            case SimpleShapeType.Dot: return AppIcon.SimpleShapeDot;
            case SimpleShapeType.Plus: return AppIcon.SimpleShapePlus;
            case SimpleShapeType.X: return AppIcon.SimpleShapeX;
            case SimpleShapeType.Triangle: return AppIcon.SimpleShapeTriangle;
            case SimpleShapeType.Diamond: return AppIcon.SimpleShapeDiamond;
            case SimpleShapeType.Star: return AppIcon.SimpleShapeStar;
            case SimpleShapeType.Bore: return AppIcon.SimpleShapeBore;
            case SimpleShapeType.Pentagon: return AppIcon.SimpleShapePentagon;
            case SimpleShapeType.Hexagon: return AppIcon.SimpleShapeHexagon;
            case SimpleShapeType.Octagon: return AppIcon.SimpleShapeOctagon;
            case SimpleShapeType.Rhombus: return AppIcon.SimpleShapeRhombus;
            case SimpleShapeType.Star4: return AppIcon.SimpleShapeStar4;
            case SimpleShapeType.Diamond2: return AppIcon.SimpleShapeDiamond2;
            case SimpleShapeType.SquareCircle: return AppIcon.SimpleShapeSquareCircle;
            case SimpleShapeType.HalfCircle: return AppIcon.SimpleShapeHalfCircle;
            case SimpleShapeType.Bullseye: return AppIcon.SimpleShapeBullseye;
            case SimpleShapeType.Radiobox: return AppIcon.SimpleShapeRadioCircle;
            case SimpleShapeType.Valve: return AppIcon.SimpleShapeValve;
            case SimpleShapeType.Focus: return AppIcon.SimpleShapeFocus;
            // Only an undefined value, such as an integer cast to the enum, reaches this throw,
            // since every named shape above has a case.
            default: throw new ArgumentOutOfRangeException(nameof(shape), shape, null);
        }
    }
    
    /// <summary>
    /// None maps to None so callers can pass a purpose that has no icon. Any purpose not listed
    /// throws.
    /// </summary>
    public static AppIcon ToAppIcon(this ButtonPartPurpose buttonPartPurpose)
    {
        switch(buttonPartPurpose)
        {
            case ButtonPartPurpose.None: return AppIcon.None;
            case ButtonPartPurpose.Add: return AppIcon.Plus;
            case ButtonPartPurpose.Delete: return AppIcon.Trash;
            case ButtonPartPurpose.Download: return AppIcon.Download;
            case ButtonPartPurpose.Edit: return AppIcon.Pencil;
            default: throw new ArgumentOutOfRangeException(nameof(buttonPartPurpose), buttonPartPurpose, null);
        }
    }

    /// <summary>
    /// The glyph of an icon whose value is a Material Design Icons code point (the private use
    /// plane from U+F0000); null for every other icon.
    /// </summary>
    public static string? ToMaterialIconFont(this AppIcon icon)
    {
        return (int)icon is >= 0xF0000 and <= 0xFFFFD ? char.ConvertFromUtf32((int)icon) : null;
    }
}
