/*
 * Shows one AppIcon by building a child element and setting it as this control's Content. Changing
 * Icon or ShowBackgroundEllipse rebuilds the child through GetIconControl, while IconColor and
 * IconSize only restyle the child held in _iconControl. Shape icons become shape controls; the
 * rest become a FontIcon or CircleFontIcon, whose font family and glyph GetGlyphInfo picks from
 * the enum's integer value. Change callbacks run only when a value changes, so no child is built
 * while Icon and ShowBackgroundEllipse keep their defaults.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Xpf.Core.Native;
using Mvvm.Core;
using Galsanex.Model;

namespace Galsanex.Wpf.Views.Icons {
    public class AppIconView : UserControl, IView {
        object IView.DataContext { get => DataContext; set => DataContext = value; }

        #region Icon Dependency Property
        /// <summary>
        /// All four properties share OnDependencyPropertyChanged, which dispatches on the property
        /// name.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(AppIcon), typeof(AppIconView), new PropertyMetadata(AppIcon.None, OnDependencyPropertyChanged));
        public AppIcon Icon {
            get => (AppIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
        #endregion
        #region IconColor Dependency Property
        public static readonly DependencyProperty IconColorProperty = DependencyProperty.Register(nameof(IconColor), typeof(Brush), typeof(AppIconView), new PropertyMetadata(null, OnDependencyPropertyChanged));
        public Brush IconColor {
            get => (Brush)GetValue(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }
        #endregion
        #region IconSize Dependency Property
        public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(nameof(IconSize), typeof(Double), typeof(AppIconView), new PropertyMetadata(DefaultIconSize, OnDependencyPropertyChanged));
        public Double IconSize {
            get => (Double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }
        #endregion
        #region ShowBackgroundEllipse Dependency Property
        public static readonly DependencyProperty ShowBackgroundEllipseProperty = DependencyProperty.Register(nameof(ShowBackgroundEllipse), typeof(Boolean), typeof(AppIconView), new PropertyMetadata(false, OnDependencyPropertyChanged));
        public Boolean ShowBackgroundEllipse {
            get => (Boolean)GetValue(ShowBackgroundEllipseProperty);
            set => SetValue(ShowBackgroundEllipseProperty, value);
        }
        #endregion

        /// <summary>
        /// Serves as both the IconSize default and GetIconControl's default size; because it is
        /// const, it can appear in the metadata above.
        /// </summary>
        private const double DefaultIconSize = 20;
        /// <summary>
        /// Applied only to Helvetica glyphs in UpdateIconSize.
        /// </summary>
        private const double MaterialMarginRatio = 0.167;
        private static readonly FontFamily HelveticaFontFamily = new FontFamily("Helvetica");
        private static readonly FontFamily MaterialFontFamily = new FontFamily(new Uri("pack://application:,,,/") , "./Resources/#Material Design Icons");
        private static readonly FontFamily SegoMdlFontFamily = new FontFamily("Segoe MDL2 Assets");
        private static readonly FontFamily WingDingsFontFamily = new FontFamily("WingDings");
        /// <summary>
        /// Holds the current child, null until the first rebuild; each rebuild replaces it.
        /// </summary>
        private FrameworkElement _iconControl;

        /// <summary>
        /// Shape icons win first, then font glyphs.
        /// </summary>
        public static FrameworkElement GetIconControl(AppIcon iconType, double iconSize = DefaultIconSize, bool showEllipse = false) {
            // Shapes ignore iconSize here; UpdateIcon sizes them afterwards through
            // UpdateIconSize.
            if (iconType.IsShapeIcon()) {
                if(showEllipse) return new CircleBackgroundShapeIcon { Shape = iconType.ToShapeType() };
                return new ShapeIconView { ShapeType = iconType.ToShapeType() };
            }

            // (the vector-icon branch, VectorIcons/VectorIconElements, is left out: those types are in none of the projects)
            var (fontFamily, glyph) = GetGlyphInfo(iconType);

            var fontIcon = showEllipse ? new CircleFontIcon() : new FontIcon();
            fontIcon.FontSize = iconSize;
            fontIcon.Text = glyph;
            fontIcon.FontFamily = fontFamily;
            return fontIcon;
        }

        private static (FontFamily fontFamily, string glyph) GetGlyphInfo(AppIcon appIcon) {
            // A Material mapping wins over every codepoint rule below.
            var materialIconFromFontIconType = appIcon.ToMaterialIconFont();
            if (materialIconFromFontIconType != null) return (MaterialFontFamily, materialIconFromFontIconType);

            //Reflecting on the enums is too slow so we're just going to throw a hard-coded cast on it.
            int codepoint = (int)appIcon;

            // Negative values without a Material mapping get a fixed placeholder glyph.
            if(codepoint < 0) return (MaterialFontFamily, "\uDB80\uDEED"); //place holder 

            FontFamily fontFamily;
            // Checks run in order: a Fontello code wins, then Segoe MDL2 for 59136 to 63011, then
            // WingDings for 1000001 to 1009998 minus 1000000 (1000065 becomes 65), and otherwise
            // Helvetica.
            if (Fontello.Icons.ContainsKey(codepoint))
                fontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Resources/#fontello");
            else if (codepoint is >= 59136 and < 63012)
                fontFamily = SegoMdlFontFamily;
            else if (codepoint is > 1000000 and < 1009999) {
                codepoint -= 1000000;
                fontFamily = WingDingsFontFamily;
            } else {
                // Values 1001 to 1998 drop by 1000, so 1065 draws code point 65; other values pass
                // through unchanged.
                if (codepoint < 1999 && codepoint > 1000) codepoint -= 1000;
                fontFamily = HelveticaFontFamily;
            }
            
            // ConvertFromUtf32 throws for values above 0x10FFFF or in the surrogate range.
            var glyph = char.ConvertFromUtf32(codepoint);
            return (fontFamily, glyph);
        }

        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var icon = (AppIconView)d;
            switch (e.Property.Name) {
                case nameof(Icon):
                    icon.OnIconChanged(e);
                    break;
                case nameof(IconColor):
                    icon.UpdateIconColor();
                    break;
                case nameof(IconSize):
                    icon.UpdateIconSize();
                    break;
                // The ellipse choice changes the control type, so it needs a full rebuild like a
                // change of Icon.
                case nameof(ShowBackgroundEllipse):
                    icon.OnIconChanged(e);
                    break;
            }
        }

        private void OnIconChanged(DependencyPropertyChangedEventArgs e) {
            if (!ReferenceEquals(e.NewValue, e.OldValue)) UpdateIcon();
        }

        private void UpdateIcon() {
            _iconControl = GetIconControl(Icon, IconSize, ShowBackgroundEllipse);
            // SetCurrentValue changes Content without discarding a binding or local value on it.
            SetCurrentValue(ContentControl.ContentProperty, _iconControl);
            // Without a color, the new child keeps its own default foreground.
            if (IconColor != null) UpdateIconColor();
            UpdateIconSize();
        }

        private void UpdateIconColor() {
            // Foreground goes to any child; a ShapeIconView also gets the brush as its Fill.
            _iconControl?.SetValue(Control.ForegroundProperty, IconColor);
            if(_iconControl is ShapeIconView shapeIconView) shapeIconView.SetValue(ShapeIconView.FillProperty, IconColor);
        }

        private void UpdateIconSize() {
            if (_iconControl == null) return;
            if (_iconControl is FontIcon fontIcon) {
                var fontSize = IconSize;
                // Helvetica glyphs shrink by about 16.7% and round up, so a size of 20 gives
                // Ceiling(16.66) = 17.
                if (fontIcon.FontFamily.Source == HelveticaFontFamily.Source) {
                    fontSize = Math.Ceiling(IconSize - IconSize * MaterialMarginRatio);//24 -> 20; 30 -> 25 (Math.Ceiling)
                }
                fontIcon.FontSize = fontSize;
                // A CircleFontIcon gets a square width and height equal to the font size, but only
                // while this view's Width and Height are both unset.
                if (fontIcon is CircleFontIcon && Width.IsNaN() && Height.IsNaN()) {
                    fontIcon.Width = fontSize;
                    fontIcon.Height = fontSize;
                }
            } else {
                // Non-font children, such as shapes, take the full IconSize as their fixed width
                // and height.
                _iconControl.Width = IconSize;
                _iconControl.Height = IconSize;
            }
        }
    }
}
