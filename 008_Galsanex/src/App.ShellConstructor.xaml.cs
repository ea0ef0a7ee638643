/*
 * Sets how the Android window reacts to the on-screen keyboard according to device idiom, then
 * loads the XAML resources and installs AppShell as the root page; if that startup fails, the
 * process closes its main window and exits.
 */
using System;
using System.Diagnostics;
using GARRINIX.Geometry;
using NLog;
using Galsanex.MapDesign;
using Galsanex.ViewModel.MapDesign;
using Xamarin.CommunityToolkit.Markup;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.Framework;
using Galsanex.Framework.Packages;
using Galsanex.Storage;
using Galsanex.ViewModel.Project;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Galsanex.Views;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace Galsanex
{
   public partial class App : Application
   {
      public App()
      {
         // Idioms other than tablet and phone, such as desktop or TV, get no soft-input setting.
         if(Device.Idiom == TargetIdiom.Tablet)
            On<Android>().SetAdjustNothing();
	      else if(Device.Idiom == TargetIdiom.Phone)
	      {
		      On<Android>().UseWindowSoftInputModeAdjust(Xamarin.Forms.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Pan);
	      }

         // Any exception from InitializeComponent or AppShell ends the process with exit code 0,
         // so a failed startup looks like a normal exit.
         try
         {
            InitializeComponent();
            MainPage = new AppShell();
         }
         catch(Exception)
         {
            Process.GetCurrentProcess().CloseMainWindow();
            Environment.Exit(0);
         }
      }
   }
}
