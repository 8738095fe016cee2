/*
 * Runs a small service-menu window whose view model exposes bindable state for a message dialog,
 * an on-screen keyboard toggle and a build/ID label, plus commands that end the session. A menu
 * choice other than "OSK" is written into a command file before the main window closes. Exit,
 * launch and a ten-minute timer started in the constructor delete that file and then close the
 * window. Shell work goes through ShellHelper.Bash, which runs a string under /bin/bash and
 * returns its standard output. MessageIcon and DialogButton supply the image path and buttons the
 * dialog binds to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;

using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VentureControlCenter.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// The toolkit's source generator turns each [ObservableProperty] field into a public
        /// property with change notification (message becomes Message), and code here sets those
        /// generated properties so bindings update.
        /// </summary>
        [ObservableProperty]
        private string message;
        [ObservableProperty]
        private Bitmap icon;
        /// <summary>
        /// Kept equal to the number of dialog buttons, and 1 when only the default OK button is
        /// shown.
        /// </summary>
        [ObservableProperty]
        private int gridSpan;
        [ObservableProperty]
        private List<DialogButton> dialogButtons;
        [ObservableProperty]
        private bool dialogVisible;
        [ObservableProperty]
        private string runtimeVersion;
        [ObservableProperty]
        private bool keyboardVisible;
        [ObservableProperty]
        private bool secondScreenOptionsVisible;
        [ObservableProperty]
        private bool ventureOptionsVisible;
        [ObservableProperty]
        private Bitmap toggleKeyboardImage;
        [ObservableProperty]
        private string toggleKeyboardText;

        /// <summary>
        /// Formatted ID label from GetTeamViewerId, or empty when none was found; it is used only
        /// to build RuntimeVersion.
        /// </summary>
        private string tvid;
        public ICommand MenuCommand { get; private set; }
        public ICommand LaunchVentureCommand { get; private set; }
        public ICommand ExitMenuCommand { get; private set; }
        public ICommand KeypadKeyCommand { get; private set; }
        public ICommand SubmitCommand { get; private set; }     
        public ICommand ExitCommand { get; private set; }
        public ICommand DialogButtonCommand { get; private set; }
        
        private Version appVersion;
        private Timer SessionTimer;
        private string NL = Environment.NewLine;
        /// <summary>
        /// Written by OnMenuCommand and deleted by OnExit, so after the window closes its content
        /// is the chosen menu command, or it is absent.
        /// </summary>
        private string commandFile = "/home/ubuntu/SecondScreen/ServiceMenu/COMMAND.RUN";

        #endregion
        public MainWindowViewModel()
        {
            // ResetDialog runs first so Icon, Message and GridSpan start with values;
            // DialogButtons is still null here, so its Clear is skipped.
            ResetDialog();
            MenuCommand = new RelayCommand<string>(OnMenuCommand);
            LaunchVentureCommand = new RelayCommand(OnLaunchVenture);
            ExitCommand = new RelayCommand(OnExit);
            DialogButtonCommand = new RelayCommand<DialogButton>(OnDialogButtonPress);

            SecondScreenOptionsVisible = true;
            VentureOptionsVisible = false;
            DialogVisible = false;
            KeyboardVisible = false;
            appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Runs the shell lookup synchronously, so the constructor waits until it finishes.
            tvid = GetTeamViewerId();
            if (string.IsNullOrEmpty(tvid))
            {
                RuntimeVersion = $"Build: {appVersion.Major}.{appVersion.Minor}.{appVersion.Build}.{appVersion.Revision}";
            }
            else
            {
                RuntimeVersion = $"Build: {appVersion.Major}.{appVersion.Minor}.{appVersion.Build}.{appVersion.Revision}   |   {tvid}";
            }

            ToggleKeyboardImage = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/showkeyboard.png");
            ToggleKeyboardText = "SHOW OSK";

            SessionTimer = new Timer();
            // 600000 ms is ten minutes. Nothing restarts the timer on activity, so the window
            // closes ten minutes after construction unless it has already closed.
            SessionTimer.Interval = 600000;
            SessionTimer.Elapsed += SessionTimer_Elapsed;
            SessionTimer.Start();
        }

        private void SessionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so the stop and the exit are queued onto the
            // UI thread, where the window is closed. Stopping first keeps a later tick from
            // queuing a second exit.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                SessionTimer.Stop();
                OnExit();
            }, DispatcherPriority.Normal);
        }

        #region OSK

        /// <summary>
        /// Toggles rather than only shows, because LaunchOSK hides the keyboard when it is already
        /// visible. LaunchOSK is not awaited, so the one-second delay before PositionOSK overlaps
        /// the launch.
        /// </summary>
        private async void ShowOSK()
        {
            SetupOSK();
            LaunchOSK();
            await Task.Delay(1000);
            PositionOSK();
        }

        private async void LaunchOSK()
        {
            try
            {
                // A second "OSK" press lands here and kills the keyboard instead of starting
                // another one.
                if (KeyboardVisible)
                {
                    HideOSK();
                    return;
                }

                if (IsRunningLinux())
                {
                    // State flips before the shell call, so the button reads "HIDE OSK" even if
                    // starting the keyboard fails afterwards.
                    KeyboardVisible = true;
                    ToggleKeyboardImage = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/hidekeyboard.png");
                    ToggleKeyboardText = "HIDE OSK";
                    await Task.Factory.StartNew(() =>
                    {
                        // The trailing & starts onboard in the background, with its output away
                        // from the pipe that Bash reads to the end. StartNew keeps the shell call
                        // off the UI thread.
                        ShellHelper.Bash($"onboard -x 200 -y 800 -s 1520x400 </dev/null &>/dev/null &");
                    });
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Resets the toggle to "SHOW OSK" on any platform; only the kill is Linux-only. pkill -f
        /// matches whole command lines, so any process whose arguments contain the keyboard's name
        /// gets SIGKILL.
        /// </summary>
        private async void HideOSK()
        {
            KeyboardVisible = false;
            ToggleKeyboardImage = new Bitmap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/showkeyboard.png");
            ToggleKeyboardText = "SHOW OSK";
            if (IsRunningLinux())
            {
                await Task.Factory.StartNew(() =>
                {
                    return ShellHelper.Bash($"pkill -9 -f onboard");
                });
            }
        }

        private void SetupOSK()
        {
            if (IsRunningLinux())
            {

            }
        }

        private async void PositionOSK()
        {
            await Task.Factory.StartNew(() =>
            {
                if (IsRunningLinux())
                {

                }
            });
        }


        #endregion

        #region Dialog

        private void ResetDialog()
        {
            Icon = new Bitmap(MessageIcon.Info.IconPath);
            Message = string.Empty;
            GridSpan = 1;
            DialogButtons?.Clear();
        }

        /// <summary>
        /// message must not be null because it is upper-cased. A non-empty list becomes
        /// DialogButtons, and GridSpan becomes its count, so three buttons give 3. A null or empty
        /// list gives a single OK button with no action.
        /// </summary>
        private void SetDialog(string message, MessageIcon icon, List<DialogButton> buttons = null)
        {
            Message = message.ToUpper();
            Icon = new Bitmap(icon.IconPath);
            if (buttons != null && buttons.Any())
            {
                DialogButtons = buttons;
                GridSpan = buttons.Count;
            }
            else
            {
                GridSpan = 1;
                // Empties the previous list object in place before replacing it, which also
                // empties it for any caller still holding a list passed in an earlier call.
                DialogButtons?.Clear();
                DialogButtons = new List<DialogButton>() { new DialogButton(DialogButtonType.OK, null) };
            }
        }

        /// <summary>
        /// The change is queued on the UI thread, so this may be called from any thread, but
        /// DialogVisible has not changed yet when it returns.
        /// </summary>
        private void ShowDialog()
        {
            Dispatcher.UIThread.InvokeAsync(() => DialogVisible = true, DispatcherPriority.Normal);
        }

        private void HideDialog()
        {
            Dispatcher.UIThread.InvokeAsync(() => DialogVisible = false, DispatcherPriority.Normal);
        }

        private void OnDialogButtonPress(DialogButton btn)
        {
            try
            {
                // The action runs before the dialog hides. If it throws, HideDialog is skipped and
                // the dialog stays open, with only the message logged. A null btn also ends in the
                // catch.
                if (btn.ButtonAction != null)
                {
                    btn.ButtonAction.Invoke();
                }
                HideDialog();
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception was thrown while attempting to invoke a dialog action - " + NL + NL + ex.Message);
            }
        }

        #endregion

        #region Commands

        private void OnMenuCommand(string command)
        {
            if (command.Equals("OSK"))
            {
                ShowOSK();
                return;
            }

            // Each single quote becomes '\'' (close, escaped quote, reopen), so bash echoes the
            // text literally: it's becomes 'it'\''s'. Bash then escapes double quotes again for
            // its -c argument. A null command throws at Equals above.
            ShellHelper.Bash($"echo '{command.Replace("'", "'\\''")}' > {commandFile}");
            Exit();
        }

        /// <summary>
        /// Launching behaves exactly like exiting: the command file is removed and the window
        /// closes.
        /// </summary>
        private void OnLaunchVenture()
        {
            OnExit();
        }

        private void OnExit()
        {
            // Bash does not check the exit status, so when the file is absent the close still
            // proceeds and rm's error goes only to stderr.
            ShellHelper.Bash($"rm {commandFile}");
            Exit();
        }


        private void Exit()
        {
            // Closes the window held in Program.WindowMain. The session timer is stopped only on
            // its own tick, not here.
            Program.WindowMain.Close();
        }

        #endregion

        public string GetTeamViewerId()
        {
            long id = 0;

            if (IsRunningLinux())
            {
                try
                {
                    // grep -o prints each run of digits on its own line, and RemoveEmptyEntries
                    // drops blank lines. The first run longer than six digits is taken as the ID.
                    var teamViewerIdLines = ShellHelper.Bash("sudo teamviewer --info | grep -o \"[0-9]*\"").Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string teamViewerIdLine in teamViewerIdLines)
                    {
                        if (teamViewerIdLine.Length > 6)
                        {
                            // Convert.ToInt64 throws on more than 19 digits; the catch then leaves
                            // id at 0, which yields an empty string below.
                            id = Convert.ToInt64(teamViewerIdLine);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("GetTeamViewerId - An unhandled exception has occurred while attempting to get TVID: " + ex.Message);
                }

                // Ten or more digits use "# 000 000 000", so 1234567890 shows as "1 234 567 890",
                // prefixed with U+202D, the Unicode left-to-right override. Up to nine digits are
                // zero-padded, so 1234567 becomes "001 234 567".
                if (id > 999999999)
                {
                    return id != 0 ? "Teamviewer ID: \u202d" + id.ToString("# 000 000 000") : string.Empty;
                }
                else
                {
                    return id != 0 ? "Teamviewer ID: " + id.ToString("000 000 000") : string.Empty;
                }

            }

            return string.Empty;
        }

        private bool IsRunningLinux()
        {
            // Gates the shell calls in this class except those in OnMenuCommand and OnExit, which
            // run bash on any platform.
            return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
        }

    }

    /// <summary>
    /// Each static property builds a new instance whose IconPath points into the Images folder
    /// beside the executing assembly. The private constructor limits instances to these five.
    /// </summary>
    public class MessageIcon
    {
        public string IconPath { get; set; }

        private static string iconLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/";

        private MessageIcon(string value)
        {
            IconPath = value;
        }

        public static MessageIcon Error => new MessageIcon($"{iconLocation}ErrorIcon.png");
        public static MessageIcon Exclamation => new MessageIcon($"{iconLocation}ExclamationIcon.png");
        public static MessageIcon Info => new MessageIcon($"{iconLocation}InfoIcon.png");
        public static MessageIcon Question => new MessageIcon($"{iconLocation}QuestionIcon.png");
        public static MessageIcon Warning => new MessageIcon($"{iconLocation}WarningIcon.png");
    }

    public enum DialogButtonType
    {
        OK
    }

    public class DialogButton
    {
        public string Text { get; set; }
        public Action ButtonAction { get; set; }

        public DialogButton(DialogButtonType type, Action action = null)
        {
            // The enum name becomes the button text, so OK shows as "OK".
            Text = type.ToString();
            ButtonAction = action;
        }
    }

    public static class ShellHelper
    {
        /// <summary>
        /// Only double quotes are escaped before the command is wrapped in -c "...", so every other
        /// character reaches bash as written.
        /// </summary>
        public static string Bash(this string cmd)
        {
            var escapedArgs = cmd.Replace("\"", "\\\"");

            using (var process = new System.Diagnostics.Process()
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedArgs}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            })
            {
                process.Start();
                // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
                // child. The call returns only when everything holding that pipe closes it, and
                // stderr is not redirected.
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return result;
            }
        }
    }
}
