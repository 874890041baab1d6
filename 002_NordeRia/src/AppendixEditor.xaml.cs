/*
 * Hosts a WPF editor window for one appendix, whose rich text is kept as an RTF string in the
 * Value dependency property and mirrored into the appendix's Document. Setting Value writes
 * Appendix.Document at once and then reloads the RichTextBox later on the dispatcher;
 * UpdateAppendix goes the other way, serializing the editor to RTF and pushing it back through
 * SetCurrentValue, which runs that same reload. Focus loss, window closing and the save command
 * all commit through UpdateAppendix, while the isAppendixValueCleared flag links the clear
 * command, text changes and the next commit. Most handlers dereference the appendix's Owner
 * without checks, so the Appendix property must be set before the window is used. Find-panel
 * searching, swapping appendix positions, exporting and deleting table rows are further user
 * actions on the same document.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

using NordeRia.Library;
using NordeRia;

namespace NordeRia
{
    public partial class AppendixEditor : Window
    {
        /// <summary>
        /// True only between the clear command and the next TextChanged; UpdateAppendix reads it to
        /// decide whether to commit an empty string.
        /// </summary>
        private bool isAppendixValueCleared = false;
        /// <summary>
        /// Slack added to the measured text width when sizing the page, e.g. text 500 wide gives a
        /// page width of 800.
        /// </summary>
        private const double _PageWidthOffset = 300.0;

        /// <summary>
        /// Reloaded with the editor on every Find call, so search results always reflect the
        /// current content.
        /// </summary>
        private SearchManager _SearchManager = new SearchManager();
        private bool _IsWindowOpen = true;
        private BackgroundWorker _IdleUpdater = new BackgroundWorker();
        /// <summary>
        /// Assembly title, read once in the constructor; RefreshTitle picks test or production
        /// styling by whether it contains "Test".
        /// </summary>
        private string productName;
        /// <summary>
        /// Backing field for Appendix; its Owner is used unguarded by the title, colour, key,
        /// reorder and export code.
        /// </summary>
        private NordeRia.Library.Appendix _Appendix;

        #region Constructor

        public AppendixEditor()
        {
            this.InitializeComponent();
            // Registered on the window, so paste events bubbling up from any text box inside it
            // mark the owner as changed.
            DataObject.AddPastingHandler(this, new DataObjectPastingEventHandler(OnPaste));

            Assembly assembly = Assembly.GetExecutingAssembly();
            var productNameAttribute = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
            // Requires the executing assembly to carry an AssemblyTitleAttribute, since the result
            // is dereferenced directly.
            productName = productNameAttribute.Title;

        }

        #endregion 

        /// <summary>
        /// Each edit resizes the page and clears the cleared flag, so the next commit stores the
        /// editor's RTF again rather than an empty string.
        /// </summary>
        private void AppendixValueTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetPageWidthDynamically();
            _LastInput = DateTime.Now;
            this.isAppendixValueCleared = false;
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (_Appendix != null && _Appendix.Owner != null)
                _Appendix.Owner.HasChanges = true;
        }

        /// <summary>
        /// Widens the document page to fit its longest text line, so lines do not wrap, and shows a
        /// horizontal scroll bar only while that page is wider than the control.
        /// </summary>
        private void SetPageWidthDynamically()
        {
            var formattedText = new FormattedText(
                AppendixValueTxt.Document.GetText(false),
                CultureInfo.CurrentCulture,
                AppendixValueTxt.Document.FlowDirection,
                new Typeface(AppendixValueTxt.Document.FontFamily, AppendixValueTxt.Document.FontStyle, AppendixValueTxt.Document.FontWeight, AppendixValueTxt.Document.FontStretch),
                AppendixValueTxt.Document.FontSize,
                AppendixValueTxt.Document.Foreground);

            // Example: control 600 wide and text 200 wide gives 500, so the page stays 600 and the
            // scroll bar is disabled; text 400 wide gives 700, so the page becomes 700 and the
            // scroll bar turns to Auto.
            var formattedWidth = formattedText.Width + _PageWidthOffset;
            AppendixValueTxt.Document.PageWidth = formattedWidth < AppendixValueTxt.ActualWidth ? AppendixValueTxt.ActualWidth : formattedWidth;

            // ActualWidth is 0 before the first layout, and in that case the scroll bar is not
            // switched on.
            if (formattedWidth > AppendixValueTxt.ActualWidth && AppendixValueTxt.ActualWidth != 0)
            {
                // Only Disabled and Auto are toggled; any other visibility set on the control is
                // left as it is.
                if (AppendixValueTxt.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled)
                {
                    AppendixValueTxt.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
            }
            else
            {
                if (AppendixValueTxt.HorizontalScrollBarVisibility == ScrollBarVisibility.Auto)
                {
                    AppendixValueTxt.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }
            }
        }


        #region MainMenu

        private void MenuOpen(object sender, RoutedEventArgs e)
        {
            this.MainMenu.IsOpen = true;
        }

        #endregion

        #region Appendix
        public NordeRia.Library.Appendix Appendix
        {
            get { return _Appendix; }
            // Both refresh calls read _Appendix.Owner, so the assigned appendix and its owner must
            // not be null.
            set
            {
                _Appendix = value; this.NameTxt.DataContext = _Appendix;
                RefreshTitle();
                RefreshLightDarkMode();
            }
        }
        /// <summary>
        /// Colours the editor for the owner's light or dark mode: white on dark grey in dark mode,
        /// black on white in light mode.
        /// </summary>
        public void RefreshLightDarkMode()
        {
            AppendixValueTxt.Background = _Appendix.Owner.IsLightMode
                ? Tools.ToSolidColorBrush("#FFFFFF")
                : Tools.ToSolidColorBrush("#333333");

            SolidColorBrush foregroundColorBrush = _Appendix.Owner.IsLightMode
                ? Tools.ToSolidColorBrush("#000000")
                : Tools.ToSolidColorBrush("#FFFFFF");

            AppendixValueTxt.Foreground = foregroundColorBrush;

            // Runs loaded from RTF can carry their own foreground, which overrides the control's,
            // so the colour is also applied to the whole content; it then becomes part of the RTF
            // that UpdateAppendix saves.
            new TextRange(AppendixValueTxt.Document.ContentStart, AppendixValueTxt.Document.ContentEnd).ApplyPropertyValue(
                TextElement.ForegroundProperty,
                foregroundColorBrush);
        }

        /// <summary>
        /// Builds the title bar text and window title from the owner's name and the appendix's full
        /// name, and chooses test or production styling from the assembly title.
        /// </summary>
        public void RefreshTitle()
        {
            // The match is case-sensitive, so a title containing only "test" gets production
            // styling.
            if (productName.Contains("Test"))
            {
                TitleBarText.Text = $"Test Capture - {_Appendix.Owner.Name}";
                Title = $"{_Appendix.Owner.Name} - {_Appendix.FullName} - Test Capture";                
                this.TitleBarText.Foreground = this.NameTxt.Foreground = new SolidColorBrush(Colors.White);
                this.FrameOuter.Background = Tools.ToSolidColorBrush("#006699");
                // The TestIcon setting must hold an absolute URI, or the Uri constructor throws.
                Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["TestIcon"]));
                this.txtWaterMark.Visibility = Visibility.Visible;
                this.BorderThickness = new Thickness(2);
            }
            else
            {
                // This branch resets only the title text colour and the icon; the frame colour,
                // watermark and border keep whatever values they already have.
                TitleBarText.Text = $"Capture - {_Appendix.Owner.Name}";
                Title = $"{_Appendix.Owner.Name} - {_Appendix.FullName} - Capture";
                TitleBarText.Foreground = new SolidColorBrush(Colors.Black);
                // The ProdIcon setting must hold an absolute URI, just as TestIcon must in the
                // test branch.
                Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["ProdIcon"]));
            }
        }

        #endregion

        #region Window Commands
        private void ChromeButtonHover(object sender, MouseEventArgs e)
        {
            // Both hover handlers assume the sender is a Border; chrome buttons go to full opacity
            // on hover and half opacity when the mouse leaves.
            Border border = sender as Border;
            border.Opacity = 1;
        }
        private void ChromeButtonHoverOut(object sender, MouseEventArgs e)
        {
            Border border = sender as Border;
            border.Opacity = .5;
        }
        private void MinimizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        private void MaximizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        private void WindowStateChanged(object sender, EventArgs e)
        {
            this.TitleBar.Margin = this.WindowState == WindowState.Maximized ? new Thickness(6, 6, 6, 0) : new Thickness(4, 0, 4, 0);
            this.ChromeButtons.Margin = this.WindowState == WindowState.Maximized ? new Thickness(0, 3, 7, 0) : new Thickness(0, 3, 1, 0);
        }
        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Closes only when the owner reports the removal succeeded; closing still runs
        /// WindowClosing, which commits the editor content into the removed appendix.
        /// </summary>
        private void RemoveAppendixClick(object sender, RoutedEventArgs e)
        {
            if (Appendix.Owner.RemoveAppendix(_Appendix))
            {
                MainWindow.Current.RefreshAppendicesMenu();
                this.Close();
            }
        }
        private void SaveAppendixClick(object sender, RoutedEventArgs e)
        {
            this.UpdateAppendix();
        }
        /// <summary>
        /// Exports either as standalone RTF or as a .hpac file, choosing the format by the chosen
        /// file's extension without regard to case.
        /// </summary>
        private void ExportAppendixClick(object sender, RoutedEventArgs e)
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog();
            saveDialog.DefaultExt = ".hpac";
            saveDialog.Filter = "Capture (*.hpac)|*.hpac|RTF Files(*.rtf)|*.rtf";
            saveDialog.Title = "Save As..";

            var result = saveDialog.ShowDialog();
            if (result == true)
            {
                var filePath = saveDialog.FileName;

                try
                {
                    //RTF Export
                    if (filePath.ToLower().EndsWith(".rtf"))
                    {
                        // The RTF is parsed into a fresh FlowDocument and saved again, so the file
                        // contains RTF as written by WPF rather than the stored string verbatim.
                        var rtf = new FlowDocument();

                        var textRange = new TextRange(rtf.ContentStart, rtf.ContentEnd);

                        // This uses Appendix.Document, the value last committed through Value, so
                        // edits made after the last UpdateAppendix are not included;
                        // Encoding.ASCII turns any character above 127 into '?'.
                        using (MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(this.Appendix.Document)))
                        {
                            textRange.Load(ms, DataFormats.Rtf);
                        }

                        var fStream = new FileStream(filePath, FileMode.Create);
                        textRange.Save(fStream, DataFormats.Rtf);
                        fStream.Close();
                    }

                    //*.hpac Export
                    if (filePath.ToLower().EndsWith(".hpac"))
                    {
                        // The file text comes from the owner's GenerateFileContent called with
                        // these fixed arguments.
                        File.WriteAllText(filePath, this.Appendix.Owner.GenerateFileContent(0, false, false, false, true, false, false, false, true));
                    }
                }
                catch (Exception exp)
                {
                    // Any failure in either branch is reported in a message box and nothing is
                    // retried; a file that was partly written is left in place.
                    MessageBox.Show(Application.Current.MainWindow, $"Failed to save:\r\n\r\n{exp.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        /// <summary>
        /// Two-way by default, so a binding on Value receives the RTF that UpdateAppendix pushes
        /// with SetCurrentValue, and that call keeps the binding in place.
        /// </summary>
        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set 
            { 
                SetValue(ValueProperty, value); 
            }
        }
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value",
                typeof(string),
                typeof(AppendixEditor),
                new FrameworkPropertyMetadata
                {
                    PropertyChangedCallback = OnValuePropertyChanged,
                    BindsTwoWayByDefault = true,
                    DefaultValue = string.Empty
                });
        /// <summary>
        /// Stores the new RTF in the appendix at once, then reloads it into the editor; Appendix
        /// must already be set or the first line throws.
        /// </summary>
        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue == e.NewValue) 
                return;

            var editorControl = (AppendixEditor)d;
            editorControl.Appendix.Document = e.NewValue.ToString();

            // The reload is deferred so it does not run inside the property change. Because it
            // replaces the editor content it raises TextChanged, which resets isAppendixValueCleared.
            editorControl.Dispatcher.BeginInvoke(() =>
            {                   
                try
                {
                    // Loading invalid RTF throws, which sends control to the plain-text fallback
                    // below.
                    using (MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(e.NewValue.ToString())))
                    {
                        var textRange = new TextRange(editorControl.AppendixValueTxt.Document.ContentStart, editorControl.AppendixValueTxt.Document.ContentEnd);
                        textRange.Load(ms, DataFormats.Rtf);
                        editorControl.RefreshLightDarkMode();
                    }                        
                }
                catch (Exception)
                {
                    //So if it's imcompatable with RTF let's try TEXT and strip out the junk
                    try
                    {
                        // Fallback: a WinForms RichTextBox extracts the plain text, which is
                        // trimmed and loaded as text into a brand-new FlowDocument that replaces
                        // the editor's document object.
                        var rtfRTB = new System.Windows.Forms.RichTextBox();
                        rtfRTB.Rtf = e.NewValue.ToString();
                        var textAppendix = rtfRTB.Text.Trim();

                        // Characters above 127 become '?' here, so recovered non-ASCII text is
                        // altered.
                        byte[] asciiBytes = Encoding.ASCII.GetBytes(textAppendix);

                        editorControl.AppendixValueTxt.Document = new FlowDocument();
                        using (MemoryStream ms = new MemoryStream(asciiBytes))
                        {
                            var textRange = new TextRange(editorControl.AppendixValueTxt.Document.ContentStart, editorControl.AppendixValueTxt.Document.ContentEnd);

                            textRange.Load(ms, DataFormats.Text);
                        }

                        // Colouring failures are swallowed so that the recovered text stays in the
                        // editor.
                        try
                        {
                            editorControl.RefreshLightDarkMode();
                        }
                        catch
                        {
                        }

                      

                    }
                    catch (Exception exp2)
                    {
                        // If even the text fallback fails, the editor keeps its previous content
                        // while Appendix.Document already holds the new value.
                        MessageBox.Show(MainWindow.Current, $"Could not parse appendix text.\r\n\r\n{exp2.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            });
        }

        /// <summary>
        /// Commits on every focus loss, so Value follows the editor without an explicit save.
        /// </summary>
        private void ValueTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            this.UpdateAppendix();
        }


        /// <summary>
        /// Serializes the editor to RTF and commits it to Value, unless that would replace stored
        /// text with an RTF document that has no visible text.
        /// </summary>
        public void UpdateAppendix()
        {
            Console.WriteLine(">>>>>>>>>> Updating appendix...");

            string newValue = string.Empty;
            TextRange textRange = new TextRange(AppendixValueTxt.Document.ContentStart, AppendixValueTxt.Document.ContentEnd);

            using (MemoryStream ms = new MemoryStream())
            {
                textRange.Save(ms, DataFormats.Rtf);
                // isAppendixValueCleared is true only after "Clear Appendix" and false again after any
                // text change, so a clear followed by no typing is stored as an empty string
                // instead of the RTF of an empty document.
                newValue = this.isAppendixValueCleared ? string.Empty : Encoding.ASCII.GetString(ms.ToArray());
            }

            string oldValue = this.GetValue(ValueProperty) == null
                ? string.Empty
                : this.GetValue(ValueProperty).ToString();

            // The guard applies only when both values are RTF; a cleared value of "" skips it and
            // is committed as an empty string.
            if (newValue.StartsWith("{\\rtf") && oldValue.StartsWith("{\\rtf"))
            {
                // One WinForms control is reused to turn both RTF strings into trimmed plain text
                // for the blank-content check.
                var rtbFormsNewValue = new System.Windows.Forms.RichTextBox();

                rtbFormsNewValue.Rtf = newValue;
                string newValueText = rtbFormsNewValue.Text.Trim();

                rtbFormsNewValue.Rtf = oldValue;//intentionally use oldValue inside rtf, and normal value outside scope
                string oldValueText = rtbFormsNewValue.Text.Trim();

                //this is a hack to verify we aren't trying to load a garbage too large file into the UI control
                if (string.IsNullOrWhiteSpace(newValueText) && !string.IsNullOrWhiteSpace(oldValueText))//don't want to lose any old value rtf in scnario above...
                {
                    var rtOldValueBytes = Encoding.ASCII.GetBytes(this.GetValue(ValueProperty).ToString());

                    if (rtOldValueBytes.Length > 0)
                    {
                        using (MemoryStream ms = new MemoryStream(rtOldValueBytes))
                        {
                            var textRange2 = new TextRange(AppendixValueTxt.Document.ContentStart, AppendixValueTxt.Document.ContentEnd);
                            textRange2.Load(ms, DataFormats.Rtf);
                        }
                    }

                    return;//abort trying to set appendix value to garbage too large data
                }
            }

            // SetCurrentValue keeps any binding on Value and, when the value changes, runs
            // OnValuePropertyChanged, which reloads this same RTF into the editor.
            this.SetCurrentValue(ValueProperty, newValue);
        }

        /// <summary>
        /// The editor takes focus first so the match that Select highlights is visible; the search
        /// runs backwards here and forwards in NextButtonClick.
        /// </summary>
        private void PreviousButtonClick(object sender, MouseButtonEventArgs e)
        {
            this.AppendixValueTxt.Focus();
            this._SearchManager.Navigate(SearchManager.SearchDirection.Backwards, this.AppendixValueTxt);
            this._SearchManager.Select();
        }

        private void NextButtonClick(object sender, MouseButtonEventArgs e)
        {
            this.AppendixValueTxt.Focus();
            this._SearchManager.Navigate(SearchManager.SearchDirection.Forward, this.AppendixValueTxt);
            this._SearchManager.Select();
        }

        /// <summary>
        /// Selects the search text so typing replaces it, and sets the text colour to black.
        /// </summary>
        private void MouseEnterSearch(object sender, MouseButtonEventArgs e)
        {
            this.SearchTxt.SelectAll();
            this.SearchTxt.Foreground = Brushes.Black;
        }

        private void SearchTxtChanged(object sender, TextChangedEventArgs e)
        {
            this.Find();
        }

        /// <summary>
        /// Runs a fresh search on every keystroke; the placeholder text itself is never searched.
        /// </summary>
        private void Find()
        {
            if (this.SearchTxt.Text.Equals("Enter search text..."))
            {
                return;
            }

            this._SearchManager.LoadRTB(this.AppendixValueTxt);
            this._SearchManager.ResetSearchResults();
            this._SearchManager.Search(this.SearchTxt.Text);

            // With no matches, both navigation buttons are disabled and the count shows "0".
            if (this._SearchManager.HasResults)
            {
                this.PreviousButton.IsEnabled = true;
                this.NextButton.IsEnabled = true;
                this.FoundCountTxt.Text = this._SearchManager.FoundCountString;
            }
            else
            {
                this.ResetSearchContent();
            }
        }

        private void ResetSearchContent()
        {
            this.PreviousButton.IsEnabled = false;
            this.NextButton.IsEnabled = false;
            this.FoundCountTxt.Text = "0";
        }

        /// <summary>
        /// A committed name change alters both the appendices menu and the window title, so both
        /// are rebuilt.
        /// </summary>
        private void AppendixNameTxt_OnSourceUpdated(object sender, DataTransferEventArgs e)
        {
            MainWindow.Current.RefreshAppendicesMenu();
            RefreshTitle();
        }

        private DateTime? _LastInput = null;

        /// <summary>
        /// Shows the reorder submenu only when the owner has appendices, then rebuilds it with one
        /// item per appendix in list order.
        /// </summary>
        private void MainMenuLoaded(object sender, RoutedEventArgs e)
        {
            this.ReorderAppendixMenu.Visibility = this.Appendix != null && this.Appendix.Owner != null && this.Appendix.Owner.Appendices.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            #region Populate Reorder Menu


            // Cleared first so repeated Loaded events do not add duplicate items.
            this.ReorderAppendixMenu.Items.Clear();

            for (int i = 0; i < _Appendix.Owner.Appendices.Count; i++)
            {
                var appendix = _Appendix.Owner.Appendices[i];

                var mi = new MenuItem()
                {
                    Header = $" Swap positions with {appendix.FullName}",
                    Tag = appendix,
                    IsEnabled = appendix != this.Appendix
                };

                mi.Icon = new TextBlock
                {
                    Text = i % 2 == 0 ? "📑" : "📒",
                    FontFamily = new FontFamily("Segoe UI Symbol"),
                    SnapsToDevicePixels = true,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Tools.ToSolidColorBrush("#CC0000")
                };

                mi.Click += this.AppendixMenuItemClick;
                this.ReorderAppendixMenu.Items.Add(mi);
            }

            #endregion
        }

        /// <summary>
        /// Swaps the clicked appendix and this editor's appendix in the owner's list, then
        /// refreshes both appendices and the main window's menu.
        /// </summary>
        private void AppendixMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (sender.GetType().Equals(typeof(MenuItem)))
            {
                var mi = sender as MenuItem;

                // The exact-type checks mean a subclass of MenuItem or Appendix is ignored,
                // although the menu refresh still runs for any MenuItem.
                if (mi.Tag != null && mi.Tag.GetType().Equals(typeof(NordeRia.Library.Appendix)))
                {
                    var appendix = (NordeRia.Library.Appendix)mi.Tag;

                    // Example: list [A, B, C], this editor on A, item C clicked gives itemIndex 2
                    // and currentIndex 0; the two writes turn the list into [C, B, A].
                    int itemIndex = this._Appendix.Owner.Appendices.IndexOf(appendix);
                    int currentIndex = this._Appendix.Owner.Appendices.IndexOf(this.Appendix);

                    this._Appendix.Owner.Appendices[itemIndex] = this.Appendix;
                    this._Appendix.Owner.Appendices[currentIndex] = appendix;

                    this.Appendix.Refresh();
                    appendix.Refresh();
                }

                MainWindow.Current.RefreshAppendicesMenu();
            }

        }

        /// <summary>
        /// This name binding refreshes the functions menu, while the other name binding refreshes
        /// the appendices menu.
        /// </summary>
        private void NameTxt_OnSourceUpdated(object sender, DataTransferEventArgs e)
        {
            RefreshTitle();
            MainWindow.Current.RefreshFunctionsMenu();
        }

        /// <summary>
        /// Leaving the name box switches back from the edit view to the read-only title view.
        /// </summary>
        private void NameTxtEdit_LostFocus(object sender, RoutedEventArgs e)
        {
            this.TitleBarNameContainer.Visibility = Visibility.Visible;
            this.NameEditContainer.Visibility = Visibility.Collapsed;
            MainWindow.Current.RefreshAppendicesMenu();
        }

        private void ClickXHideFindPanel(object sender, MouseButtonEventArgs e)
        {
            FindPanel.Visibility = Visibility.Collapsed;
            SearchTxt.Text = string.Empty;
            SearchTxt.HelpText = "Enter search text...";
            AppendixValueTxt.Focus();
        }

        /// <summary>
        /// Double-click swaps the read-only title for the name edit box, with its text fully
        /// selected.
        /// </summary>
        private void TitleBarNameContainerDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.TitleBarNameContainer.Visibility = Visibility.Collapsed;
            this.NameEditContainer.Visibility = Visibility.Visible;
            this.NameTxtEdit.Focus();
            this.NameTxtEdit.SelectAll();
        }

        private void TitleBarNameContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event is left unhandled so other handlers on its route still receive it.
            DragMove();
            e.Handled = false;
        }

        private void SearchBoxKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if  (FindPanel.Visibility == Visibility.Visible)
                {
                    this.HideFindPanel();
                }
            }
        }

        /// <summary>
        /// Shows or hides the find panel; each time it opens, the search box is emptied and shows
        /// its help text.
        /// </summary>
        public void ToggleFindPanel()
        {
            UseCaseTracker.Track("User toggled find panel");

            this.FindPanel.Visibility = this.FindPanel.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;

            if (this.FindPanel.Visibility == Visibility.Visible)
            {
                this.SearchTxt.Focus();
                this.SearchTxt.Text = string.Empty;
                this.SearchTxt.HelpText = "Enter search text...";
                this.SearchTxt.SelectAll();
                this.SearchTxt.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Ctrl+Shift+F toggles the find panel and Escape hides it if it is open.
        /// </summary>
        private void AppendixValueTxtKeyDown(object sender, KeyEventArgs e)
        {
            bool SHIFT = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            //Use CTRL + SHIFT + F for finding
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) & SHIFT &&
        e.Key == Key.F)
            {
                this.ToggleFindPanel();
            }
            else
            //Close find window on escape key
            if (e.Key == Key.Escape)
            {
                if (this.FindPanel.Visibility == Visibility.Visible)
                {
                    this.HideFindPanel();            
                }
            }

            // Every key that reaches this handler marks the owner as changed, including arrows,
            // modifiers and the shortcuts above.
            _Appendix.Owner.HasChanges = true;
        }

        private void HideFindPanel()
        {
            FindPanel.Visibility = Visibility.Collapsed;
            SearchTxt.Text = string.Empty;
            SearchTxt.HelpText = "Enter search text...";
            AppendixValueTxt.Focus();
        }

        /// <summary>
        /// Commits the editor content one last time before the window closes.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            _IsWindowOpen = false;
            UpdateAppendix();
        }

        private void DeleteRowsClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedRowsFromTable();
        }

        /// <summary>
        /// Empties the editor and sets the flag, so the next UpdateAppendix stores an empty string
        /// instead of the RTF of an empty document, unless a text change resets the flag first.
        /// </summary>
        private void CleaAppendixValue(object sender, RoutedEventArgs e)
        {
            AppendixValueTxt.Document.Blocks.Clear();
            isAppendixValueCleared = true;
        }

        /// <summary>
        /// Deletes the table rows touched by the selection, but only when the caret is inside a
        /// table that is a top-level block of the document.
        /// </summary>
        public void DeleteSelectedRowsFromTable()
        {
            var start = AppendixValueTxt.Selection.Start;
            var end = AppendixValueTxt.Selection.End;
            var xamlSelection = new TextRange(start, end);
            var selectedAreaXaml = GetSelectedAreaXaml(AppendixValueTxt, xamlSelection);

            var curCaret = AppendixValueTxt.CaretPosition;

            // Both comparisons are strict, so a caret exactly at a block's content start or end
            // matches no block and nothing is deleted.
            var curBlock = AppendixValueTxt.Document.Blocks
                .Where(x => x.ContentStart.CompareTo(curCaret) == -1 && x.ContentEnd.CompareTo(curCaret) == 1)
                .FirstOrDefault();

            // The type is matched by its name, so only blocks whose runtime type is named exactly
            // Table are handled.
            if (curBlock != null && curBlock.GetType().Name == "Table")
            {
                var rowsToRemove = new List<TableRow>();
                Table selectedTable = curBlock as Table;

                foreach (TableRowGroup trGroup in selectedTable.RowGroups)
                {
                    for (int rowIndex = 0; rowIndex < trGroup.Rows.Count; rowIndex++)
                    {
                        TableRow tableRow = trGroup.Rows[rowIndex];

                        for (int cellIndex = 0; cellIndex < tableRow.Cells.Count; cellIndex++)
                        {
                            TableCell tableCell = trGroup.Rows[rowIndex].Cells[cellIndex];

                            // A row is marked when the selection contains the start of any one of
                            // its cells.
                            if (AppendixValueTxt.Selection.Contains(tableCell.ElementStart) && !rowsToRemove.Contains(tableRow))
                            {
                                rowsToRemove.Add(tableRow);
                            }
                        }
                    }
                }

                // Rows are collected first and removed afterwards, because removing them inside
                // the index loops would shift the indices still to be visited.
                if (rowsToRemove.Count > 0)
                {
                    foreach (TableRowGroup trGroup in selectedTable.RowGroups)
                    {
                        // Each group loses only the marked rows that are its own.
                        foreach (TableRow row in rowsToRemove.Where(row => row.Parent == trGroup))
                            trGroup.Rows.Remove(row);
                    }
                }

                // The caret goes to the old selection end, which now lies after the removed rows.
                AppendixValueTxt.CaretPosition = end;
            }
        }

        /// <summary>
        /// Serializes the range as XAML into memory and decodes those bytes as UTF-8.
        /// </summary>
        private static string GetSelectedAreaXaml(RichTextBox rt, TextRange range)
        {
            MemoryStream stream = new MemoryStream();
            range.Save(stream, DataFormats.Xaml);

            return Encoding.UTF8.GetString(stream.ToArray());
        }

    }
}
