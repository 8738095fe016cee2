/*
 * Drives the second-screen advertisement rotation by showing images, playing videos and falling
 * back to a logo slide. Three System.Timers timers run a cycle. DisplayImage arms the play timer
 * for the image time, and PlayVideo arms it for the video length plus a minute. When it fires,
 * PlayTimeEnded stops playback and starts a three-second delay timer, which advances the index and
 * loads the next promotion on the UI thread. A share of slots, set by the Vengo ratio, is filled
 * from Vengo VAST responses instead of the local list. Vengo media is cached by media id in the EF
 * database, and video playback is reported to Vengo as start, quartile and complete events. On
 * Linux, videos are handed to an external mplayer process sized from its own identify output; on
 * other systems a VideoViewer window is used instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DeviceService;
using Newtonsoft.Json;
using SecondScreen.Configuration;
using SecondScreen.Database;
using SecondScreen.Models;
using SecondScreen.Services;
using SecondScreen.Views;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Threading;
using System.Net.Http.Json;
using MiddlewareService;
using Vengo;

namespace SecondScreen.ViewModels
{
  public partial class AdsViewModel : ObservableObject, iViewModel
  {
    /// <summary>
    /// Bound by the view; PlayVideoEnabled and AdvertisementImage are switched together so that
    /// either the image or the video slot is active.
    /// </summary>
    [ObservableProperty] private Bitmap advertisementImage;
    [ObservableProperty] private string videoPath;
    [ObservableProperty] private bool playVideoEnabled;
    [ObservableProperty] private bool showVideoEnabled;
    [ObservableProperty] private List<PromotionData> promotions;

    public Sides DisplaySide { get { return _displaySide; } set { _displaySide = value; } }

    private Sides _displaySide;

    /// <summary>
    /// Both bitmaps are loaded from the Images folder beside the executing assembly when the
    /// instance is constructed. Blank clears the image area while a video is playing.
    /// </summary>
    private readonly Bitmap Blank = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/Blank.png");
    private readonly Bitmap logoImage = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/quadalixlogo.png");

    /// <summary>
    /// playTimer ends the current item, delayTimer spaces items three seconds apart, and tickTimer
    /// samples video progress once a second.
    /// </summary>
    private Timer playTimer;
    private Timer delayTimer;
    private Timer tickTimer;
    /// <summary>
    /// Expected video length in milliseconds, set from mplayer's reported length.
    /// </summary>
    private int time;

    /// <summary>
    /// Position in Promotions; it may equal Promotions.Count, which GetNextPromotion treats as the
    /// end of the list.
    /// </summary>
    private int currentPromoIndex = 0;
    private int imageDisplayTime = 0;
    private int width = 0;
    private int height = 0;
    private int halfScreen = 0;
    private int horizontalPos = 0;
    /// <summary>
    /// Seconds counted by tickTimer, compared against totalMediaTicks to detect the quartiles.
    /// </summary>
    private int currentMediaTicks;
    private double timeRaw;
    private double totalMediaTicks;
    private string[] dataString;
    private string digits = string.Empty;
    private string info = string.Empty;
    private string verticalPos;

    private string processCheck;

    /// <summary>
    /// vengoRatio is how many slots out of every ten go to Vengo, and displayCount is the running
    /// slot counter tested against it.
    /// </summary>
    private bool vengoEnabled;
    private int vengoRatio;
    private int failedCount;
    private int displayCount;

    private VengoLibrary vengo;
    /// <summary>
    /// Download failure counts keyed by Vengo media id.
    /// </summary>
    private Dictionary<string, int> vengoFailed;

    /// <summary>
    /// The current VAST response and its ad and creative ids, used for the AdPlay and AdTracking
    /// calls.
    /// </summary>
    private VAST vast;
    private string adId;
    private string creativeId;
    /// <summary>
    /// Each flag marks that a tracking event has been sent for the current video, so that it is
    /// sent once; PlayTimeEnded resets all four.
    /// </summary>
    private bool videoStart;
    private bool videoFirstQuartile;
    private bool videoMidpoint;
    private bool videoThirdQuartile;

    private string videoUrl;
    private string videoGuid;

    private DataFile df;
    byte[] data;

    /// <summary>
    /// Null until GetVengoMedia maps a MIME type, and reset to null at the start of each mapping.
    /// </summary>
    private AdvertisementTypes? advertisementType = null;
    SecondScreenConfiguration config;

    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public AdsViewModel(SecondScreenConfiguration secondScreenConfiguration)
    {
      // The configuration must be assigned before InitializeProperties, because the initializers
      // read image time and other settings from it.
      config = secondScreenConfiguration;
      InitializeProperties();
    }

    private void InitializeProperties()
    {
      InitializeDisplayProperties();
      InitializeTimerProperties();
      InitializeVengoProperties();
    }

    private void InitializeDisplayProperties()
    {
      imageDisplayTime = config.ImageDisplayTime;

      Promotions = new List<PromotionData>();

      PlayVideoEnabled = false;
      // Every video is written to this one temp file, so each new video overwrites the previous
      // one.
      VideoPath = Path.GetTempPath() + "Advertisement.mp4";

      displayCount = 0;
    }

    private void InitializeTimerProperties()
    {
      // AutoReset is false, so each item arms the timer once; DisplayImage and PlayVideo stop and
      // restart it with their own interval.
      playTimer = new Timer
      {
        AutoReset = false
      };
      playTimer.Elapsed += PlayTimer_Elapsed;

      delayTimer = new Timer
      {
        Interval = 3000,
        AutoReset = false
      };
      delayTimer.Elapsed += DelayTimer_Elapsed;

      // Repeats every second while a video plays and is stopped by PlayTimeEnded.
      tickTimer = new Timer
      {
        Interval = 1000,
        AutoReset = true
      };
      tickTimer.Elapsed += TickTimer_Elapsed;
    }

    private void InitializeVengoProperties()
    {
      vengoFailed = new Dictionary<string, int>();
    }

    #region iViewModel Implementation

    public void LoadContent()
    {
      // Vengo settings are read here rather than in the constructor, so a fresh VengoLibrary is
      // built each time content is loaded with Vengo enabled.
      vengoEnabled = config.VengoEnabled;

      if (vengoEnabled)
      {
        vengoRatio = config.VengoRatio;
        vengo = new VengoLibrary(config.VengoURI, config.VengoOrg, config.VengoAdUnitId);
      }

      // Keeps the slot counter small; a reset to 0 does not shift the ratio, because the modulo-10
      // pattern starts again at 0.
      if (displayCount > 100)
      {
        displayCount = 0;
      }
    }

    public void UnloadContent() { }

    #endregion

    /// <summary>
    /// Takes only the first ad, first creative and first media file of the VAST response and
    /// returns their bytes as a PromotionData. It returns null when there is no ad, when the media
    /// is neither cached nor downloaded, when the MIME type is unknown, or when any step throws.
    /// </summary>
    private PromotionData GetVengoMedia(VAST vast)
    {
      PromotionData promotionData = null;

      try
      {
        if (vast.Ad != null)
        {
          var creative = ((VASTADInLine)vast.Ad[0].Item).Creatives[0];
          var mediaFile = ((VASTADInLineCreativeLinear)creative.Item).MediaFiles[0];
          videoUrl = mediaFile.Value;
          videoGuid = mediaFile.id;

          using (var context = new EFDBContext())
          {
            // The media file id is the cache key, so an ad that repeats the same media is served
            // from the database without another download.
            df = context.DataFiles.Where(x => x.Id == videoGuid).FirstOrDefault();

            if (df == null)
            {
              failedCount = 0;
              vengoFailed.TryGetValue(videoGuid, out failedCount);

              // A download is attempted only while this id's recorded failure count is under four.
              if (failedCount < 4)
              {
                logger.Info("Vengo media (" + videoGuid + ") not in Database - Downloading");

                data = vengo.AdMedia(videoUrl);

                if (data != null)
                {
                  df = new DataFile()
                  {
                    Id = videoGuid,
                    Data = data,
                    LastAccessed = DateTime.Now,
                    Created = DateTime.Now
                  };

                  context.DataFiles.Add(df);
                  context.SaveChanges();

                  logger.Info("Vengo media (" + videoGuid + ") added to Database");
                }
              }
              else
              {
                if (failedCount == 0)
                {
                  vengoFailed.Add(videoGuid, ++failedCount);
                }
                else
                {
                  vengoFailed[videoGuid] = ++failedCount;
                }
                logger.Error($"Vengo media failed to download {videoGuid} @ {videoUrl} Attempt: {failedCount}");
              }
            }
            else
            {
              logger.Info("Vengo media cache loaded " + videoGuid + " @ " + videoUrl);
              // Updating LastAccessed on cache hits records when the entry was last used.
              df.LastAccessed = DateTime.Now;
              context.SaveChanges();
            }

            if (df != null)
            {

              advertisementType = null;

              var mimeType = ((VASTADInLineCreativeLinear)creative.Item).MediaFiles[0].type;

              // Only MP4 video and JPEG images are accepted; any other type leaves
              // advertisementType null and no promotion is returned.
              switch (mimeType)
              {
                case "video/mp4":
                  advertisementType = AdvertisementTypes.Video;
                  break;

                case "image/jpeg":
                  advertisementType = AdvertisementTypes.Image;
                  break;

                default:
                  logger.Error("Unknown mimeType: " + mimeType);
                  break;
              }

              if (advertisementType != null)
              {
                promotionData = new PromotionData() { PromotionType = advertisementType.Value, ID = df.Id, Data = df.Data };
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex, "An unhandled exception has occurred");
      }

      return promotionData;
    }

    /// <summary>
    /// With no argument, the index moves up by one until it reaches Count, then wraps to 0 on the
    /// next call. For example, with 3 promotions it goes 0, 1, 2, 3, 0; at 3 GetNextPromotion shows
    /// the logo and sends END_OF_PROMOTIONS. An override of Count or above becomes 0.
    /// </summary>
    private void GetNextPromoIndex(int? overrideValue = null)
    {
      if (overrideValue != null)
      {
        currentPromoIndex = (int)overrideValue;

        if (currentPromoIndex >= Promotions.Count)
        {
          currentPromoIndex = 0;
        }
      }
      else if (currentPromoIndex < Promotions.Count)
      {
        currentPromoIndex += 1;
      }
      else
      {
        currentPromoIndex = 0;
      }
    }

    /// <summary>
    /// Picks the source for the next slot. Vengo takes the slot when enabled and the slot counter
    /// modulo 10 is below the ratio. Otherwise the local list is used, or the logo is shown and new
    /// promotions are requested. displayCount increases after every slot, including Vengo failures,
    /// unless an exception is thrown first.
    /// </summary>
    private void GetNextPromotion()
    {
      try
      {
        // With a ratio of 3, counters ending in 0, 1 and 2 go to Vengo, giving three Vengo slots
        // in every ten. A ratio of 0 never selects Vengo, and a ratio of 10 or more always does.
        if (vengoEnabled && (displayCount % 10) < vengoRatio)
        {
          logger.Info($"GetNextDisplay - Get Vengo {displayCount} % {vengoRatio}");

          vast = vengo.AdRequest();

          PromotionData promotionData = GetVengoMedia(vast);

          logger.Info("Vengo Vast - promotion downloaded");

          if (vast != null && promotionData != null)
          {
            // These ids are kept for DisplayImage's AdPlay call and for the tracking events sent
            // during and after video playback.
            adId = vast.Ad[0].id;
            var creative = ((VASTADInLine)vast.Ad[0].Item).Creatives[0];
            creativeId = creative.id;

            DisplayPromotion(promotionData);
            SendPromoMessage(new PromotionsMessage(MessageType.END_OF_CURRENT_PROMOTION));
          }
          else
          {
            // Clearing vast means a failed Vengo slot leaves no response behind, and the logo
            // stands in for the slot.
            vast = null;
            
            DisplayPromotion(null, true);
            logger.Error("Unable to load Vengo - showing default slide");
          }
        }
        else if(Promotions.Any())
        {
          // An index equal to Count means the list is used up, so the logo is shown while the
          // end-of-list message is sent.
          if (currentPromoIndex < Promotions.Count())
          {
            DisplayPromotion(Promotions.ElementAtOrDefault(currentPromoIndex));
            SendPromoMessage(new PromotionsMessage(MessageType.END_OF_CURRENT_PROMOTION));
          }
          else
          {
            DisplayPromotion(null, true);
            SendPromoMessage(new PromotionsMessage(MessageType.END_OF_PROMOTIONS));
          }
        }
        else
        {
          DisplayPromotion(null, true);
          SendPromoMessage(new PromotionsMessage(MessageType.GET_PROMOTIONS));
        }

        displayCount++;
      }
      catch (Exception ex)
      {
        logger.Error(ex, "An exception occurred while attempting to load promotions");
      }
    }

    public void DisplayLogo()
    {
      DisplayImage(logoImage);
    }

    public void DisplayImage(string path)
    {
      DisplayImage(new Bitmap(path));
    }

    /// <summary>
    /// Any image, including the logo, restarts playTimer with imageDisplayTime seconds. For
    /// example, a value of 10 gives a 10000 ms interval, after which PlayTimeEnded moves the
    /// rotation on.
    /// </summary>
    public void DisplayImage(Bitmap bmp)
    {
      AdvertisementImage = bmp;
      PlayVideoEnabled = false;
      playTimer.Stop();
      playTimer.Interval = imageDisplayTime * 1000;
      playTimer.Start();
      Console.WriteLine($"Displaying image for {imageDisplayTime} seconds");

      // An AdPlay event is sent for every image shown while adId holds a value.
      if (vengo != null && (!String.IsNullOrEmpty(adId)))
      {
        vengo.AdPlay(adId);
      }
    }

    public void SetVideo(string path)
    {
      PlayVideoEnabled = true;
      AdvertisementImage = Blank;
      VideoPath = path;
    }

    /// <summary>
    /// Ends the current item at once and, through PlayTimeEnded, queues the next one after the
    /// usual three-second delay.
    /// </summary>
    public void CancelPlayTimer() => PlayTimeEnded();

    /// <summary>
    /// Wraps the value in single quotes for bash and turns each embedded quote into '\'' so that it
    /// cannot end the quoting. For example, a'b becomes 'a'\''b'. A null value becomes ''.
    /// </summary>
    private static string ShellQuote(string value)
    {
      return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// An async void method: DisplayPromotion does not wait for it, and exceptions after the first
    /// await are only logged here. The one-second delay comes before the video is probed or
    /// started.
    /// </summary>
    public async void PlayVideo()
    {
      await Task.Delay(1000);

      try
      {
        if (PlayVideoEnabled)
        {
          var monitorBounds = Program.WindowMain.Bounds;


          if (Program.IsRunningLinux())
          {
            digits = string.Empty;

            // mplayer -identify prints KEY=value lines; splitting on '=' leaves each key at the
            // end of one piece and its value at the start of the next, so values are read from
            // piece i + 1.
            info = DeviceService.ShellHelper.Bash($"mplayer -vo null -ao null -identify -frames 0 {ShellQuote(VideoPath)}");
            dataString = info.Split('=');

            for (int i = 0; i < dataString.Length; i++)
            {
              if (dataString[i].Contains("ID_VIDEO_WIDTH"))
              {
                digits = Regex.Match(dataString[i + 1], @"\d+").Value;

                if (!int.TryParse(digits, out width))
                {
                  width = 1920;
                }

                Console.WriteLine("Video Width: " + dataString[i] + " = " + dataString[i + 1]);
              }

              if (dataString[i].Contains("ID_VIDEO_HEIGHT"))
              {
                digits = Regex.Match(dataString[i + 1], @"\d+").Value;

                if (!int.TryParse(digits, out height))
                {
                  height = 1080;
                }

                Console.WriteLine("Video Height: " + dataString[i] + " = " + dataString[i + 1]);
              }

              if (dataString[i].Contains("ID_LENGTH"))
              {
                digits = Regex.Match(dataString[i + 1], @"\d+\.\d+").Value;

                if (double.TryParse(digits, out timeRaw))
                {
                  // Adds one second of margin. For example, ID_LENGTH=12.50 gives 13500 ms; an
                  // unparseable length falls back to 30000.
                  time = (int)((timeRaw + 1) * 1000);
                }
                else
                {
                  time = 30000;
                }

                Console.WriteLine("Video Length: " + dataString[i] + " = " + dataString[i + 1]);
              }
            }

            if (width > 0 && height > 0 && time > 0)
            {
              halfScreen = (int)monitorBounds.Width / 2;

              // Landscape video on one side is scaled to half the monitor width at 16:9. On a
              // 1920-wide monitor, halfScreen is 960, the size is 960x540, RIGHT starts at x 960,
              // and the video sits at 50% vertically.
              if (width > height)
              {
                verticalPos = "50%";

                if (DisplaySide != Sides.FULL)
                {
                  width = halfScreen;
                  height = (int)(width / 1.77778);

                  if (DisplaySide == Sides.LEFT)
                  {
                    horizontalPos = 0;
                  }
                  else if (DisplaySide == Sides.RIGHT)
                  {
                    horizontalPos = width;
                  }
                }
                else
                {
                  width = (int)monitorBounds.Width;
                  height = (int)monitorBounds.Height;
                  horizontalPos = 0;
                }
              }
              else
              {
                // Portrait video takes the full monitor height at 9:16 and is centred in its area.
                // At 1920x1080 the width is 607, FULL places it at x 656, LEFT at 176 and RIGHT at
                // 1136.
                verticalPos = "0%";

                height = (int)monitorBounds.Height;
                width = (int)(height / 1.77778);

                switch (DisplaySide)
                {
                  case Sides.FULL:
                    horizontalPos = (int)((monitorBounds.Width - width) / 2);
                    break;

                  case Sides.LEFT:
                    horizontalPos = (halfScreen - width) / 2;
                    break;

                  case Sides.RIGHT:
                    horizontalPos = ((halfScreen - width) / 2) + halfScreen;
                    break;
                }
              }

              if (DisplaySide == Sides.FULL)
              {
                // The trailing & with redirected input and output runs mplayer in the background,
                // so the bash call returns while the video keeps playing.
                DeviceService.ShellHelper.Bash("mplayer -fs -noborder " + ShellQuote(VideoPath) + " </dev/null &>/dev/null &");
              }
              else
              {
                DeviceService.ShellHelper.Bash($"mplayer -x {width} -y {height} -geometry {horizontalPos}:{verticalPos} -noborder {ShellQuote(VideoPath)} </dev/null &>/dev/null &");
              }
            }
            else
            {
              // When size or length could not be read, no player is started and the timeout falls
              // back to five seconds.
              time = 5000;
            }
          }
          else
          {
            Console.WriteLine("Linux Not Found, attempting to play video in other OS");

            // The viewer window is created and placed once and then reused; later calls only load
            // new media into it.
            if (Program.VideoViewer == null)
            {
              Program.VideoViewer = new VideoViewer
              {
                Background = Avalonia.Media.Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.Manual,
                WindowState = WindowState.Normal,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                SystemDecorations = SystemDecorations.None,
                ShowInTaskbar = false
              };

              if (DisplaySide != Sides.FULL)
              {
                Program.VideoViewer.Width = monitorBounds.Width / 2;
                Program.VideoViewer.Height = monitorBounds.Height;

                if (DisplaySide == Sides.LEFT)
                {
                  Program.VideoViewer.Position = new PixelPoint(0, 0);
                }
                else if (DisplaySide == Sides.RIGHT)
                {
                  Program.VideoViewer.Position = new PixelPoint((int)Program.VideoViewer.Width, 0);
                }
              }
              else
              {
                Program.VideoViewer.Width = monitorBounds.Width;
                Program.VideoViewer.Height = monitorBounds.Height;
                Program.VideoViewer.Position = new PixelPoint(0, 0);
              }
            }

            Program.VideoViewer.LoadMedia(VideoPath);

            ShowVideoPlayer();
          }

          playTimer.Stop();
          // The play timer is only a backstop set a minute past the expected length. For example,
          // 13500 ms becomes 73500. Normally tickTimer ends the video earlier, when mplayer is no
          // longer running.
          playTimer.Interval = time + 60000;
          playTimer.Start();
          Console.WriteLine($"Video timeout set to {time + 60000}");

          currentMediaTicks = 0;
          // time is in milliseconds and the tick timer counts seconds.
          totalMediaTicks = time / 1000.0;

          // videoStart makes sure the start event and the tick timer are begun only once per
          // video, until PlayTimeEnded clears the flag.
          if (totalMediaTicks > 0 && videoStart == false)
          {
            if (vengo != null)
            {
              vengo.AdTracking(adId, creativeId, VengoLibrary.EVENT_START);
            }
            videoStart = true;
            tickTimer.Stop();
            tickTimer.Start();
          }
        }
        else
        {
          Console.WriteLine("Player Not Enabled!");
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex, "an exception was thrown while attmpting to play a video");
      }
    }

    private void ShowVideoPlayer()
    {
      Program.VideoViewer.Topmost = true;
      Program.VideoViewer.ZIndex = 2;
      Program.VideoViewer.Show();
      Program.VideoViewer.Play();
    }

    private void HideVideoPlayer()
    {
      Program.VideoViewer.Stop();
      Program.VideoViewer.Topmost = false;
      Program.VideoViewer.ZIndex = 0;
      Program.VideoViewer.Hide();
    }

    /// <summary>
    /// Timer events arrive on a thread-pool thread, so moving on to the next promotion, which
    /// changes bound properties, is marshalled to the UI thread.
    /// </summary>
    private void DelayTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
      {
        GetNextPromoIndex();
        GetNextPromotion();
      });
    }

    private void PlayTimer_Elapsed(object sender, ElapsedEventArgs e) => PlayTimeEnded();

    private void TickTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      // An empty pgrep result means no mplayer process remains, which is taken as the end of the
      // video.
      processCheck = ShellHelper.Bash("pgrep mplayer");

      if (string.IsNullOrEmpty(processCheck))
      {
        playTimer.Stop();
        PlayTimeEnded();
        // PlayTimeEnded has cleared the quartile flags; none is sent after COMPLETE.
        return;
      }

      currentMediaTicks = currentMediaTicks + 1;

      // With Vengo off there are no quartiles to report; the mplayer check above still ends the video.
      if (vengo == null)
      {
        return;
      }

      // Each quartile is sent on the first tick strictly past its fraction. For 13.5 expected
      // seconds, the first quartile goes on tick 4, the midpoint on tick 7 and the third quartile
      // on tick 11.
      if (currentMediaTicks > (totalMediaTicks * 0.25) && videoFirstQuartile == false)
      {
        vengo.AdTracking(adId, creativeId, VengoLibrary.EVENT_FIRST_QUARTILE);
        videoFirstQuartile = true;
      }

      if (currentMediaTicks > (totalMediaTicks * 0.50) && videoMidpoint == false)
      {
        vengo.AdTracking(adId, creativeId, VengoLibrary.EVENT_MIDPOINT);
        videoMidpoint = true;
      }

      if (currentMediaTicks > (totalMediaTicks * 0.75) && videoThirdQuartile == false)
      {
        vengo.AdTracking(adId, creativeId, VengoLibrary.EVENT_THIRD_QUARTILE);
        videoThirdQuartile = true;
      }
    }

    /// <summary>
    /// Common end point for images and videos: it stops progress tracking, sends COMPLETE when ad
    /// and creative ids are present, kills every mplayer process, and hides the viewer. It then
    /// starts the delay timer that leads to the next promotion.
    /// </summary>
    private void PlayTimeEnded()
    {
      tickTimer.Stop();
      videoStart = false;
      videoFirstQuartile = false;
      videoMidpoint = false;
      videoThirdQuartile = false;

      if(vengo != null && (!String.IsNullOrEmpty(adId)) && (!String.IsNullOrEmpty(creativeId)))
      {
        vengo.AdTracking(adId, creativeId, VengoLibrary.EVENT_COMPLETE);
      }

      Process[] players = Process.GetProcessesByName("mplayer");

      foreach (Process player in players)
      {
        // Every process named mplayer is killed, not only the one started here.
        player.Kill();
      }

      if (Program.VideoViewer != null)
      {
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
          HideVideoPlayer();
        });
      }

      // Stopping before starting restarts the full three-second delay if this method runs again
      // before the delay ends.
      delayTimer.Stop();
      delayTimer.Start();

      // AdvertisementImage is bound to the view, so it is set on the UI thread too.
      Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
      {
        AdvertisementImage = Blank;
      });
    }

    private static void SendPromoMessage(PromotionsMessage message) => WeakReferenceMessenger.Default.Send(message);

    /// <summary>
    /// When displayLogo is true, item is ignored and may be null. Any exception while decoding or
    /// writing the media is logged, and nothing new is shown.
    /// </summary>
    private void DisplayPromotion(PromotionData item, bool displayLogo = false)
    {
      try
      {
        if (displayLogo)
        {
          DisplayImage(logoImage);
        }
        else
        {
          if (item.PromotionType == AdvertisementTypes.Image || item.PromotionType == AdvertisementTypes.QRCode)
          {
            // The bitmap is decoded from the promotion bytes before the stream is disposed.
            using (var ms = new System.IO.MemoryStream(item.Data))
            {
              Bitmap bitmap = new Avalonia.Media.Imaging.Bitmap(ms);
              DisplayImage(bitmap);
            }
          }
          else if (item.PromotionType == AdvertisementTypes.Video)
          {
            // The video bytes are written to the shared temp path before the player reads it;
            // PlayVideo then waits a second before starting.
            ConverterService.ByteArrayToFile(VideoPath, item.Data);
            SetVideo(VideoPath);
            PlayVideo();
          }
          else
          {
            DisplayImage(logoImage);
          }
        }
      }
      catch (Exception ex)
      {
        logger.Error(ex, "Error displaying promotion or logo");
      }
    }

    /// <summary>
    /// Kills any running mplayer processes and closes the viewer window when the application shuts
    /// down.
    /// </summary>
    public void HandleShutdown()
    {
      Process[] players = Process.GetProcessesByName("mplayer");

      foreach (Process player in players)
      {
        player.Kill();
      }

      if (Program.VideoViewer != null)
      {
        Program.VideoViewer.Close();
      }
    }

  }
}
