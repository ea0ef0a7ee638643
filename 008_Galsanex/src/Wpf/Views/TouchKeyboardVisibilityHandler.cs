/*
 * Delegate that receives a window and the rectangle of it that is occluded.
 */
using System.Windows;

namespace Galsanex.Wpf.Views;

public delegate void TouchKeyboardVisibilityHandler(Window occludedWindow, Rect occludedRect);
