/*
 * Manages a screen with left, right and full-screen content slots, plus a TeamViewer ID and IP
 * address that are shown only for a limited time. The two-view SetContent places views by the
 * first view's DisplaySide. The one-view SetContent replaces the full slot. Each swap unloads the
 * old view before loading the new one. Any exception is logged, all slots are cleared and the
 * message is shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Animation;
using System.Timers;
using System;
using SecondScreen.Models;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using DeviceService;
using SecondScreen.Configuration;

namespace SecondScreen.ViewModels
{
	public partial class MainViewModel : ObservableObject, iViewModel
	{
		private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		[ObservableProperty]
		private ObservableObject leftContent;

		[ObservableProperty]
		private ObservableObject rightContent;

		[ObservableProperty]
		private ObservableObject fullContent;

		[ObservableProperty]
		private bool fullContentVisible;

		[ObservableProperty]
		private string teamViewerID;

		[ObservableProperty]
		private string ipAddress;

		[ObservableProperty]
		private bool teamViewerVisible;

		[ObservableProperty]
		private string message;

		[ObservableProperty]
		private bool messageVisible;


		private Models.Sides _displaySide;
		public Sides DisplaySide { get { return _displaySide; } set { _displaySide = value; } }

		private System.Timers.Timer showTVidTimer;
		private string tvid;

		private DateTime end;
		private bool ipAddressShown;

		private iDeviceService deviceService;

		private SecondScreenConfiguration config;


		public MainViewModel(iDeviceService devSvc, SecondScreenConfiguration ssconfig)
		{
			deviceService = devSvc;
			config = ssconfig;

			FullContentVisible = true;

			// Deadline for ShowIpAddress: polling for the address stops 30 seconds after
			// construction.
			end = DateTime.Now + new TimeSpan(0, 0, 30);
			tvid = deviceService.GetTeamViewerId();
			TeamViewerID = "TVID: " + tvid;
			TeamViewerVisible = true;
			IpAddress = string.Empty;
			ShowIpAddress();

			Message = string.Empty;
			MessageVisible = false;

			// hide TVid after 5 minutes
			showTVidTimer = new System.Timers.Timer();
			showTVidTimer.AutoReset = false;
			showTVidTimer.Interval = 5 * 60 * 1000;  // 5 min
			showTVidTimer.Elapsed += ShowTVidTimer_Elapsed;
			showTVidTimer.Start();
		}

		/// <summary>
		/// Polls every 250 ms until the address task has completed or the deadline passes, so
		/// IpAddress stays empty if the lookup takes longer than 30 seconds. Being async void, it
		/// returns to the constructor at its first await.
		/// </summary>
		private async void ShowIpAddress()
		{
			Task<string> ipAddressTask = deviceService.GetIPAddress(false);

			ipAddressShown = false;
			while (DateTime.Now <= end)
			{
				if (ipAddressTask.IsCompleted && !ipAddressShown)
				{
					// Reading Result does not block here because IsCompleted was checked. The text
					// reads as "address : port".
					IpAddress = $"{ipAddressTask.Result} : {config.UDPPort}";
					ipAddressShown = true;
				}

				if (ipAddressShown) break;

				await Task.Delay(250);
			}
		}

		/// <summary>
		/// AutoReset is false, so this runs once, five minutes after construction.
		/// </summary>
		private void ShowTVidTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			showTVidTimer.Stop();
			TeamViewerVisible = false;
		}

		/// <summary>
		/// A null view, or one that does not implement iViewModel, makes the cast yield null, so
		/// LoadContent throws and the error message is shown instead.
		/// </summary>
		private void SetLeftContent(ObservableObject view)
		{
			try
			{
				if (LeftContent != null)
				{
					(LeftContent as iViewModel).UnloadContent();
				}
				LeftContent = view;
				(LeftContent as iViewModel).LoadContent();
			}
			catch (Exception e)
			{
				DisplayContentError(e);
			}
		}

		private void SetRightContent(ObservableObject view)
		{
			try
			{
				if (RightContent != null)
				{
					(RightContent as iViewModel).UnloadContent();
				}
				RightContent = view;
				(RightContent as iViewModel).LoadContent();
			}
			catch (Exception e)
			{
				DisplayContentError(e);
			}
		}

		public void SetContent(ObservableObject view1, ObservableObject view2)
		{
			try
			{
				Message = string.Empty;
				MessageVisible = false;

				// If view1 says RIGHT, it goes to the right slot and view2 to the left; any other
				// side keeps the given order.
				if ((view1 as iViewModel).DisplaySide == Sides.RIGHT)
				{
					SetLeftContent(view2);
					SetRightContent(view1);
				}
				else
				{
					SetLeftContent(view1);
					SetRightContent(view2);
				}
				FullContentVisible = false;
			}
			catch(Exception e)
			{
				DisplayContentError(e);
			}
		}

		public void SetContent(ObservableObject fullView)
		{
			try
			{
				if (FullContent != null)
				{
					(FullContent as iViewModel).UnloadContent();
				}
				FullContent = fullView;
				FullContentVisible = true;

				(FullContent as iViewModel).LoadContent();
			}
			catch (Exception e)
			{
				DisplayContentError(e);
			}
		}

		private void DisplayContentError(Exception ex)
		{
			logger.Error(ex, "Error processing views");
			ClearContent();
			Message = $"Error processing views: {ex.Message}";
			MessageVisible = true;
		}

		/// <summary>
		/// Slots are dropped without calling UnloadContent on them.
		/// </summary>
		public void ClearContent()
		{
			LeftContent = null;
			RightContent = null;
			FullContent = null;
			FullContentVisible = false;
		}

		/// <summary>
		/// The bodies are empty because this view model has nothing of its own to load or release.
		/// </summary>
		public void LoadContent()
		{

		}
		public void UnloadContent()
		{
		}
	}
}
