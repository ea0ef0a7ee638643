/*
 * Sets up the service container and the root page when the app is built, then starts App Center
 * when the app starts. The constructor registers factories in MvvmLight's SimpleIoc default
 * container. SimpleIoc runs a factory on its first resolution and returns that same instance
 * afterwards. Order therefore matters only in one way: whatever a factory resolves must be
 * registered before that factory is first used. The data store factory, the stores taken from it
 * and the map boundary form a chain of such lookups.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using GalsanexCore.Services.Caching;
using GalsanexCore.Services.DataStores;
using GalsanexCore.Services.DTOs;
using GalsanexCore.Services.ID;
using GalsanexCore.Services.Logging;
using GalsanexCore.Services.Security;
using GalsanexCore.Services.Track;
using GalsanexCore.Utility;
using Galsanex.Services.Caching;
using Galsanex.Services.DataStores;
using Galsanex.Services.DTOs;
using Galsanex.Services.ID;
using Galsanex.Services.Logging;
using Galsanex.Services.Map;
using Galsanex.Services.Security;
using Galsanex.Services.TraitValidation;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Galsanex.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Galsanex
{
    public partial class App : Application
    {
        public App ()
        {
            InitializeComponent();

            // One logger object is created up front and captured, so the ICanLog registration and
            // the data store factory share the same instance.
            var logger = new Logger ();
            SimpleIoc.Default.Register<ICanLog>( () =>
                {
                    return logger;
                } );

            SimpleIoc.Default.Register<IMobileIdentifierGenerator> ( () =>
                {
                    return new MobileIdentifierGenerator ();
                } );

            // Associate views and viewmodels
            ViewModelLocator.Register();

            SimpleIoc.Default.Register<IMobileUserAuthenticator> ( () =>
                {
                    return new MobileUserAuthenticator ();
                } );

            SimpleIoc.Default.Register<ISecurePreferencesCache> ( () =>
                {
                    return new SecurePreferencesCache ();
                } );

            // Data files are rooted in the platform's app data directory from Xamarin.Essentials.
            SimpleIoc.Default.Register<IDataStoreFactory> ( () =>
                {
                    return new DataStoreFactory (
                       filePathRootProvider: FileSystem.AppDataDirectory,
                       logger: logger );
                } );

            // The settings, survey and attachment stores are each obtained from the registered
            // data store factory inside their own factories, so that factory is built on the first
            // of these lookups.
            SimpleIoc.Default.Register<ISimpleStore<Settings>> ( () =>
                {
                    var dataStoreFactory = SimpleIoc.Default.GetInstance<IDataStoreFactory> ();
                    return dataStoreFactory.GetApplicationDatastore<Settings> ();
                } );

			SimpleIoc.Default.Register<ILogDestination<SurveyDataDto>>(() => 
                {
					var dataStoreFactory = SimpleIoc.Default.GetInstance<IDataStoreFactory>();
					return dataStoreFactory.GetSurveyDatastore();
                });

			SimpleIoc.Default.Register<ILogDestination<SurveyFileAttachment>>(() =>
			{
				var dataStoreFactory = SimpleIoc.Default.GetInstance<IDataStoreFactory>();
				return dataStoreFactory.GetSurveyFileAttachmentDatastore();
			});

			SimpleIoc.Default.Register<IFormSchemaValidator> ( () =>
				{
					return new FormSchemaValidator ();
				} );

			SimpleIoc.Default.Register<IGpsTracker>(() =>
			{
				return new GpsTracker();
			});

			SimpleIoc.Default.Register<IMapBoundary>(() =>
			{
				// The map boundary receives the same survey store that
				// ILogDestination<SurveyDataDto> resolves to.
				return new MapBoundary(SimpleIoc.Default.GetInstance<ILogDestination<SurveyDataDto>>());
			});

            // The main page is built only after every registration above, so anything it resolves
            // during construction is already in the container.
            MainPage = new MainPage ();
        }

        /// <summary>
        /// Expression-bodied, so each read returns a new DataTemplate; the FlexLayout lays
        /// attachments out in a row that wraps, drawing each item with AttachmentItemTemplate.
        /// </summary>
        public DataTemplate AttachmentListTemplate => new DataTemplate(() =>
            {
                var attachments = new FlexLayout
                {
                    AlignContent = FlexAlignContent.SpaceBetween,
                    AlignItems = FlexAlignItems.Center,
                    Direction = FlexDirection.Row,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Wrap = FlexWrap.Wrap
                };
                // Binding by the name Attachments means the template's binding context must expose
                // a property of that name.
                attachments.SetBinding(BindableLayout.ItemsSourceProperty, nameof(AttachmentListRenderer.Attachments));
                BindableLayout.SetItemTemplate(attachments, AttachmentItemTemplate);

                return new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.Start,
                    Children = { attachments }
                };
            });

        protected override void OnStart ()
        {
            var services = SimpleIoc.Default;
            // App Center is started with Analytics and Crashes, using the app secret from the
            // ISecrets service in the container.
            AppCenter.Start( services.GetInstance<ISecrets>().MobileCenterAppSecret,
                            typeof( Analytics ), typeof( Crashes ) );
        }
    }
}
