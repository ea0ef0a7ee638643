/*
 * Picks syntax-highlighting colors for expression elements, switching between a dark and a light
 * palette based on how bright the editor background is.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using DevExpress.Data.Controls.ExpressionEditor;
using Color = System.Drawing.Color;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    public class ExpressionEditorColorProvider : IExpressionEditorColorProvider
    {
        internal ExpressionEditorControl ActualExpressionEditor { get; set; }
        private bool isDark;

        public virtual Color GetColorForElement(ExpressionElementKind elementKind)
        {
            if (ActualExpressionEditor != null)
            {
                var parentWindow = Window.GetWindow(ActualExpressionEditor);
                // Uses the first non-null of the rich edit's AutoBackground, the editor's
                // Background and the window's Background. Only a SolidColorBrush is measured. For
                // any other brush, or with no editor, isDark keeps its last value, which is false
                // at first.
                var background = ActualExpressionEditor.richEdit.AutoBackground ?? ActualExpressionEditor.Background ?? parentWindow.Background;
                var brush = background as SolidColorBrush;
                if (brush != null)
                {
                    var color = brush.Color;
                    var maximal = Math.Max(Math.Max(color.R, color.G), color.B);
                    var minimal = Math.Min(Math.Min(color.R, color.G), color.B);
                    // This is HSL lightness on a 0–255 scale with integer division. For RGB (200,
                    // 100, 50) it is (200 + 50) / 2 = 125, which is below 128, so the dark palette
                    // is chosen.
                    var lightLevel = (maximal + minimal) / 2;
                    isDark = lightLevel < 128;
                }
            }
            switch (elementKind)
            {
                case ExpressionElementKind.FunctionName:
                    return isDark ? Color.FromArgb(255, 228, 124, 2) : Color.FromArgb(255, 228, 124, 2);
                case ExpressionElementKind.Error:
                    return isDark ? Color.FromArgb(255, 234, 25, 25) : Color.FromArgb(255, 214, 5, 5);
                case ExpressionElementKind.String:
                    return isDark ? Color.FromArgb(255, 83, 156, 68) : Color.FromArgb(255, 63, 136, 48);
                case ExpressionElementKind.Keyword:
                    return isDark ? Color.FromArgb(255, 117, 163, 255) : Color.FromArgb(255, 27, 73, 165);
                case ExpressionElementKind.Default:
                    return isDark ? Color.FromArgb(255, 164, 164, 164) : Color.FromArgb(255, 64, 64, 64);
                case ExpressionElementKind.Identifier:
                    return isDark ? Color.FromArgb(255, 164, 164, 164) : Color.FromArgb(255, 64, 64, 64);
                default:
                    // Any element kind without a case throws ArgumentOutOfRangeException.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
