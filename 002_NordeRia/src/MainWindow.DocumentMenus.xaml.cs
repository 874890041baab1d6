/*
 * Builds the document window's version, comparison, appendix and attachment menus from the current
 * Editor.Workflow, and handles clicks on them by opening, comparing or removing the item behind
 * each entry. Each Refresh method clears its menu and rebuilds it with one MenuItem per item,
 * storing the source object in Tag and wiring a click handler that reads it back. In the appendix
 * and attachment handlers, Ctrl+Click removes the item and then calls the matching Refresh, while
 * a plain click opens it. Open appendix editors are kept in _AppendixEditorWindows: OpenAppendix
 * adds them and AppendixEditorClosed removes them, so asking again for an open appendix activates
 * its existing window. Several methods wrap their work in try/catch and log failures with a
 * per-call event id and correlation id instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordeRia.Controls;
using NordeRia.Library;
using NordeRia.Library.Hub;
using NordeRia.Library.Legacy;
using Microsoft.Extensions.Logging;
using Hub = NordeRia.Library.Hub;

namespace NordeRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds both version menus. When the workflow has local VersionTracking entries, each
        /// one becomes an item in VersionsMenu, which opens that archived version in place, and an
        /// item in VersionsCompareMenu, which diffs it against the current state. Otherwise, when
        /// HubId is above zero, versions are fetched from the hub and listed in VersionsMenu only.
        /// Nothing happens when Editor or its Workflow is null, and exceptions are logged rather
        /// than thrown.
        /// </summary>
        public void RefreshVersionsMenu()
        {
            // The event id pairs a numeric hash of the method name with the name itself, and the
            // correlation id is new on every call, so the log entries written by one call can be
            // grouped together.
            var eventId = new EventId("RefreshVersionsMenu".GetHashCode(), "RefreshVersionsMenu");
            var correlationId = Guid.NewGuid();
            try
            {
                if (Editor is not null && Editor.Workflow is not null)
                {
                    // Both menus are emptied first so that repeated refreshes never stack
                    // duplicate items.
                    VersionsMenu.Items.Clear();
                    VersionsCompareMenu.Items.Clear();
                    // Find out if there are archived versions of the function, or unsaved changes in the function
                    if (Editor.Workflow.VersionTracking is not null && Editor.Workflow.VersionTracking.Count > 0)
                    {
                        // saved versions
                        VersionsMenu.Items.Add(new Separator());
                        if (Editor.Workflow.VersionTracking is null || Editor.Workflow.VersionTracking.Count == 0)
                        {
                            if ((Editor.Workflow.StepChanges is null || Editor.Workflow.StepChanges.Count == 0))
                            {
                                VersionsMenu.IsEnabled = false;
                                VersionsCompareMenu.IsEnabled = false;
                                HistoryIcon.Foreground = Tools.ToSolidColorBrush("#CCCCCC");
                                HistoryCompareIcon.Foreground = Tools.ToSolidColorBrush("#CCCCCC");
                                return;
                            }
                        }
                        // Enabling both menus and colouring their icons orange shows that archived
                        // versions are available to open or compare.
                        VersionsMenu.IsEnabled = true;
                        VersionsCompareMenu.IsEnabled = true;
                        HistoryIcon.Foreground = Tools.ToSolidColorBrush("#FF9933");
                        HistoryCompareIcon.Foreground = Tools.ToSolidColorBrush("#FF9933");
                        // Items are appended in list order, after the separator, so the menus
                        // follow the order of VersionTracking.
                        for (var i = 0; i < Editor.Workflow.VersionTracking.Count; i++)
                        {
                            // Archived versions
                            var captureVersion = Editor.Workflow.VersionTracking[i].CaptureVersion == "Debug Mode" ? ", Capture Debug Mode" : $", Capture {Editor.Workflow.VersionTracking[i].CaptureVersion}";
                            // Header example: Version "1.2" with CaptureVersion "3" gives " 1.2
                            // (<date>, Capture 3)". A CaptureVersion of "Debug Mode" gives ",
                            // Capture Debug Mode" instead, and a blank one drops the suffix. The
                            // date format "MMM dd, yyyy" is an abbreviated month, a two-digit day
                            // and a four-digit year. Icons alternate by index: even i (0, 2, …)
                            // shows the green book and odd i the red one.
                            var versionItem = new MenuItem()
                            {
                                Header = $" {Editor.Workflow.VersionTracking[i].Version} ({Editor.Workflow.VersionTracking[i].CreationDate.ToString("MMM dd, yyyy")}{(!string.IsNullOrWhiteSpace(Editor.Workflow.VersionTracking[i].CaptureVersion) ? captureVersion : "")})",
                                Tag = Editor.Workflow.VersionTracking[i],
                                Icon = new TextBlock()
                                {
                                    Text = (i % 2) == 0 ? "📗" : "📕",
                                    FontFamily = new FontFamily("Segoe UI Symbol"),
                                    SnapsToDevicePixels = true,
                                    Margin = new Thickness(0),
                                    Padding = new Thickness(0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = Tools.ToSolidColorBrush("#FF9933")
                                }
                            };
                            // ArchiveVersionsMenuItemClick reads the VersionTracking entry back
                            // from this item's Tag.
                            versionItem.Click += this.ArchiveVersionsMenuItemClick;
                            VersionsMenu.Items.Add(versionItem);

                            // The compare item shows the same version and date but never the
                            // capture suffix. Its Tag is the same VersionTracking object, which
                            // VersionsCompareMenuItemClick reads.
                            var versionItemCompare = new MenuItem()
                            {
                                Header = $" {Editor.Workflow.VersionTracking[i].Version} ({Editor.Workflow.VersionTracking[i].CreationDate.ToString("MMM dd, yyyy")})",
                                Tag = Editor.Workflow.VersionTracking[i],
                                Icon = new TextBlock()
                                {
                                    Text = (i % 2) == 0 ? "📗" : "📕",
                                    FontFamily = new FontFamily("Segoe UI Symbol"),
                                    SnapsToDevicePixels = true,
                                    Margin = new Thickness(0),
                                    Padding = new Thickness(0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = Tools.ToSolidColorBrush("#FF9933")
                                }
                            };
                            versionItemCompare.Click += this.VersionsCompareMenuItemClick;
                            VersionsCompareMenu.Items.Add(versionItemCompare);
                        }
                    }
                    else if (Editor.Workflow.HubId > 0)
                    {
                        // server versions
                        var versions = Hub.Client.GetDocumentVersions(Editor.Workflow.HubId);
                        // The hub list is fetched synchronously inside this method, and each entry
                        // becomes one item. VersionsCompareMenu stays empty in this branch, since
                        // no archived text is available locally.
                        for (var i = 0; i < versions.Count; i++)
                        {
                            // The Tag holds the hub entry, which VersionsMenuItemClick casts to
                            // CaptureDocument to get the Version and Name it downloads.
                            var versionItem = new MenuItem()
                            {
                                Header = $" {versions[i].Version} ({versions[i].VersionDate.ToString("MMM dd, yyyy")})",
                                Tag = versions[i],
                                Icon = new TextBlock()
                                {
                                    Text = (i % 2) == 0 ? "📗" : "📕",
                                    FontFamily = new FontFamily("Segoe UI Symbol"),
                                    SnapsToDevicePixels = true,
                                    Margin = new Thickness(0),
                                    Padding = new Thickness(0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = Tools.ToSolidColorBrush("#FF9933")
                                }
                            };
                            versionItem.Click += this.VersionsMenuItemClick;
                            VersionsMenu.Items.Add(versionItem);
                        }
                        // The menu is enabled only when the hub returned at least one version, so
                        // an empty result leaves it disabled.
                        VersionsMenu.IsEnabled = VersionsMenu.Items.Count > 0;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at RefreshVersionsMenu().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }
        
        /// <summary>
        /// Rebuilds the Appendices menu. The fixed Add and Import items come first; when the
        /// workflow has appendices, they are followed by a separator, an optional "Open All" entry
        /// and one item per appendix. Nothing happens when Editor or Workflow is null.
        /// </summary>
        public void RefreshAppendicesMenu()
        {
            var eventId = new EventId("RefreshAppendicesMenu".GetHashCode(), "RefreshAppendicesMenu");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: RefreshAppendicesMenu initialized successfully.", eventId, correlationId);
                if (Editor is not null && Editor.Workflow is not null)
                {
                    // The two fixed items are taken out and put back after Clear, so they always
                    // end up at the top, in this order, whatever the menu held before.
                    AppendicesMenu.Items.Remove(AddAppendixMenu);
                    AppendicesMenu.Items.Remove(ImportAppendixMenu);
                    AppendicesMenu.Items.Clear();
                    AppendicesMenu.Items.Add(AddAppendixMenu);
                    AppendicesMenu.Items.Add(ImportAppendixMenu);
                    if (Editor.Workflow.Appendices.Count > 0)
                    {
                        AppendicesMenu.Items.Add(new Separator());

                        // "Open All" appears only with two or more appendices; with exactly one,
                        // that appendix's own item already opens it.
                        if (Editor.Workflow.Appendices.Count > 1)
                        {
                            var openAllMenuItem = new MenuItem() { Header = "  Open All", FontWeight = FontWeights.Bold,
                                Icon = new TextBlock()
                                {
                                    Text = "📒",
                                    FontFamily = new FontFamily("Segoe UI Symbol"),
                                    SnapsToDevicePixels = true,
                                    Margin = new Thickness(0),
                                    Padding = new Thickness(0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = Tools.ToSolidColorBrush("#CC0000")
                                }
                            };
                            openAllMenuItem.Click += this.OpenAllAppendices;
                            AppendicesMenu.Items.Add(openAllMenuItem);
                            AppendicesMenu.Items.Add(new Separator());
                        }

                        for (var i = 0; i < Editor.Workflow.Appendices.Count; i++)
                        {
                            // Each item's Tag is the Appendix itself. AppendixMenuItemClick uses
                            // it to open the appendix or, with Ctrl held, to remove it as the
                            // tooltip says. Icons alternate by index, with the tabbed page for
                            // even i and the notebook for odd i.
                            var appendixItem = new MenuItem()
                            {
                                Header = $" {Editor.Workflow.Appendices[i].FullName}",
                                Tag = Editor.Workflow.Appendices[i],
                                Icon = new TextBlock()
                                {
                                    Text = (i % 2) == 0 ? "📑" : "📒",
                                    FontFamily = new FontFamily("Segoe UI Symbol"),
                                    SnapsToDevicePixels = true,
                                    Margin = new Thickness(0),
                                    Padding = new Thickness(0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = Tools.ToSolidColorBrush("#CC0000")
                                },
                                ToolTip = "Ctrl+Click to remove"
                            };
                            appendixItem.Click += this.AppendixMenuItemClick;
                            AppendicesMenu.Items.Add(appendixItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at RefreshAppendicesMenu().", eventId, correlationId);
            }
        }

        /// <summary>
        /// Uses the same scheme as the appendices menu. Only AddAttachmentMenu is kept at the top,
        /// followed by a separator and one paperclip item per attachment, labelled with its
        /// FileName.
        /// </summary>
        public void RefreshAttachmentsMenu()
        {
            var eventId = new EventId("RefreshAttachmentsMenu".GetHashCode(), "RefreshAttachmentsMenu");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: RefreshAttachmentsMenu initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                if (Editor is not null && Editor.Workflow is not null)
                {
                    AttachmentsMenu.Items.Remove(AddAttachmentMenu);
                    AttachmentsMenu.Items.Clear();
                    AttachmentsMenu.Items.Add(AddAttachmentMenu);
                    if (Editor.Workflow.Attachments.Count > 0)
                    {
                        AttachmentsMenu.Items.Add(new Separator());
                        for (var i = 0; i < Editor.Workflow.Attachments.Count; i++)
                        {
                            // The Tag stores the Attachment for AttachmentMenuItemClick, which
                            // either opens it or removes it on Ctrl+Click.
                            var attachmentItem = new MenuItem()
                            {
                                Header = $" {Editor.Workflow.Attachments[i].FileName}",
                                Tag = Editor.Workflow.Attachments[i],
                                Icon = new TextBlock()
                                {
                                    Text = "📎",
                                    FontFamily = new FontFamily("Segoe UI Symbol"),
                                    SnapsToDevicePixels = true,
                                    Margin = new Thickness(0),
                                    Padding = new Thickness(0),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Foreground = Tools.ToSolidColorBrush("#666666")
                                },
                                ToolTip = "Ctrl+Click to remove"
                            };
                            attachmentItem.Click += this.AttachmentMenuItemClick;

                            AttachmentsMenu.Items.Add(attachmentItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at RefreshAttachmentsMenu().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Opens an editor window for every function in the workflow, in list order, and cascades
        /// them. OpenFunction places the first window, and each later one sits 25 units right and
        /// down from the one before, so the third is 50 units from the first on both axes. An
        /// exception stops the loop and is logged, and windows already opened stay open.
        /// </summary>
        private void OpenAllFunctions(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("OpenAllFunctions".GetHashCode(), "OpenAllFunctions");
            var correlationId = Guid.NewGuid();
            try
            {
                FunctionEditor lastFunc = null;
                // lastFunc is null only on the first pass, so the first window keeps the position
                // OpenFunction gave it.
                foreach (var item in Editor.Workflow.Functions)
                {
                    // Open a new FunctionEditor for each function in the editor
                    var newfunc = OpenFunction(item);
                    if (lastFunc != null)
                    {
                        // Scootch it over a little bit so you can see the ones behind it
                        newfunc.Top = lastFunc.Top + 25;
                        newfunc.Left = lastFunc.Left + 25;
                    }
                    lastFunc = newfunc;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at OpenAllFunctions().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Cascades appendix editors in the same way. OpenAppendix places each new editor at the
        /// main window's Left+25 and Top+25, and this loop moves each later one 25 further than the
        /// previous, giving offsets of +25, +50 and +75 for three appendices. For an appendix whose
        /// editor is already open, OpenAppendix returns the existing window, and that window is
        /// moved as well.
        /// </summary>
        private void OpenAllAppendices(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("OpenAllAppendices".GetHashCode(), "OpenAllAppendices");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: OpenAllAppendices initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            AppendixEditor lastAppendix = null;
            foreach (var item in Editor.Workflow.Appendices)
            {
                var newAppendix = OpenAppendix(item);
                if (lastAppendix != null)
                {
                    // Scootch it over a little bit so you can see the ones behind it
                    newAppendix.Top = lastAppendix.Top + 25;
                    newAppendix.Left = lastAppendix.Left + 25;
                }
                lastAppendix = newAppendix;
            }
        }

        /// <summary>
        /// Opens the recent file whose path is stored as a string in the clicked item's Tag. The
        /// sender must be exactly a MenuItem and the Tag exactly a string; if either check fails,
        /// or the file no longer exists on disk, the click does nothing.
        /// </summary>
        private void OpenRecentFile(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("OpenRecentFile".GetHashCode(), "OpenRecentFile");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: OpenRecentFile initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (sender.GetType().Equals(typeof(MenuItem)))
            {
                var mi = (MenuItem)sender;
                if (mi.Tag is not null && mi.Tag.GetType().Equals(typeof(string)))
                {
                    if (File.Exists(mi.Tag.ToString()))
                    {
                        Editor.Open(mi.Tag.ToString(), true);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the open workflow with the archived version stored in the clicked item's Tag.
        /// The archived text is parsed fresh and then given the current VersionTracking list, so
        /// the version menus still list every archived version after the switch.
        /// </summary>
        private void ArchiveVersionsMenuItemClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("ArchiveVersionsMenuItemClick".GetHashCode(), "ArchiveVersionsMenuItemClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: ArchiveVersionsMenuItemClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            var mi = (MenuItem)sender;
            var workflow = Library.Workflow.Parse((mi.Tag as VersionTracking).UnparsedWorkflow, false);
            workflow.VersionTracking = Editor.Workflow.VersionTracking;
            Editor.Workflow = workflow;
            Editor.Refresh();
            // HasChanges is cleared last, after Refresh, so the freshly loaded version ends up
            // marked as unchanged whatever the earlier steps did to the flag.
            Editor.Workflow.HasChanges = false;
        }

        /// <summary>
        /// Downloads one hub version of the current document and opens it in a new window. The
        /// handler is async void so the download can be awaited from a click event. The Tag must be
        /// a CaptureDocument, whose Version and Name select the file to fetch.
        /// </summary>
        private async void VersionsMenuItemClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("VersionsMenuItemClick".GetHashCode(), "VersionsMenuItemClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: VersionsMenuItemClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            var capdoc = (sender as MenuItem).Tag as CaptureDocument;
            var version = capdoc.Version;
            var filename = capdoc.Name;
            var localFilename = await Hub.Workflow.DownloadHPAC(Editor.Workflow.HubId, version, filename);
            // DownloadHPAC logs a failed download and returns null.
            if (localFilename == null)
            {
                MessageBox.Show(Application.Current.MainWindow, $"Failed to download version {version}.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The downloaded copy opens in a separate window, so the document being edited stays
            // as it is.
            Editor.LaunchNewWindowAndOpen(localFilename);
        }

        /// <summary>
        /// Opens a CompareView between the archived workflow text in the item's Tag and text
        /// generated from the current workflow by GenerateFileContent with the arguments shown.
        /// Each window is added to _CompareViewWindows and gets the CompareViewClosed handler. It
        /// is positioned at the main window's Left+25 and Top+25 after Show.
        /// </summary>
        private void VersionsCompareMenuItemClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("VersionsCompareMenuItemClick".GetHashCode(), "VersionsCompareMenuItemClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: VersionsCompareMenuItemClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            var mi = (MenuItem)sender;
            var versionTracking = mi.Tag as VersionTracking;
            var win = new CompareView(versionTracking.UnparsedWorkflow, Editor.Workflow.GenerateFileContent(0, false, true, true, true, true, true, true, true));
            _CompareViewWindows.Add(win);
            win.Closed += this.CompareViewClosed;
            win.Show();
            win.Left = Left + 25;
            win.Top = Top + 25;
        }

        /// <summary>
        /// A plain click opens the Appendix stored in the item's Tag, and Ctrl+Click with either
        /// Ctrl key removes it from the workflow. The sender and Tag must be exactly MenuItem and
        /// Appendix, not subclasses, or nothing happens.
        /// </summary>
        private void AppendixMenuItemClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("AppendixMenuItemClick".GetHashCode(), "AppendixMenuItemClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: AppendixMenuItemClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (sender.GetType().Equals(typeof(MenuItem)))
            {
                var mi = (MenuItem)sender;
                if (mi.Tag is not null && mi.Tag.GetType().Equals(typeof(Appendix)))
                {
                    var appendix = (Appendix)mi.Tag;
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        // Only when RemoveAppendix reports success is the appendix's open editor
                        // closed and the menu rebuilt. Closing the editor fires
                        // AppendixEditorClosed, which drops the window from
                        // _AppendixEditorWindows.
                        if (Editor.Workflow.RemoveAppendix(appendix))
                        {
                            if (_AppendixEditorWindows.Any(editor => (editor.Appendix == appendix)))
                            {
                                var editor = _AppendixEditorWindows.FirstOrDefault(editor => (editor.Appendix == appendix));
                                editor.Close();
                            }
                            RefreshAppendicesMenu();
                        }
                    }
                    else
                    {
                        OpenAppendix(appendix);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same Ctrl+Click and plain-click split to attachments, with the Tag required
        /// to be exactly a NordeRia.Library.Attachment. Errors are logged, not thrown.
        /// </summary>
        private void AttachmentMenuItemClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("AttachmentMenuItemClick".GetHashCode(), "AttachmentMenuItemClick");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: AttachmentMenuItemClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                if (sender.GetType().Equals(typeof(MenuItem)))
                {
                    var mi = (MenuItem)sender;
                    if (mi.Tag is not null && mi.Tag.GetType().Equals(typeof(NordeRia.Library.Attachment)))
                    {
                        var attachment = (NordeRia.Library.Attachment)mi.Tag;
                        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        {
                            // The menu is rebuilt right after removal so the removed attachment's
                            // item disappears.
                            Editor.Workflow.RemoveAttachment(attachment);
                            this.RefreshAttachmentsMenu();
                        }
                        else
                        {
                            OpenAttachment(attachment);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at AttachmentMenuItemClick().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Opens an attachment by writing its bytes to a temporary file and handing that file to
        /// the shell, which launches whatever program is associated with its extension. An
        /// attachment with null FileData is refused with a warning log entry and a message box.
        /// </summary>
        public void OpenAttachment(NordeRia.Library.Attachment attachment)
        {
            var eventId = new EventId("OpenAttachment".GetHashCode(), "OpenAttachment");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: OpenAttachment initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                if (attachment.FileData == null)
                {
                    AppLogger.Logger.Warning("Attachment contains no data.{@eventId} {@correlationId}", eventId, correlationId);
                    MessageBox.Show(Application.Current.MainWindow, "Attachment contains no data.", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var directoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The extension is kept so the shell picks the right program. For example, a
                // FileName of "report.pdf" gives "<assembly folder>\CAPTURE-TMP-<new guid>.pdf",
                // and a name without an extension gives a file without one. The guid makes each
                // open write to a new file name.
                var extension = Path.GetExtension(attachment.FileName);
                var tempFilePath = $"{directoryPath}\\CAPTURE-TMP-{Guid.NewGuid()}{extension}";
                attachment.ByteArrayToFile(tempFilePath);
                // The process is started only if the write actually produced the file.
                if (File.Exists(tempFilePath))
                {
                    // UseShellExecute is what allows a document path, rather than an executable,
                    // to be started. Disposing the Process object afterwards releases its handle
                    // but does not end the launched program.
                    var pi = new ProcessStartInfo(tempFilePath)
                    {
                        FileName = tempFilePath,
                        CreateNoWindow = true,
                        UseShellExecute = true,
                    };
                    using (var pr = new Process())
                    {
                        pr.StartInfo = pi;
                        pr.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at OpenAttachment().{@eventId} {@correlationId}", eventId, correlationId);
            }
        }

        /// <summary>
        /// Returns the editor window for an appendix. If one is already in _AppendixEditorWindows
        /// (matched with ==), it is brought to the front and returned; otherwise a new window is
        /// created, registered and shown. Returns null after logging an exception.
        /// </summary>
        public AppendixEditor OpenAppendix(Appendix Appendix)
        {
            var eventId = new EventId("OpenAppendix".GetHashCode(), "OpenAppendix");
            var correlationId = Guid.NewGuid();
            try
            {
                AppLogger.Logger.Information("MainWindow: OpenAppendix initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
                if (_AppendixEditorWindows.Any(editor => editor.Appendix == Appendix))
                {
                    var openEditor = _AppendixEditorWindows.FirstOrDefault(editor => editor.Appendix == Appendix);
                    openEditor.Activate();
                    return openEditor;
                }
                else
                {
                    UseCaseTracker.Track("User opened function '{0}'", Appendix.Name);
                    var appendixEditor = new NordeRia.AppendixEditor()
                    {
                        Appendix = Appendix
                    };
                    // Registering the window and hooking Closed before Show lets later calls find
                    // this window and lets AppendixEditorClosed remove it on close, so a closed
                    // window is never reused.
                    _AppendixEditorWindows.Add(appendixEditor);
                    appendixEditor.Closed += this.AppendixEditorClosed;
                    appendixEditor.Show();
                    // The position is set after Show, at the main window's Left+25 and Top+25;
                    // OpenAllAppendices shifts later windows further.
                    appendixEditor.Left = Left + 25;
                    appendixEditor.Top = Top + 25;
                    // With the Appendix as DataContext, the binding path "Document" binds
                    // ValueProperty to that appendix's Document property.
                    appendixEditor.DataContext = appendixEditor.Appendix;
                    appendixEditor.SetBinding(AppendixEditor.ValueProperty, "Document");
                    return appendixEditor;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "MainWindow: Exception caught at OpenAppendix().{@eventId} {@correlationId}", eventId, correlationId);
            }
            return null;
        }

        /// <summary>
        /// Drops a closed appendix editor from _AppendixEditorWindows, so OpenAppendix creates a
        /// new window next time instead of activating a closed one. Senders that are not exactly of
        /// type AppendixEditor are ignored.
        /// </summary>
        private void AppendixEditorClosed(object sender, EventArgs e)
        {
            var eventId = new EventId("AppendixEditorClosed".GetHashCode(), "AppendixEditorClosed");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: AppendixEditorClosed initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            if (sender.GetType().Equals(typeof(AppendixEditor)))
            {
                var ae = (AppendixEditor)sender;
                _AppendixEditorWindows.Remove(ae);
            }
        }

        /// <summary>
        /// Adds a new function to the workflow and opens it in an editor right away. The functions
        /// menu is then rebuilt so it lists the new entry.
        /// </summary>
        private void AddFunctionMenuClick(object sender, RoutedEventArgs e)
        {
            var eventId = new EventId("AddFunctionMenuClick".GetHashCode(), "AddFunctionMenuClick");
            var correlationId = Guid.NewGuid();
            AppLogger.Logger.Information("MainWindow: AddFunctionMenuClick initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);
            OpenFunction(Editor.Workflow.AddFunction());
            RefreshFunctionsMenu();
        }
    }
}
