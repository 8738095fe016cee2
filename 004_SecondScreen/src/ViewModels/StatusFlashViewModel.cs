/*
 * Exposes a background brush and a status icon for a status flash: a slate-blue background with a
 * green check for a sale, or an orange background with a red cross for a cancellation. It starts
 * in the sale state, and SetStatus swaps both bound properties together.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Reflection;
using NLog;
using SecondScreen.Models;

namespace SecondScreen.ViewModels
{
    public partial class StatusFlashViewModel : ObservableObject, iViewModel
    {
        Sides _displaySide;

        public Sides DisplaySide { get => _displaySide; set => _displaySide = value; }

        [ObservableProperty]
        SolidColorBrush? bgColor;
        [ObservableProperty]
        Bitmap? statusIcon;

        /// <summary>
        /// Images are read from the Images folder beside the executing assembly at construction;
        /// these brushes and bitmaps are reused and never recreated.
        /// </summary>
        private Bitmap redX = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/RedX.png");
        private Bitmap greenCheck = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/GreenCheck.png");
        private SolidColorBrush soldBG = new(Colors.DarkSlateBlue);
        private SolidColorBrush canceledBG = new(Colors.DarkOrange);

        public StatusFlashViewModel()
        {
            BgColor = soldBG;
            StatusIcon = greenCheck;
        }

        public void SetStatus(bool canceled)
        {
            if (canceled)
            {
                BgColor = canceledBG;
                StatusIcon = redX;
            }
            else
            {
                BgColor = soldBG;
                StatusIcon = greenCheck;
            }
        }

        public void LoadContent() { }
        public void UnloadContent() { }
    }
}
