/*
 * Builds an Avalonia control tree that lists sale receipts, one block per sale, inside a single
 * stack panel exposed to the view. SetSalesItems clears that panel, then for each sale builds a
 * two-column grid: a status column with a check or cross image above the processed date and time,
 * and a content column whose header row labels quantity, description and price above one row per
 * product. The cancelled flag picks both the red or green background and the image. Brushes,
 * bitmaps and font size are created once per instance and reused by every receipt.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using SecondScreen.Models;
using System.IO;
using UDPMessagesHub;

namespace SecondScreen.ViewModels
{
    public partial class SalesViewModel : ObservableObject, iViewModel
    {
        Sides _displaySide;

        /// <summary>
        /// Side is assigned by the caller; this class stores it but does not read it itself.
        /// </summary>
        public Sides DisplaySide { get => _displaySide; set => _displaySide = value; }

        /// <summary>
        /// The generated SalesContent property is the panel the view shows; it is set once in the
        /// constructor, and afterwards only its children change.
        /// </summary>
        [ObservableProperty]
        StackPanel? salesContent;
        /// <summary>
        /// Scratch references reassigned while each receipt is built; between calls they only point
        /// at the last controls created.
        /// </summary>
        Image? statusImg;
        TextBlock? tb;
        Grid? main;
        Grid? header;
        Grid? sales;
        DockPanel? dp;
        StackPanel? sp;
        Border? bdr;

        /// <summary>
        /// Both bitmaps are loaded when the instance is constructed, from the Images folder beside
        /// the executing assembly, and rely on those files being there.
        /// </summary>
        private Bitmap redX = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/RedX.png");
        private Bitmap greenCheck = new(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Images/GreenCheck.png");
        private SolidColorBrush soldBG = new(Colors.DarkGreen);
        private SolidColorBrush canceledBG = new(Colors.DarkRed);
        private SolidColorBrush white = new(Colors.White);
        private SolidColorBrush black = new(Colors.Black);
        /// <summary>
        /// Font size applied to every text block in a receipt.
        /// </summary>
        private double fntSize = 20;

        public SalesViewModel()
        {
            SalesContent = new()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
        }

        /// <summary>
        /// Removes every receipt and divider from the panel.
        /// </summary>
        public void ClearSalesItems() => SalesContent.Children.Clear();

        /// <summary>
        /// Replaces the panel's contents with one receipt per item, in list order, rebuilding all
        /// controls from scratch; an empty list just leaves the panel cleared.
        /// </summary>
        public void SetSalesItems(List<SaleData> items)
        {
            ClearSalesItems();

            foreach (var item in items)
            {
                // Column widths *,4* give the status column one fifth of the receipt width and the
                // content column four fifths.
                main = new()
                {
                    ColumnDefinitions = new ColumnDefinitions("*,4*"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = item.Canceled ? canceledBG : soldBG,
                };
                // Thickness is left, top, right, bottom, so only a 2-unit right edge is drawn,
                // separating status from content.
                bdr = new()
                {
                    BorderBrush = black,
                    BorderThickness = new Thickness(0, 0, 2, 0)
                };
                dp = new DockPanel();
                statusImg = new Image()
                {
                    Source = item.Canceled ? redX : greenCheck,
                    MaxWidth = 70,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // Date and time go on separate lines, each formatted with the current culture's
                // short pattern.
                tb = new TextBlock()
                {
                    Text = item.Processed.ToShortDateString() + Environment.NewLine + item.Processed.ToShortTimeString(),
                    Foreground = white,
                    FontSize = fntSize,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };
                // The image docks to the top of the status cell and the timestamp to the bottom.
                DockPanel.SetDock(statusImg, Dock.Top);
                dp.Children.Add(statusImg);
                DockPanel.SetDock(tb, Dock.Bottom);
                dp.Children.Add(tb);
                bdr.Child = dp;

                Grid.SetColumn(bdr, 0);
                main.Children.Add(bdr);

                // Two equal star rows: row 0 holds the column labels, row 1 the product list.
                // Columns 0.7*,7*,* split the width 0.7 : 7 : 1, so out of 8.7 parts quantity gets
                // about 8%, description about 80% and price about 11%.
                header = new()
                {
                    ColumnDefinitions = new ColumnDefinitions("0.7*,7*,*"),
                    RowDefinitions = new RowDefinitions("*,*"),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // Label cells share border edges: quantity draws right 1, description left and
                // right 1, price left 1, and each draws a 2-unit bottom rule under the labels.
                bdr = new()
                {
                    BorderBrush = black,
                    BorderThickness = new Thickness(0, 0, 1, 2),
                    Child = (tb = new TextBlock()
                    {
                        Text = "QTY",
                        Foreground = white,
                        FontSize = fntSize,
                        HorizontalAlignment = HorizontalAlignment.Center
                    })
                };
                Grid.SetColumn(bdr, 0);
                Grid.SetRow(bdr, 0);
                header.Children.Add(bdr);

                bdr = new()
                {
                    BorderBrush = black,
                    BorderThickness = new Thickness(1, 0, 1, 2),
                    Child = (tb = new TextBlock()
                    {
                        Text = "DESCRIPTION",
                        Foreground = white,
                        FontSize = fntSize,
                        HorizontalAlignment = HorizontalAlignment.Center
                    })
                };
                Grid.SetColumn(bdr, 1);
                Grid.SetRow(bdr, 0);
                header.Children.Add(bdr);

                bdr = new()
                {
                    BorderBrush = black,
                    BorderThickness = new Thickness(1, 0, 0, 2),
                    Child = (tb = new TextBlock()
                    {
                        Text = "PRICE",
                        Foreground = white,
                        FontSize = fntSize,
                        HorizontalAlignment = HorizontalAlignment.Center
                    })
                };
                Grid.SetColumn(bdr, 2);
                Grid.SetRow(bdr, 0);
                header.Children.Add(bdr);

                // Borderless wrapper whose StackPanel, kept in sp, collects the product rows added
                // below.
                bdr = new()
                {
                    BorderBrush = black,
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Child = sp = new StackPanel()
                };

                // Each product gets its own grid with columns 0.7*,8*,*, i.e. about 7%, 82% and
                // 10% of the full header width that the wrapper spans.
                foreach (var prod in item.Products)
                {
                    sales = new()
                    {
                        ColumnDefinitions = new ColumnDefinitions("0.7*,8*,*")
                    };
                    tb = new TextBlock()
                    {
                        Text = prod.Count.ToString(),
                        Foreground = white,
                        FontSize = fntSize,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    Grid.SetColumn(tb, 0);
                    sales.Children.Add(tb);
                    // Long product names wrap within the description column rather than widening
                    // the row.
                    tb = new TextBlock()
                    {
                        Text = prod.Name,
                        Foreground = white,
                        FontSize = fntSize,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                    };
                    Grid.SetColumn(tb, 1);
                    sales.Children.Add(tb);
                    // Price is shown as its stored string, right-aligned with a 20-unit right
                    // margin.
                    tb = new TextBlock() 
                    { 
                        Text = prod.Price,
                        Foreground = white,
                        FontSize = fntSize,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0,0,20,0)
                    };
                    Grid.SetColumn(tb, 2);
                    sales.Children.Add(tb);
                    sp.Children.Add(sales);
                }

                // The product list spans all three header columns on the second row.
                Grid.SetColumn(bdr, 0);
                Grid.SetColumnSpan(bdr, 3);
                Grid.SetRow(bdr, 1);
                header.Children.Add(bdr);

                // The header-plus-products grid fills the wider content column of the receipt.
                Grid.SetColumn(header, 1);
                main.Children.Add(header);

                // Outer border draws a 2-unit line under each receipt; the receipt and a divider
                // are then appended to the panel.
                bdr = new Border()
                {
                    BorderBrush = black,
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Child = main
                };

                //Add receipt to main view
                SalesContent.Children.Add(bdr);

                //Add a divider between sales receipts
                SalesContent.Children.Add(new Border()
                {
                    BorderBrush = black,
                    BorderThickness = new Thickness(4)
                });
            }
        }

        /// <summary>
        /// Nothing to load or unload; content changes only through SetSalesItems.
        /// </summary>
        public void LoadContent() {}
        public void UnloadContent() {}
    }
}
