using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using SecondScreen.Configuration;
using SecondScreen.Database;
using SecondScreen.Models;
using SecondScreen.Views;
using SecondScreen.ViewModels;

namespace SecondScreen
{
    public class App : Application
    {
        // This is an application-wide instance of the NLog
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Application-wide instance of the DeviceService
        /// </summary>
        public static DeviceService.iDeviceService DeviceService;
        
        /// <summary>
        /// Application-wide instance of the MiddlewareService
        /// </summary>
        public static MiddlewareService.iMiddlewareService MiddlewareService;

        /// <summary>
        /// Application-wide instance of the MessagesHub
        /// </summary>
        public static UDPMessagesHub.iMessagesHub MessagesHub;
        
        /// <summary>
        /// Entity Framework Context
        /// </summary>
        public static EFDBContext DB;
        
        /// <summary>
        /// Application-wide accessor for the MainWindow view
        /// </summary>
        public MainWindow mainWindow;
        
        /// <summary>
        /// Application-wide accessor for the MainWindowViewModel viewmodel
        /// </summary>
        public MainWindowViewModel mainWindowViewModel;
        
        /// <summary>
        /// Generic reference to Application
        /// </summary>
        public static App Instance => (App)Current;
        
        /// <summary>
        /// IoC Service Provider and holder of other services
        /// </summary>
        public IServiceProvider IoC { get; private set; }
        
        /// <summary>
        /// Static local copy of the application configuration state
        /// </summary>
        private static SecondScreenConfiguration localConfig;
        
        /// <summary>
        /// Running application configuration state
        /// </summary>
        public SecondScreenConfiguration Configuration { get; set; }

        /// <summary>
        /// Avalonia default instance initializer
        /// </summary>
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Avalonia framework initialization, this is where most work takes place
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            // Init is async void and returns at its first await, so the base call and the desktop
            // lifetime start before any service or the main window exists.
            Init();

            // Closing the application stops the video player and the services.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Exit += (s, e) =>
                {
                    mainWindowViewModel?.HandleShutdown();
                    StopServices();
                };
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Application initializer, this is a bit different from Avalonia's default behavior
        /// </summary>
        public async void Init()
        {
            // Connect the unhandled exception event to the logger
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            
            // Initialize list of startup tasks
            List<LoadAction> startItems = new List<LoadAction>();

            // Initialize the entity framework
            DB = new EFDBContext();
            // This runs before any load action, so the configuration step below can read the
            // database.
            DB.RunInitializer();
            
            // Wait for splash screen for a few seconds
            Console.WriteLine("Starting . . .");
            // From here on, Init has already returned control to
            // OnFrameworkInitializationCompleted.
            await Task.Delay(3000);

            // Break out the application load process into tasks and execute them sequentially
            startItems.Add(new LoadAction()
            {
                Description = "Loading Configuration . . .",
                Action = () =>
                {
                    // This needs to be initialized first since the services use the configuration
                    localConfig = new SecondScreenConfiguration().LoadFromDB();
                    // Configuration and localConfig point to the same object; the static InitIoC
                    // only sees localConfig, so both must be set here.
                    Configuration = localConfig;
                },
            });

            startItems.Add(new LoadAction()
            {
                Description = "Loading Device Service . . .",
                Action = () =>
                {
                    // This must run before the middleware step, which takes DeviceService in its
                    // constructor and would otherwise get null.
                    DeviceService = new DeviceService.DeviceService();
                },
            });

            startItems.Add(new LoadAction()
            {
                Description = "Loading Middleware Service . . .",
                Action = () =>
                {
                    MiddlewareService = new MiddlewareService.MiddlewareService(DeviceService, Configuration);
                },
            });

            startItems.Add(new LoadAction()
            {
                Description = "Loading Messages Hub . . .",
                Action = () =>
                {
                    // Steps are ordered so that every service is constructed before any Start call
                    // below.
                    MessagesHub = new UDPMessagesHub.MessagesHub(localConfig);
                },
            });
            
            startItems.Add(new LoadAction()
            {
                Description = "Starting Middleware Service . . .",
                Action = () =>
                {
                    // Start service(s)
                    MiddlewareService.Start();
                },
            });

            startItems.Add(new LoadAction()
            {
                Description = "Starting Messages Hub . . .",
                Action = () =>
                {
                    MessagesHub.Start();
                },
            });

            // Run the initialization tasks
            foreach (LoadAction item in startItems)
            {
                Console.WriteLine(item.Description);
                // An exception in any action ends the loop, so the later steps never run and the
                // main window is never shown.
                item.Action();
                // The fixed delays total 3000 + 6 × 250 + 250 + 1000 = 5750 ms before the window
                // appears.
                await Task.Delay(250);
            }
            
            // Run viewmodel initializer
            Console.WriteLine("Loading Viewmodels . . .");
            await Task.Delay(250);
            // The viewmodels are built eagerly from the static service fields, so the container
            // can only be built once every load action has run.
            IoC = InitIoC();

            // Display main window
            Console.WriteLine("Loading Main View . . .");
            await Task.Delay(1000);
            // The service is looked up by its concrete type. The ! only silences nullability
            // warnings; a missing registration still yields null.
            mainWindowViewModel = Instance.IoC!.GetService<MainWindowViewModel>();
            mainWindowViewModel!.LoadContent();

            // This is what allows the program to exit. It forces a main window state rather than Fluent Windows default
            var main = new MainWindow
            {
                DataContext = mainWindowViewModel,
                WindowState = Avalonia.Controls.WindowState.Maximized,
                SystemDecorations = Avalonia.Controls.SystemDecorations.None
            };
            
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = main;
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = main;
            }
            
            // Program's catch block uses this reference to close the window.
            Program.WindowMain = main;
            main.Show();
        }

        /// <summary>
        /// Start up services
        /// </summary>
        private static IServiceProvider InitIoC()
        {
            // Register viewmodels
            var collection = new ServiceCollection();
            // Each instance is created immediately here rather than on first request.
            collection.AddSingleton(new AdsViewModel(localConfig));
            collection.AddSingleton(new MainViewModel(DeviceService, localConfig));
            collection.AddSingleton(new MainWindowViewModel(MiddlewareService, DeviceService, MessagesHub, localConfig));
            collection.AddSingleton(new SalesViewModel());
            collection.AddSingleton(new StatusFlashViewModel());
            
            return collection.BuildServiceProvider();
        }

        /// <summary>
        /// Restart the middleware service
        /// </summary>
        public async void RestartMiddleware()
        {
            // Stop the MiddlewareService
            MiddlewareService.Stop();
                    
            // The caller is not awaited, so it returns before Start runs about one second later.
            await Task.Delay(1000);
                    
            MiddlewareService.Start();
        }

        /// <summary>
        /// Stop all active services that need to be running to allow the application to close fully
        /// </summary>
        public async void StopServices()
        {
            // Stop the MiddlewareService
            MiddlewareService.Stop();

            // Callers return before this point, so MessagesHub stops about one second after
            // StopServices is called.
            await Task.Delay(1000);
            
            // Stop the MessagesHub
            MessagesHub.Stop();
        }
        
        /// <summary>
        /// Exception handler
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // When the exception does not terminate the process, the message ends in a single
            // space.
            logger.Error((Exception)e.ExceptionObject, $"An unhandled exception has occurred{(e.IsTerminating ? ", terminating application . . ." : " ")}");
        }
    }
}
