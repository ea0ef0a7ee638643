/*
 * Builds the About page's whole visual tree in code: a background image fills a grid, and a
 * scrolling translucent frame of labels sits over it. The labels' text, visibility and tap
 * commands bind by property name to whatever BindingContext the page receives, using
 * AboutViewModel member names. InitializeComponent registers a shared label style in the page's
 * Resources before any helper looks it up. The helpers resolve colours and styles through
 * FindResource. Tapping the version label broadcasts the current binding context.
 */
using CommunityToolkit.Mvvm.Messaging;
using Galsanex.Properties;
using Galsanex.Themes;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// This page provides general information about the application and its
    /// license.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPageWithCustomToolbar
    {
        private Image BackgroundGraphic;

        public AboutPage()
        {
            Title = StringResources.About;

            InitializeComponent();
        }

        #region Methods

        /// <summary>
        /// The style entry must be added before CreateLinkLabel or CreateCommandLabel runs, or
        /// their lookup falls back to application resources.
        /// </summary>
        private void InitializeComponent()
        {
            Title = StringResources.About;
            AutomationId = "AboutPage";

            Resources.Add("HyperlinkContainerLabelStyle", new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter { Property = View.MarginProperty, Value = new Thickness(4) },
                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center },
                    new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.WordWrap }
                }
            });

            BackgroundGraphic = new Image
            {
                Aspect = Aspect.AspectFill,
                Source = ImageSource.FromUri(new System.Uri("https://www.vendor.example/images/banners/Galsanex_Header_XL.jpg"))
            };

            var companyLink = CreateHyperlinkSpan(16);
            companyLink.SetBinding(Span.TextProperty, nameof(AboutViewModel.CompanyName));
            companyLink.SetBinding(HyperlinkSpan.UrlProperty, nameof(AboutViewModel.CompanyWebsite));

            var copyrightSpan = new Span { FontSize = 11, LineHeight = 1 };
            copyrightSpan.SetBinding(Span.TextProperty, nameof(AboutViewModel.CopyrightInfo));

            var titleLabel = new Label
            {
                Margin = new Thickness(4),
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span { FontSize = 30, Text = StringResources.AppName },
                        new Span { Text = System.Environment.NewLine },
                        new Span { FontSize = 14, Text = " by " },
                        companyLink,
                        new Span { Text = System.Environment.NewLine },
                        copyrightSpan
                    }
                }
            };

            var versionLabel = CreateInfoLabel("VersionNumber", nameof(AboutViewModel.VersionNumber));
            var advancedModeTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            advancedModeTap.Tapped += WhenAdvancedModeIsTapped;
            versionLabel.GestureRecognizers.Add(advancedModeTap);

            var licenseExpirationLabel = CreateInfoLabel("LicenseExpiration", nameof(AboutViewModel.LicenseExpiration));
            licenseExpirationLabel.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding(nameof(AboutViewModel.InTrialPeriod), converter: (IValueConverter)FindResource("InvertedBoolConverter")));

            var trialExpirationLabel = CreateInfoLabel("TrialExpiration", nameof(AboutViewModel.TrialExpiration));
            trialExpirationLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AboutViewModel.InTrialPeriod));

            var supportPhoneLink = CreateHyperlinkSpan(20);
            supportPhoneLink.SetBinding(Span.TextProperty, nameof(AboutViewModel.SupportPhone));
            supportPhoneLink.SetValue(HyperlinkSpan.UrlProperty, "tel:555-555-0100");

            var supportEmailLink = CreateHyperlinkSpan(16);
            supportEmailLink.Text = "support@vendor.example";
            supportEmailLink.SetValue(HyperlinkSpan.UrlProperty, "mailto:support@vendor.example");

            var trainingLink = CreateHyperlinkSpan(16);
            trainingLink.Text = "Training Topics";
            trainingLink.SetValue(HyperlinkSpan.UrlProperty, "https://www.vendor.example/support/galsanex-training");

            var supportLabel = CreateLinkLabel(
                new Span { FontSize = 14, Text = "Support: " },
                supportPhoneLink,
                new Span { Text = System.Environment.NewLine },
                new Span { FontSize = 11, Text = System.Environment.NewLine },
                supportEmailLink,
                new Span { Text = System.Environment.NewLine },
                new Span { Text = System.Environment.NewLine },
                trainingLink);

            var agreementLink = CreateHyperlinkSpan(16);
            agreementLink.Text = "User Agreement";
            agreementLink.SetValue(HyperlinkSpan.UrlProperty, "https://www.vendor.example/company/galsanex-agreement");

            var thirdPartyLink = CreateHyperlinkSpan(16);
            thirdPartyLink.Text = "Third Party Licenses";
            thirdPartyLink.SetValue(HyperlinkSpan.UrlProperty, "https://galsanex-backend.vendor.example/content/thirdpartynotices.html");

            var details = new StackLayout { Spacing = 0 };
            details.Children.Add(titleLabel);
            details.Children.Add(versionLabel);
            details.Children.Add(CreateInfoLabel("ActiveUserName", nameof(AboutViewModel.ActiveUserName)));
            details.Children.Add(CreateInfoLabel("LicenseType", nameof(AboutViewModel.LicenseType)));
            details.Children.Add(CreateInfoLabel("LicenseStatus", nameof(AboutViewModel.LicenseStatus)));
            details.Children.Add(licenseExpirationLabel);
            details.Children.Add(trialExpirationLabel);
            details.Children.Add(CreateInfoLabel("SubscriptionOwnerName", nameof(AboutViewModel.SubscriptionOwnerName)));
            details.Children.Add(CreateInfoLabel("SubscriptionOwnerEmail", nameof(AboutViewModel.SubscriptionOwnerEmail)));
            details.Children.Add(supportLabel);
            details.Children.Add(CreateLinkLabel(agreementLink));
            details.Children.Add(CreateLinkLabel(thirdPartyLink));
            details.Children.Add(CreateCommandLabel("Extract Logs", nameof(AboutViewModel.ExtractLogsCommand)));
            details.Children.Add(CreateCommandLabel("Show Log Files", nameof(AboutViewModel.ShowLogFilesCommand)));

            var frame = new Frame
            {
                Margin = new Thickness(20),
                Padding = new Thickness(6, 16, 6, 0),
                Content = details
            };
            frame.SetOnAppTheme<object>(
                VisualElement.BackgroundColorProperty,
                FindResource("LightSurfaceTranslucentColor"),
                FindResource("DarkSurfaceTranslucentColor"));

            var layout = new Grid();
            layout.Children.Add(BackgroundGraphic);
            layout.Children.Add(new ScrollView { Orientation = ScrollOrientation.Vertical, Content = frame });

            Content = layout;
        }

        private object FindResource(string key)
        {
            // Page-level entries shadow application entries with the same key.
            return Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key];
        }

        private Label CreateInfoLabel(string automationId, string path)
        {
            var label = new Label
            {
                Padding = new Thickness(6),
                AutomationId = automationId,
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // The path is resolved against the inherited BindingContext, which this class never
            // sets itself.
            label.SetBinding(Label.TextProperty, path);
            return label;
        }

        private HyperlinkSpan CreateHyperlinkSpan(double fontSize)
        {
            var span = new HyperlinkSpan { FontSize = fontSize };
            // The first value applies under the light theme, the second under the dark one.
            span.SetOnAppTheme<object>(Span.TextColorProperty, FindResource("SecondaryColor"), FindResource("SecondaryColorLight"));
            return span;
        }

        /// <summary>
        /// Spans are appended in argument order, so line breaks come only from NewLine spans passed
        /// between the links.
        /// </summary>
        private Label CreateLinkLabel(params Span[] spans)
        {
            var formattedText = new FormattedString();
            foreach (var span in spans)
            {
                formattedText.Spans.Add(span);
            }

            return new Label
            {
                Style = (Style)FindResource("HyperlinkContainerLabelStyle"),
                FormattedText = formattedText
            };
        }

        private Label CreateCommandLabel(string text, string commandPath)
        {
            // Drawn as the links above; a tap runs the view model's command.
            var label = new Label
            {
                Style = (Style)FindResource("HyperlinkContainerLabelStyle"),
                FontSize = 16,
                TextDecorations = TextDecorations.Underline,
                Text = text
            };
            label.SetOnAppTheme<object>(Label.TextColorProperty, FindResource("SecondaryColor"), FindResource("SecondaryColorLight"));
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            label.GestureRecognizers.Add(tap);
            return label;
        }

        private void WhenAdvancedModeIsTapped(object sender, System.EventArgs e)
        {
            // The sender is the version label, and its BindingContext object travels in the
            // message to every recipient registered on the default messenger.
            WeakReferenceMessenger.Default.Send(new ActiveModeChangedMessage(((Xamarin.Forms.BindableObject)sender).BindingContext));           
        }

        #endregion Methods
    }
}
