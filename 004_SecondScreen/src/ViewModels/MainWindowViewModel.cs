/*
 * Coordinates what the second screen shows. Ads fill the screen until sales arrive as JSON over
 * UDP; then sales and ads split the screen, and a status flash for the newest sale comes first. A
 * one-shot 30-second timer drops the oldest sale each time it fires, and the ads return to full
 * screen when no sales remain. Promotions are loaded from the database at start and again on
 * messenger requests, and an end-of-promotions message swaps the sales and ads sides. The sales
 * list is shared by the UDP, timer and UI threads, and every access to it takes its lock.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DeviceService;
using LibVLCSharp.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using MiddlewareService;
using Newtonsoft.Json;
using NLog;
using SecondScreen.Configuration;
using SecondScreen.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using UDPMessagesHub;

namespace SecondScreen.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject, iViewModel
    {
        /// <summary>
        /// Init sets this to VmMain, and the child view models are then placed inside VmMain's
        /// content.
        /// </summary>
        [ObservableProperty] private ObservableObject currentView;
        [ObservableProperty] private StatusFlashViewModel vmStatus;
        [ObservableProperty] private SalesViewModel vmSales;
        [ObservableProperty] private AdsViewModel vmAds;
        [ObservableProperty] private MainViewModel vmMain;

        [ObservableProperty] private Cursor mainCursor;

        private Sides _displaySide;
        public Sides DisplaySide
        {
            get
            {
                return _displaySide;
            }
            set
            {
                this._displaySide = value;
            }
        }
        /// <summary>
        /// These are the halves used when sales are shown. They start LEFT and RIGHT, are swapped
        /// on each END_OF_PROMOTIONS, and take effect at the next SalesUpdates.
        /// </summary>
        private Sides salesSide;
        private Sides adsSide;

        /// <summary>
        /// Oldest sale is first and newest last. Removal always takes index 0, and the flash reads
        /// the last item.
        /// </summary>
        private List<SaleData> currentSales;
        /// <summary>
        /// The value is in seconds: FlashStatus multiplies it by 1000, so 5 gives a 5000 ms flash.
        /// </summary>
        private int statusDelay;
        private int currentMem;
        private System.Timers.Timer clearTimer;

        /// <summary>
        /// ToggleCursor compares cursors by reference, so only these two cached instances may be
        /// assigned to MainCursor.
        /// </summary>
        private Cursor Arrow;
        private Cursor None;

        /// <summary>
        /// Holds the data file most recently looked up by GetPromotions.
        /// </summary>
        Database.DataFile df;
        private MiddlewareService.iMiddlewareService middlewareService;
        private DeviceService.iDeviceService deviceService;
        private UDPMessagesHub.iMessagesHub messagesHub;
        private SecondScreenConfiguration config;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public MainWindowViewModel(MiddlewareService.iMiddlewareService mwSvc, DeviceService.iDeviceService devSvc, UDPMessagesHub.iMessagesHub msgHub, SecondScreenConfiguration cfg)
        {
            middlewareService = mwSvc;
            deviceService = devSvc;
            messagesHub = msgHub;
            config = cfg;
            statusDelay = config.StatusFlashDelay;
            // The handler is attached here, before Init builds the child view models and the clear
            // timer.
            messagesHub.MessageUpdate += MessagesHub_MessageUpdate;
            currentSales = new List<SaleData>();
            salesSide = Sides.LEFT;
            adsSide = Sides.RIGHT;
        }

        /// <summary>
        /// The cursor starts hidden and the ads start full screen with the logo. Promotions are
        /// then loaded, and the clear timer and messenger registration are set up last.
        /// </summary>
        public void Init()
        {
            VmMain = App.Instance.IoC.GetService<MainViewModel>();
            VmSales = App.Instance.IoC.GetService<SalesViewModel>();
            VmSales.DisplaySide = salesSide;
            VmStatus = App.Instance.IoC.GetService<StatusFlashViewModel>();
            VmStatus.DisplaySide = salesSide;
            VmAds = App.Instance.IoC.GetService<AdsViewModel>();
            Arrow = new Cursor(StandardCursorType.Arrow);
            None = new Cursor(StandardCursorType.None);
            MainCursor = None;
            VmAds.DisplaySide = Sides.FULL;
            VmAds.DisplayLogo();
            VmMain.ClearContent();
            VmMain.SetContent(VmAds);
            CurrentView = VmMain;
            GetPromotions();

            clearTimer = new System.Timers.Timer();
            // The interval is 30 s. With AutoReset false, the timer fires once per Start, and only
            // SalesUpdates restarts it.
            clearTimer.Interval = 30000;
            clearTimer.Elapsed += ClearTimer_Elapsed;
            clearTimer.AutoReset = false;

            // Requests sent through the messenger reach CheckForPromotions.
            WeakReferenceMessenger.Default.Register<PromotionsMessage>(this, (r, m) =>
            {
                MessageRequest(m);
            });
        }

        private void ClearTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            clearTimer.Stop();
            RemoveASale();
        }

        /// <summary>
        /// Each advertisement whose data file exists becomes a PromotionData, and the file's
        /// LastAccessed is stamped. Changes are saved and VmAds.Promotions is replaced only when at
        /// least one promotion was built, so an empty result keeps the old list. Any exception is
        /// logged and not rethrown.
        /// </summary>
        private void GetPromotions()
        {
            try
            {
                using (var db = new Database.EFDBContext())
                {
                    var promotions = new List<PromotionData>();
                    var advertisements = db.Advertisements.ToList();
                    foreach (var advertisement in advertisements)
                    {
                        // An advertisement with no matching DataFile row is skipped.
                        df = db.DataFiles.Where(d => d.Id == advertisement.DataFileGuid).FirstOrDefault();
                        if (df != null)
                        {
                            promotions.Add(new PromotionData()
                            {
                                PromotionType = advertisement.AdvertisementType,
                                ID = advertisement.DataFileGuid,
                                Data = df.Data
                            });
                            df.LastAccessed = DateTime.Now;
                        }
                    }
                    if (promotions.Any())
                    {
                        VmAds.Promotions = promotions;
                        db.SaveChanges();
                    }
                    // Reloading promotions also removes one sale: with more than one sale the
                    // oldest is dropped, otherwise all are cleared and the ads go back to full
                    // screen.
                    RemoveASale();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown while attempting to load promotions");
            }
        }
        
        private void MessagesHub_MessageUpdate(object? sender, string e)
        {
            try
            {
                // Incoming sales are appended, so the newest sale is always last. A copy goes to
                // the UI thread so the dispatched work never iterates the live list. The UDP,
                // timer and UI threads all change the list, so each does it under its lock.
                lock (this.currentSales)
                {
                    // A payload of "null" deserializes to null, AddRange then throws, and the
                    // message is logged and dropped.
                    this.currentSales.AddRange(JsonConvert.DeserializeObject<List<SaleData>>(e));

                    SalesUpdates(this.currentSales.ToList(), true);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to process UDP message - content: " + e);
            }
        }

        private void RemoveASale()
        {
            // A single remaining sale is not removed by index: all sales are cleared, and
            // passing null returns the ads to full screen.
            lock (this.currentSales)
            {
                // With 3 sales, the oldest is removed and the remaining 2 are shown; since more
                // than one remains, the timer restarts. With 1 or 0 sales, the list is cleared and
                // null drives ClearSales.
                if (this.currentSales.Count > 1)
                {
                    Console.WriteLine("removing sale . . . " + Environment.NewLine);
                    this.currentSales.RemoveAt(0); // remove the first item from the sales 
                    SalesUpdates(this.currentSales.ToList(), false);
                }
                else
                {
                    this.currentSales.Clear();
                    SalesUpdates(null, false);
                }
            }
        }

        /// <summary>
        /// Everything runs on the UI thread. The passed list is a copy of currentSales, which
        /// stays the one live list.
        /// </summary>
        private void SalesUpdates(List<SaleData>? sales = null, bool newSale = false)
        {
            // The work is queued without being awaited, so callers return while still holding or
            // releasing their lock before it runs.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (sales != null && sales.Any())
                {
                    VmSales.SetSalesItems(sales);
                    VmMain.ClearContent();

                    // A new sale cancels the ads play timer only while video is enabled and the
                    // ads are full screen.
                    if (VmAds.PlayVideoEnabled && VmAds.DisplaySide == Sides.FULL)
                    {
                        if (newSale)
                        {
                            VmAds.CancelPlayTimer();
                        }
                    }

                    VmSales.DisplaySide = salesSide;
                    VmAds.DisplaySide = adsSide;

                    // A new sale shows the status flash first, and FlashStatus later calls back
                    // here with newSale false to show the sales list.
                    if (newSale)
                    {
                        FlashStatus(sales);
                        
                    }
                    else
                    {
                        VmMain.SetContent(VmSales, VmAds);
                    }
                    // With exactly one sale the timer is not started, so that sale stays until a
                    // promotions message finds the timer idle and removes it.
                    if (this.currentSales.Count > 1)
                    {
                        // restart the clear timer here
                        clearTimer.Stop();
                        clearTimer.Start();
                    }
                }
                else
                {
                    // On the last sale we stop the timer
                    clearTimer.Stop();
                    ClearSales();
                }
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Returns the layout to the ads alone at full screen.
        /// </summary>
        private void ClearSales()
        {
            VmSales.ClearSalesItems();
            VmMain.ClearContent();
            VmAds.DisplaySide = Sides.FULL;
            VmMain.SetContent(VmAds);
        }

        /// <summary>
        /// This is async void, so callers do not wait for the flash. SalesUpdates passes only
        /// non-empty lists here.
        /// </summary>
        private async void FlashStatus(List<SaleData> sales)
        {
            if (sales.Any())
            {
                SaleData newest = sales.LastOrDefault();
                VmStatus.SetStatus(newest.Canceled); // Flash the status of the newest sale
                VmStatus.DisplaySide = salesSide;
                VmMain.SetContent(VmStatus, VmAds);
                await Task.Delay(statusDelay * 1000);
            }

            // Sales may have arrived or been removed during the delay, so the live list is shown,
            // not the one passed in.
            lock (this.currentSales)
            {
                SalesUpdates(this.currentSales.ToList(), false);
            }
        }

        /// <summary>
        /// F10 writes the SERVICEMENU command file before closing the window, F8 just closes it,
        /// and F7 shows or hides the cursor.
        /// </summary>
        public void KeyUpHandler(Avalonia.Input.Key key)
        {
            if (key == Key.F10)
            {
                ShellHelper.Bash($"echo SERVICEMENU > /home/ubuntu/SecondScreen/ServiceMenu/COMMAND.RUN");
                Program.WindowMain.Close(); // Force second screen to close so the Service Menu menu becomes visible
            }
            if (key == Key.F8)
            {
                Program.WindowMain.Close();
            }

            if (key == Key.F7)
            {
                ToggleCursor();
            }
        }

        /// <summary>
        /// Any cursor other than the two cached ones is left unchanged.
        /// </summary>
        private void ToggleCursor()
        {
            if (MainCursor == None)
            {
                this.MainCursor = Arrow;
            }
            else
            {
                if(MainCursor == Arrow)
                {
                    this.MainCursor = None;
                }
            }
        }

        private void MessageRequest(PromotionsMessage msg)
        {
            CheckForPromotions(msg.Value);
        }

        /// <summary>
        /// With the clear timer idle, one message can remove up to two sales: one inside
        /// GetPromotions and one at the end of this method.
        /// </summary>
        private void CheckForPromotions(MessageType type)
        {
            if (type == MessageType.GET_PROMOTIONS)
            {
                GetPromotions();
            }

            if (type == MessageType.END_OF_PROMOTIONS)
            {
                GetPromotions();
                if (salesSide == Sides.LEFT)
                {
                    salesSide = Sides.RIGHT;
                    adsSide = Sides.LEFT;
                }
                else
                {
                    salesSide = Sides.LEFT;
                    adsSide = Sides.RIGHT;
                }
                HandleMemory();
            }

            if (!clearTimer.Enabled)
            {
                RemoveASale();
            }
        }

        /// <summary>
        /// If the free-memory string does not parse, nothing happens. A value under 1000 on Linux
        /// triggers a sync and then writes 3 to drop_caches, which frees the page cache, dentries
        /// and inodes, on a worker task.
        /// </summary>
        private async void HandleMemory()
        {
            if (int.TryParse(deviceService.GetFreeMemory(true), out currentMem))
            {
                if (currentMem < 1000) // less than 1gb clear cache
                {
                    if (Program.IsRunningLinux())
                    {
                        await Task.Factory.StartNew(() =>
                        {
                            ShellHelper.Bash("sudo sync");
                            ShellHelper.Bash("sudo sh -c 'echo 3 > /proc/sys/vm/drop_caches'");
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The ads view model may not exist yet when shutdown comes before Init.
        /// </summary>
        public void HandleShutdown()
        {
            if(VmAds != null)
            {
                VmAds.HandleShutdown();
            }
        }

        /// <summary>
        /// Loading content simply runs Init; UnloadContent does nothing.
        /// </summary>
        public void LoadContent()
        {
            Init();
        }

        public void UnloadContent()
        {
        }
    }
}
