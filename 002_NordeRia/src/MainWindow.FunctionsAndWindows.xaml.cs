/*
 * Handles the main window's functions, appendices, child windows and screen snips. Imported
 * functions and appendices are added to the editor's current workflow and opened in their own
 * editor windows, and the Functions menu is rebuilt from the workflow's function list. Function
 * editors and compare views are kept in window lists, and their Closed handlers take them off
 * again; Window_Closing closes each window still open, but only after the main editor agrees to
 * close. A snip covers every screen with a frozen screenshot, lets the user drag a rectangle,
 * crops it and pastes it into a new appendix through the clipboard.
 */
using NordeRia.Controls;
using NordeRia.Library;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsInput;
using WindowsInput.Native;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Event Handlers
        /// <summary>
        /// Loads the chosen capture or HMW file as a workflow and adds it to the current workflow
        /// as a function. It then opens that function's editor and rebuilds the Functions menu.
        /// Function names must be unique: if a function with the loaded workflow's name already
        /// exists, the user gets a message and nothing is added.
        /// </summary>
        private void ImportFunctionClick(object sender, RoutedEventArgs e)
        {
            EventId eventId = new EventId("ImportFunctionClick".GetHashCode(),"ImportFunctionClick");
            Guid correlationId = Guid.NewGuid();
            // The correlation id is new on every call, so the log entries from one click can be
            // grouped apart from other calls of the same handler.
            AppLogger.Logger.Information("MainWindow: ImportFunctionClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            OpenFileDialog dialog = new OpenFileDialog();
            Workflow wf = null;
            dialog.Filter = "All Files(*.hpac, *.hmw)|*.hpac;*.hmw|Capture Files(*.hpac)|*.hpac|HMW Files(*.hmw)|*.hmw";
            dialog.Title = "Open Capture File";
            var result = (bool)dialog.ShowDialog();

            // Cancelling the dialog leaves the workflow and menus untouched.
            if (result)
            {
                wf = Workflow.Open(dialog.FileName);
                // Open has already told the user why a file could not be read.
                if (wf == null)
                    return;

                // The names are compared with ==, which is exact and case-sensitive, so "Calc" and
                // "calc" can both exist.
                if (Editor.Workflow.Functions.Any(f => f.Name == wf.Name))
                {
                    MessageBox.Show(Application.Current.MainWindow, "A function with that name already exists", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The Function returned by AddFunction is the one opened, so the editor works on
                // the instance the workflow holds. The menu is rebuilt afterwards so the new
                // function appears in it.
                OpenFunction(Editor.Workflow.AddFunction(wf, false));
                RefreshFunctionsMenu();
            }
        }
        /// <summary>
        /// An RTF file becomes one new appendix, and its Document is the file's raw text. A capture
        /// file gives one new appendix for each appendix it holds. Each new appendix is opened in
        /// an editor, and then the appendices menu is rebuilt once. An exception is logged and
        /// shown in a message box; appendices added before it stay in the workflow.
        /// </summary>
        private void ImportAppendixClick(object sender, RoutedEventArgs e)
        {
            EventId eventId = new EventId("ImportAppendixClick".GetHashCode(), "ImportAppendixClick");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: ImportAppendixClick initialized successfully.", eventId, correlationId);
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "All Files(*.hpac, *.rtf)|*.hpac;*.rtf|Capture Files(*.hpac)|*.hpac|RTF Files(*.rtf)|*.rtf";
            dialog.Title = "Open File";
            var result = (bool)dialog.ShowDialog();

            if (result)
            {
                string path = dialog.FileName;

                try
                {
                    // The extension is lowered before matching, so ".RTF" and ".rtf" both count. A
                    // file with neither extension adds nothing, but the menu is still rebuilt.
                    if (path.ToLower().EndsWith(".rtf"))
                    {
                        string content = File.ReadAllText(path);
                        var appendix = Editor.Workflow.AddAppendix();
                        appendix.Document = content;
                        appendix.Owner = this.Editor.Workflow;
                        OpenAppendix(appendix);                        
                    }
                    else if (path.ToLower().EndsWith(".hpac"))
                    {
                        Workflow wf = Workflow.Open(dialog.FileName);

                        // Only the Document text is copied. Anything else on the new appendix
                        // comes from AddAppendix on the current workflow, not from the source
                        // file.
                        foreach (Appendix apx in wf.Appendices)
                        {
                            var appendix = Editor.Workflow.AddAppendix();
                            appendix.Document = apx.Document;
                            appendix.Owner = this.Editor.Workflow;
                            OpenAppendix(appendix);
                        }
                    }

                    RefreshAppendicesMenu();
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(ex, "MainWindow: Exception caught at SendForReviewClick()",eventId,correlationId);
                    MessageBox.Show(Application.Current.MainWindow, string.Format("Failed to save:\r\n\r\n{0}", ex.Message), "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        /// <summary>
        /// Keeps at most one editor per function. If an editor for this Function is already in
        /// _FunctionEditorWindows, that editor is brought forward and returned, and no second
        /// window opens. A new editor is put in the list and hooked to FunctionEditorClosed, so
        /// closing it takes it back out of the list.
        /// </summary>
        public FunctionEditor OpenFunction(Function Function)
        {
            EventId eventId = new EventId("OpenFunction".GetHashCode(),"OpenFunction");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: OpenFunction initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (_FunctionEditorWindows.Any(editor => editor.Function == Function))
            {
                FunctionEditor openEditor = _FunctionEditorWindows.Where(editor => editor.Function == Function).FirstOrDefault();
                openEditor.Activate();
                return openEditor;
            }

            // Only newly opened windows are tracked here, not the activation of an editor that is
            // already open.
            UseCaseTracker.Track("User opened function '{0}'", Function.Name);
            FunctionEditor editor = new FunctionEditor() { Function = Function };
            _FunctionEditorWindows.Add(editor);
            editor.Closed += FunctionEditorClosed;
            editor.Show();

            // The position is set after Show, 25 pixels right of and below the main window. A main
            // window at (100, 50) puts the editor at (125, 75).
            editor.Left = this.Left + 25;
            editor.Top = this.Top + 25;
            return editor;
        }
        #endregion
        #region Window Events
        /// <summary>
        /// Taking the view out of _CompareViewWindows keeps the list to open views only, so
        /// Window_Closing never tries to close one twice. The check needs the exact CompareView
        /// type, so a subclass instance would stay in the list.
        /// </summary>
        private void CompareViewClosed(object sender, EventArgs e)
        {
            EventId eventId = new EventId("CompareViewClosed".GetHashCode(),"CompareViewClosed");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: CompareViewClosed initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (sender.GetType().Equals(typeof(CompareView)))
            {
                _CompareViewWindows.Remove((CompareView)sender);
            }
        }
        /// <summary>
        /// Clears the closed editor's DataContext and then takes it out of _FunctionEditorWindows.
        /// OpenFunction can then open a fresh editor for the same function later. As with compare
        /// views, the type must match exactly.
        /// </summary>
        private void FunctionEditorClosed(object sender, EventArgs e)
        {
            EventId eventId = new EventId("FunctionEditorClosed".GetHashCode(), "FunctionEditorClosed");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: FunctionEditorClosed initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (sender.GetType().Equals(typeof(FunctionEditor)))
            {
                FunctionEditor window = (FunctionEditor)sender;
                window.DataContext = null;
                _FunctionEditorWindows.Remove(window);
            }
        }
        #endregion
        #region Menu Methods
        /// <summary>
        /// Rebuilds the Functions menu from the workflow. The three fixed items come first. If
        /// there are any functions, a separator follows; if there are two or more, an "Open All"
        /// item and another separator follow that. Last comes one item for each function. Nothing
        /// happens when there is no editor or workflow. An exception is logged without its details
        /// and may leave the menu half built.
        /// </summary>
        public void RefreshFunctionsMenu()
        {
            EventId eventId = new EventId("RefreshFunctionsMenu".GetHashCode(), "RefreshFunctionsMenu");
            Guid correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: RefreshFunctionsMenu initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                if (Editor != null && Editor.Workflow != null)
                {
                    FunctionsMenu.Items.Remove(AddFunctionMenu);
                    FunctionsMenu.Items.Remove(ImportFunctionMenu);
                    FunctionsMenu.Items.Remove(ConvertToFunctionMenu);

                    // Clear drops every generated item and separator from the last build. The
                    // fixed items are added back first so they stay at the top.
                    FunctionsMenu.Items.Clear();

                    FunctionsMenu.Items.Add(AddFunctionMenu);
                    FunctionsMenu.Items.Add(ImportFunctionMenu);
                    FunctionsMenu.Items.Add(ConvertToFunctionMenu);

                    if (Editor.Workflow.Functions.Count > 0)
                    {
                        FunctionsMenu.Items.Add(new Separator());

                        // With one function the menu ends with a separator and that function's
                        // item. With three it ends with a separator, Open All, a separator and
                        // three items.
                        if (Editor.Workflow.Functions.Count > 1)
                        {
                            MenuItem item = new MenuItem();
                            item.Header = "  Open All";
                            item.FontWeight = FontWeights.Bold;

                            TextBlock icon = new TextBlock() { Text = "📐", FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol") };
                            icon.SnapsToDevicePixels = true;
                            icon.Margin = new Thickness(0);
                            icon.Padding = new Thickness(0);
                            icon.HorizontalAlignment = HorizontalAlignment.Center;
                            icon.VerticalAlignment = VerticalAlignment.Center;
                            icon.Foreground = NordeRia.Library.Tools.ToSolidColorBrush("#6699FF");
                            item.Icon = icon;
                            item.Click += OpenAllFunctions;

                            FunctionsMenu.Items.Add(item);
                            FunctionsMenu.Items.Add(new Separator());
                        }

                        for (int i = 0; i < Editor.Workflow.Functions.Count; i++)
                        {
                            MenuItem item = new MenuItem();
                            item.Header = string.Format(" {0}", Editor.Workflow.Functions[i].Name);
                            // The Tag holds the Function object itself, and FunctionMenuItemClick
                            // reads it back. The header gets a leading space.
                            item.Tag = Editor.Workflow.Functions[i];

                            // Icons alternate by index: index 0, 2, 4 get the first glyph and
                            // index 1, 3, 5 the second.
                            TextBlock icon = new TextBlock() { Text = i % 2 == 0 ? "📏" : "📐", FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol") };
                            icon.SnapsToDevicePixels = true;
                            icon.Margin = new Thickness(0);
                            icon.Padding = new Thickness(0);
                            icon.HorizontalAlignment = HorizontalAlignment.Center;
                            icon.VerticalAlignment = VerticalAlignment.Center;
                            icon.Foreground = NordeRia.Library.Tools.ToSolidColorBrush("#6699FF");
                            item.Icon = icon;
                            item.Click += new RoutedEventHandler(FunctionMenuItemClick);
                            item.ToolTip = "Ctrl+Click to remove";

                            FunctionsMenu.Items.Add(item);
                        }
                    }
                }
            }
            catch (Exception)
            { 
                AppLogger.Logger.Error("MainWindow: Exception caught at RefreshFunctionsMenu().{@eventId} {@correlationId}",eventId, correlationId);
            }
        }
        /// <summary>
        /// The Tag holds the path of a recovered file. A plain click opens it with
        /// Editor.Open(path, true). A Ctrl+click asks whether to remove it; Yes removes the file
        /// and rebuilds the recovery menu. Answering No falls through and opens the file, just as a
        /// plain click would.
        /// </summary>
        private void RecoveryFileMenuItemClick(object sender, RoutedEventArgs e)
        {
            EventId eventId = new EventId("RecoveryFileMenuItemClick".GetHashCode(), "RecoveryFileMenuItemClick");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: RecoveryFileMenuItemClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (sender.GetType().Equals(typeof(MenuItem)))
            {
                MenuItem menuItem = (MenuItem)sender;

                if (menuItem.Tag != null && !string.IsNullOrEmpty(menuItem.Tag.ToString()))
                {
                    string path = menuItem.Tag.ToString();
                    // Builds a display name for the prompt. "C:\Rec\Plan (Auto-Saved).hpac"
                    // becomes "Plan (Auto-Saved).hpac" after the last backslash, then "Plan
                    // (Auto-Saved)" before the first dot, then "Plan" once the marker is removed
                    // and the result trimmed.
                    string name = path.Contains("\\") ? path.Substring(path.LastIndexOf("\\") + 1) : path;
                    // The cut is at the first dot, so "a.b.hpac" shows as "a".
                    name = name.Contains(".") ? name.Substring(0, name.IndexOf(".")) : name;
                    name = name.Replace("(Auto-Saved)", string.Empty).Trim();

                    // The Ctrl state is read when the click is handled, not stored with the click.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        if (MessageBox.Show(Application.Current.MainWindow, string.Format("Remove '{0}'?", name), "Capture", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            Workflow.RemoveRecoveredFile(path);
                            RefreshRecoveredFilesMenu();
                            return;
                        }
                    }

                    Editor.Open(path, true);
                }
            }
        }
        /// <summary>
        /// A plain click opens the tagged function's editor, or activates it if it is already open.
        /// A Ctrl+click removes the function from the workflow. Only when RemoveFunction returns
        /// true is its open editor closed and the menu rebuilt. The Tag must be exactly a Function
        /// for anything to happen.
        /// </summary>
        private void FunctionMenuItemClick(object sender, RoutedEventArgs e)
        {
            EventId eventId = new EventId("FunctionMenuItemClick".GetHashCode(), "FunctionMenuItemClick");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: FunctionMenuItemClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (sender.GetType().Equals(typeof(MenuItem)))
            {
                MenuItem menuItem = (MenuItem)sender;

                if (menuItem.Tag != null && menuItem.Tag.GetType().Equals(typeof(Function)))
                {
                    Function function = (Function)menuItem.Tag;

                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        if (Editor.Workflow.RemoveFunction(function))
                        {
                            if (_FunctionEditorWindows.Any(editor => editor.Function == function))
                            {
                                // Close runs FunctionEditorClosed, which takes the editor out of
                                // _FunctionEditorWindows, so it is not removed here as well.
                                _FunctionEditorWindows.Where(editor => editor.Function == function).FirstOrDefault().Close();
                            }

                            RefreshFunctionsMenu();
                        }
                    }
                    else
                    {
                        OpenFunction(function);
                    }
                }
            }
        }

        #endregion
        #region Window Methods
        /// <summary>
        /// The main editor is asked to close first. If Editor.Close(false) returns false, the main
        /// window's close is cancelled and every child window stays open. Otherwise the appendix
        /// editors, function editors, compare views, help window and capture window are closed, and
        /// AppSettings.Close runs last.
        /// </summary>
        public void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            EventId eventId = new EventId("Window_Closing".GetHashCode(), "Window_Closing");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: Window_Closing initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (!Editor.Close(false))
            {
                e.Cancel = true;
                return;
            }

            // The loops walk ToList copies. Closing a function editor or compare view runs a
            // handler that removes it from its list, and changing a List inside a foreach over it
            // throws.
            foreach (AppendixEditor window in _AppendixEditorWindows.ToList())
            {
                window.Close();
            }

            foreach (FunctionEditor window in _FunctionEditorWindows.ToList())
            {
                window.Close();
            }

            foreach (CompareView window in _CompareViewWindows.ToList())
            {
                window.Close();
            }

            if (_HelpWindow != null)
            {
                _HelpWindow.Close();
            }

            if (_CaptureWindow != null)
            {
                _CaptureWindow.Close();
            }

            AppSettings.Close();
            e.Cancel = false;
        }
        #endregion
        #region Key Events
        /// <summary>
        /// PreviewKeyDown tunnels, so the window sees these keys before the focused control does.
        /// e.Handled is never set, so the keys still reach that control afterwards. Enter is
        /// matched but does nothing, and other keys pass through untouched. Any exception is logged
        /// and swallowed.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            EventId eventId = new EventId("Window_PreviewKeyDown".GetHashCode(), "Window_PreviewKeyDown");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Debug("MainWindow: Window_PreviewKeyDown initialized successfully.{@eventId} {@correlationId}",eventId,correlationId);
            try
            {
                switch (e.Key)
                {
                    case Key.F1:
                        ShowHelp();
                        break;
                    case Key.F12:
                        ShowCapture();
                        break;
                    case Key.F3:
                        InputSimulator sim2 = new InputSimulator();
                        // F3 sends a simulated Ctrl+End to the system input queue, which delivers
                        // it to whatever control has focus. In a text box this moves the caret to
                        // the end.
                        sim2.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.END);
                        break;
                    case Key.F2:
                        InputSimulator sim = new InputSimulator();
                        // F2 sends Ctrl+Home and then Down. In a text box this leaves the caret at
                        // the start of the second line.
                        sim.Keyboard.ModifiedKeyStroke(VirtualKeyCode.LCONTROL, VirtualKeyCode.HOME);
                        sim.Keyboard.KeyPress(VirtualKeyCode.DOWN);
                        break;
                    case Key.Enter:
                        break;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Exception in Window_PreviewKeyDown.{@eventId} {@correlationId}",eventId,correlationId);
            }
        }
        #endregion

        #region Snipping
        // Capture screeen for snip capture.
        private void GetSnip()
        {
            // Minimizing first keeps the main window out of the screenshots taken below. One
            // borderless, topmost form is built for each screen, showing that screen's frozen
            // image under a cross cursor. The drag state fields mouseTracking, origX, origY,
            // lastX, lastY and g are shared by the handlers on all screens.
            this.WindowState = WindowState.Minimized;

            List<System.Windows.Forms.Form> forms = new List<System.Windows.Forms.Form>();

            foreach(var screen in System.Windows.Forms.Screen.AllScreens)
            {
                Bitmap bitmap = new Bitmap(screen.Bounds.Width, screen.Bounds.Height);
                // CopyFromScreen reads from the screen's origin on the virtual desktop. A monitor
                // whose bounds start at X=1920 is copied from (1920, 0) into the bitmap's (0, 0).
                Graphics.FromImage(bitmap).CopyFromScreen(new System.Drawing.Point(screen.Bounds.X, screen.Bounds.Y), System.Drawing.Point.Empty, bitmap.Size);
                MemoryStream stream = new MemoryStream();
                // The MemoryStream stays open, because an Image made by Image.FromStream needs its
                // stream for as long as the image is in use.
                bitmap.Save(stream, ImageFormat.Bmp);

                // The borderless form has the screen's size and the picture box fills it. A mouse
                // position in the picture box is therefore the same pixel in the screenshot, and
                // the crop in MouseUp relies on this.
                System.Windows.Forms.PictureBox pictureBox = new System.Windows.Forms.PictureBox()
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Image = System.Drawing.Image.FromStream(stream),
                    SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage,
                };

                System.Windows.Forms.Form form = new System.Windows.Forms.Form()
                {
                    StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                    Left = screen.Bounds.X,
                    Top = screen.Bounds.Y,
                    Size = new System.Drawing.Size(screen.Bounds.Width, screen.Bounds.Height),
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                    TopMost = true,
                    Visible = true,
                    Controls = { pictureBox },
                    Cursor = System.Windows.Forms.Cursors.Cross
                };

                forms.Add(form);

                #region Events
                // Moving onto another monitor's form brings that form forward and gives it focus.
                // Its KeyUp handler then receives Escape.
                pictureBox.MouseEnter += (s, ee) =>
                {
                    pictureBox.Parent.BringToFront();
                    pictureBox.Parent.Focus();
                };

                form.KeyUp += (s, ee) =>
                {
                    // Escape closes the forms on every screen and empties the list, which cancels
                    // the snip without creating an appendix.
                    if (ee.KeyCode == System.Windows.Forms.Keys.Escape)
                    {
                        forms.ForEach((form) =>
                        {
                            form.Close();
                        });
                        forms.Clear();

                        this.Activate();
                        this.Focus();
                    }
                };

                // A press starts a drag and records its start point in picture box coordinates.
                pictureBox.MouseDown += (s, ee) =>
                {
                    mouseTracking = true;
                    origX = ee.Location.X;
                    origY = ee.Location.Y;
                };

                pictureBox.MouseMove += (s, ee) =>
                {
                    pictureBox.Parent.BringToFront();
                    pictureBox.Parent.Focus();

                    if (mouseTracking)
                    {
                        lastX = ee.Location.X;
                        lastY = ee.Location.Y;
                        // Each move makes a new Graphics on the control and draws a red rectangle
                        // from the start point to the cursor. Invalidate asks for the screenshot
                        // to be repainted, which clears rectangles drawn on earlier moves.
                        System.Drawing.Pen pen = new System.Drawing.Pen(new System.Drawing.SolidBrush(System.Drawing.Color.Red));
                        g = pictureBox.CreateGraphics();
                        pictureBox.Invalidate();
                        g.DrawRectangle(pen, origX, origY, lastX - origX, lastY - origY);
                    }

                };

                pictureBox.MouseUp += (s, ee) =>
                {
                    if (mouseTracking)
                    {
                        mouseTracking = false;
                        lastX = ee.Location.X;
                        lastY = ee.Location.Y;

                        // The drag must go right and down. A press at (100, 80) with release at
                        // (90, 200) is rejected, and so is a release at the press point. The drag
                        // ends, but the forms stay open so the user can try again.
                        if (lastX < origX || lastY < origY || (lastX == origX && lastY == origY))
                        {
                            return;
                        }

                        g.Dispose();
                        // A press at (100, 80) with release at (300, 200) gives a 200 by 120
                        // bitmap.
                        Bitmap img = new Bitmap(lastX - origX, lastY - origY, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        NordeRia.Library.NativeMethods.ConvertToScreenCoords(pictureBox.Handle, new NordeRia.Library.RECT(origX, origY, lastX, lastY));
                        // Copies the source rectangle (100, 80, 200, 120) of the screenshot pixel
                        // for pixel into the new bitmap.
                        Graphics.FromImage(img).DrawImage(pictureBox.Image, new System.Drawing.Rectangle(0, 0, img.Width, img.Height), new System.Drawing.Rectangle(origX, origY, lastX - origX, lastY - origY), GraphicsUnit.Pixel);

                        forms.ForEach((form) =>
                        {
                            form.Close();
                        });
                        forms.Clear();    
                        
                        // The forms are closed and the main window is restored before
                        // CreateAppendixFromImage opens the new appendix editor.
                        this.WindowState = WindowState.Normal;
                        this.Activate();
                        this.Focus();

                        CreateAppendixFromImage(img);
                    }
                };
                #endregion
            }


            // Every screen has already been copied by now, so the main window is restored at once.
            // Each form is then brought forward to take the mouse and keys.
            this.WindowState = WindowState.Normal;

            forms.ForEach(frm =>
            {
                frm.Activate();
                frm.BringToFront();
                frm.Focus();
            });
        }

        /// <summary>
        /// Adds an empty appendix, opens its editor and rebuilds the appendices menu. The image is
        /// then put on the clipboard and pasted into the editor's text box, which replaces whatever
        /// the clipboard held before. When the selected step's key contains a dot, for example
        /// "2.1" but not "2", the "Reference" keyword is inserted into the main editor with the
        /// appendix name.
        /// </summary>
        private void CreateAppendixFromImage(Bitmap image)
        {
            EventId eventId = new EventId("CreateAppendixFromImage".GetHashCode(), "CreateAppendixFromImage");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: CreateAppendixFromImage initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            var appendix = Editor.Workflow.AddAppendix();
            AppendixEditor window = OpenAppendix(appendix);

            MainWindow.Current.RefreshAppendicesMenu();

            System.Windows.Clipboard.SetImage(Convert(image));
            window.AppendixValueTxt.Paste();
            window.AppendixValueTxt.Focus();

            if (Editor.Workflow.SelectedStep.Key.Contains("."))
            {
                var keyword = KeyWord.KeyWords.FirstOrDefault(k => k.Name == "Reference");
                var selectionStart = Editor.MainTxt.Selection.Start;
                var selectionEnd = Editor.MainTxt.Selection.End;
                keyword.Insert(Editor, appendix.Name, false);
            }
        }
        /// <summary>
        /// Locks the bitmap's pixels and builds a BitmapSource from Scan0 while the lock holds,
        /// then unlocks. The buffer length is stride times height: a 200 by 120 bitmap at 32 bits
        /// per pixel has a stride of 800, so the buffer is 96000 bytes. Bgr32 reads four bytes per
        /// pixel as blue, green, red and one ignored byte. A 32bpp ARGB bitmap, like the snip crop,
        /// therefore maps byte for byte, with alpha dropped.
        /// </summary>
        public BitmapSource Convert(Bitmap bitmap)
        {
            EventId eventId = new EventId("Convert".GetHashCode(), "Convert");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow:  BitmapSource Convert initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);

            BitmapSource source = BitmapSource.Create(
                data.Width,
                data.Height,
                bitmap.HorizontalResolution,
                bitmap.VerticalResolution,
                PixelFormats.Bgr32,
                null,
                data.Scan0,
                data.Stride * data.Height,
                data.Stride);

            bitmap.UnlockBits(data);
            return source;
        }
        #endregion

        #region Tool Events
        /// <summary>
        /// Reads the chosen capture file, decompresses its text and opens a CompareView. The view
        /// gets that text and content freshly generated from the current workflow. There is no
        /// check for an existing view, so several compare windows can be open at once. Each one is
        /// listed and hooked so it leaves the list when closed.
        /// </summary>
        private void CompareClick(object sender, EventArgs e)
        {
            EventId eventId = new EventId("CompareClick".GetHashCode(), "CompareClick");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: CompareClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Capture Files(*.hpac)|*.hpac";
            dialog.Title = "Open Capture File";
            var result = (bool)dialog.ShowDialog();

            if (result)
            {
                CompareView window = new CompareView(NordeRia.Library.Ext.Decompress(System.IO.File.ReadAllText(dialog.FileName)), Editor.Workflow.GenerateFileContent(0, false, true, true, true, true, true, true, true));
                _CompareViewWindows.Add(window);
                window.Closed += CompareViewClosed;
                window.Show();
            }
        }
        /// <summary>
        /// Takes the same path as pressing F1.
        /// </summary>
        private void ShowHelpClick(object sender, EventArgs e)
        {
            EventId eventId = new EventId("ShowHelpClick".GetHashCode(), "ShowHelpClick");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: ShowHelpClick initialized successfully{@eventId} {@correlationId}", eventId, correlationId);
            ShowHelp();
        }
        /// <summary>
        /// ShowDialog is modal, so the main window waits until the test window closes.
        /// </summary>
        private void ShowUnitTest(object sender, EventArgs e)
        {
            EventId eventId = new EventId("ShowUnitTest".GetHashCode(), "ShowUnitTest");
            Guid correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: ShowUnitTest initialized successfully{@eventId} {@correlationId}", eventId, correlationId);
            NordeRiaTest test = new NordeRiaTest();
            test.ShowDialog();
        }
        /// <summary>
        /// The capture window is created on first use and reused after that. Its Closed handler is
        /// hooked once, at creation. Each call shows it, moves it 25 pixels right of and below the
        /// main window, and activates it.
        /// </summary>
        private void ShowCapture()
        {
            if (_CaptureWindow == null)
            {
                _CaptureWindow = new CaptureWindow { mainWindow = this };
                _CaptureWindow.Closed += CaptureWindowClosed;
            }

            _CaptureWindow.Show();
            _CaptureWindow.Left = this.Left + 25;
            _CaptureWindow.Top = this.Top + 25;
            _CaptureWindow.Activate();
        }
        #endregion
    }
}
