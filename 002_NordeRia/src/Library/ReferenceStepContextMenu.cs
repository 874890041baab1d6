/*
 * Builds a context menu that lets the user choose what a step reference points to: a workflow or
 * function step, a function, an appendix or an attachment. The menu holds no fixed items. Each
 * time it opens, its handler clears it and rebuilds it from the current contents of the workflow
 * it was given. Every choosable item stores its target object in Tag and routes its click to
 * Select. Select hands that object to the listener's SetBinding. The "Add..." items first create a
 * new target through the editor or main window, then bind it the same way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NordeRia.Library
{
    public class ReferenceStepContextMenu : ContextMenu
    {

        /// <summary>
        /// Source of the steps, functions, appendices and attachments that the menu lists. Its
        /// exact runtime type also decides whether the menu treats it as a function.
        /// </summary>
        private Workflow _Workflow;
        /// <summary>
        /// Receives the chosen target through one of its SetBinding overloads, either from Select
        /// or from one of the Add handlers.
        /// </summary>
        private ReferenceStepListener _KeyStepReferenceListener;

        /// <summary>
        /// Only subscribes to Opened, so the menu stays empty until it is first opened. After that,
        /// every opening rebuilds it from the workflow's state at that moment.
        /// </summary>
        public ReferenceStepContextMenu(Workflow Workflow, ReferenceStepListener KeyStepReferenceListener)
        {
            _Workflow = Workflow;
            _KeyStepReferenceListener = KeyStepReferenceListener;
            this.Opened += ReferenceStepContextMenu_Opened;
        }

        /// <summary>
        /// Adds the new function to _Workflow.Editor.Workflow, not to _Workflow itself. It then
        /// opens the function, refreshes the main window's functions menu and binds the reference
        /// to it. This handler is attached only when _Workflow is not exactly a Function.
        /// </summary>
        private void AddFunction(object sender, RoutedEventArgs e)
        {
            Function NewFunction = _Workflow.Editor.Workflow.AddFunction(null, false);
            MainWindow.Current.OpenFunction(NewFunction);
            MainWindow.Current.RefreshFunctionsMenu();
            _KeyStepReferenceListener.SetBinding(NewFunction);
        }

        /// <summary>
        /// MainWindow.AddAttachment can return null, and in that case the existing binding is left
        /// untouched.
        /// </summary>
        private void AddAttachment(object sender, RoutedEventArgs e)
        {
            Attachment NewAttachment = MainWindow.Current.AddAttachment();
            if (NewAttachment != null)
            {
                _KeyStepReferenceListener.SetBinding(NewAttachment);
            }
        }

        /// <summary>
        /// Same sequence as AddFunction: create the appendix on the editor's workflow, open it,
        /// refresh the appendices menu, then bind. There is no null check on the returned appendix
        /// here.
        /// </summary>
        private void AddAppendix(object sender, RoutedEventArgs e)
        {
            Appendix NewAppendix = _Workflow.Editor.Workflow.AddAppendix();
            MainWindow.Current.OpenAppendix(NewAppendix);
            MainWindow.Current.RefreshAppendicesMenu();
            _KeyStepReferenceListener.SetBinding(NewAppendix);
        }

        /// <summary>
        /// Dispatches on the exact runtime type of the clicked item's Tag, so each target reaches
        /// the matching SetBinding overload. Because GetType().Equals compares exact types, an
        /// instance of a derived class matches no branch. A sender that is not exactly a MenuItem,
        /// or a null or unrecognised Tag, is ignored without any binding.
        /// </summary>
        private void Select(object sender, RoutedEventArgs e)
        {
            if (sender.GetType().Equals(typeof(MenuItem)))
            {
                MenuItem item = (MenuItem)sender;
                if (item.Tag != null && item.Tag.GetType().Equals(typeof(WorkflowStep)))
                {
                    WorkflowStep Step = (WorkflowStep)item.Tag;
                    _KeyStepReferenceListener.SetBinding(Step);
                }
                else if (item.Tag != null && item.Tag.GetType().Equals(typeof(Function)))
                {
                    Function Function = (Function)item.Tag;
                    _KeyStepReferenceListener.SetBinding(Function);
                }
                else if (item.Tag != null && item.Tag.GetType().Equals(typeof(Appendix)))
                {
                    Appendix Appendix = (Appendix)item.Tag;
                    _KeyStepReferenceListener.SetBinding(Appendix);
                }
                else if (item.Tag != null && item.Tag.GetType().Equals(typeof(Attachment)))
                {
                    Attachment Attachment = (Attachment)item.Tag;
                    _KeyStepReferenceListener.SetBinding(Attachment);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole menu in a fixed order: Steps, then Functions (only for non-function
        /// workflows), then Appendices, then Attachments.
        /// </summary>
        private void ReferenceStepContextMenu_Opened(object sender, RoutedEventArgs e)
        {

            // Clearing first keeps repeated openings from stacking duplicate submenus and keeps
            // the lists current after targets are added or removed.
            this.Items.Clear();

            // The header reads "Function Steps" only when _Workflow's runtime type is exactly
            // Function; otherwise it reads "Workflow Steps".
            MenuItem Steps = new MenuItem()
            {
                Header = string.Format("{0} Steps", _Workflow.GetType().Equals(typeof(Function)) ? "Function" : "Workflow"),
                Icon = new TextBlock()
                {
                    Text = "🔗",
                    FontFamily = new FontFamily("Segoe UI Symbol"),
                    SnapsToDevicePixels = true,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Tools.ToSolidColorBrush("#003399")
                }
            };

            // The first pass creates one submenu per step and records it here, so the second pass
            // can find any parent's submenu no matter where that parent appears in _Workflow.All.
            // Dictionary.Add throws if a step appears twice in All.
            Dictionary<WorkflowStep, MenuItem> MenuItems = new Dictionary<WorkflowStep, MenuItem>();
            foreach (WorkflowStep KeyStep in _Workflow.All)
            {
                // This step's own submenu has no Click handler. Opening it only reveals its bold
                // "Set to Step" entry and any nested child steps.
                MenuItem Item = new MenuItem()
                {
                    Header = string.Format("Step {0}", KeyStep.Key),
                    Tag = KeyStep,
                    Icon = new TextBlock()
                    {
                        Text = "🔗",
                        FontFamily = new FontFamily("Segoe UI Symbol"),
                        SnapsToDevicePixels = true,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Tools.ToSolidColorBrush("#003399")
                    }
                };
                MenuItems.Add(KeyStep, Item);

                // This entry is the one that actually selects the step, since its Tag is the step
                // and it routes to Select.
                MenuItem SelectItem = new MenuItem()
                {
                    Header = string.Format("Set to Step {0}", KeyStep.Key),
                    FontWeight = FontWeights.Bold,
                    Tag = KeyStep,
                    Icon = new TextBlock()
                    {
                        Text = "🔗",
                        FontFamily = new FontFamily("Segoe UI Symbol"),
                        SnapsToDevicePixels = true,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Tools.ToSolidColorBrush("#003399")
                    }
                };
                SelectItem.Click += this.Select;
                Item.Items.Add(SelectItem);
                // The separator is placed under the "Set to Step" entry ahead of time. Child step
                // submenus are appended after it in the second pass, so they appear below it.
                if (KeyStep.WorkflowSteps.Count > 0)
                {
                    Item.Items.Add(new Separator());
                }

            }
            // The second pass nests each step under its parent's submenu, or puts it directly
            // under Steps when it has no parent. Every non-null Parent must itself be in
            // _Workflow.All, or the dictionary lookup throws KeyNotFoundException. Children keep
            // the relative order they have in All.
            foreach (WorkflowStep KeyStep in _Workflow.All)
            {
                if (KeyStep.Parent == null)
                {
                    Steps.Items.Add(MenuItems[KeyStep]);
                }
                else
                {
                    MenuItems[KeyStep.Parent].Items.Add(MenuItems[KeyStep]);
                }
            }

            this.Items.Add(Steps);

            // Functions are offered only when _Workflow is not exactly a Function. Adding
            // functions, or referencing them, from within a function is therefore not available
            // through this menu.
            if (!_Workflow.GetType().Equals(typeof(Function)))
            {
                MenuItem Functions = new MenuItem()
                {
                    Header = "Functions",
                    Icon = new TextBlock()
                    {
                        Text = "📏",
                        FontFamily = new FontFamily("Segoe UI Symbol"),
                        SnapsToDevicePixels = true,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Tools.ToSolidColorBrush("#6699FF")
                    }
                };

                MenuItem AddFunctionItem = new MenuItem()
                {
                    Header = "Add Function...",
                    Icon = new TextBlock()
                    {
                        Text = "📐",
                        FontFamily = new FontFamily("Segoe UI Symbol"),
                        SnapsToDevicePixels = true,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Tools.ToSolidColorBrush("#CC0000")
                    }
                };
                AddFunctionItem.Click += this.AddFunction;
                Functions.Items.Add(AddFunctionItem);

                // The separator is added only when there are functions to list under the Add
                // entry.
                if (_Workflow.Functions.Count > 0)
                {
                    Functions.Items.Add(new Separator());
                }

                foreach (Function Function in _Workflow.Functions)
                {
                    // The icon alternates based on how many entries Functions already holds, and
                    // that count includes the Add entry and the separator. With two functions, the
                    // first sees a count of 2 and gets the first glyph; the second sees 3 and gets
                    // the other.
                    MenuItem Item = new MenuItem()
                    {
                        Header = Function.Name,
                        Tag = Function,
                        Icon = new TextBlock()
                        {
                            Text = Functions.Items.Count % 2 == 0 ? "📏" : "📐",
                            FontFamily = new FontFamily("Segoe UI Symbol"),
                            SnapsToDevicePixels = true,
                            Margin = new Thickness(0),
                            Padding = new Thickness(0),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = Tools.ToSolidColorBrush("#6699FF")
                        }
                    };
                    Item.Click += Select;
                    Functions.Items.Add(Item);
                }

                this.Items.Add(Functions);
            }

            // The Appendices and Attachments submenus are built for every workflow, including
            // functions.
            MenuItem Appendices = new MenuItem()
            {
                Header = "Appendices",
                Icon = new TextBlock()
                {
                    Text = "📑",
                    FontFamily = new FontFamily("Segoe UI Symbol"),
                    SnapsToDevicePixels = true,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Tools.ToSolidColorBrush("#CC0000")
                }
            };

            MenuItem AddAppendixItem = new MenuItem()
            {
                Header = "Add Appendix...",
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
            AddAppendixItem.Click += this.AddAppendix;
            Appendices.Items.Add(AddAppendixItem);

            if (_Workflow.Appendices.Count > 0)
            {
                Appendices.Items.Add(new Separator());
            }

            // Appendices are labelled with FullName. Their icons alternate by
            // Appendices.Items.Count in the same way as functions: the first appendix sees a count
            // of 2 and gets the first glyph, the next sees 3.
            foreach (Appendix Appendix in _Workflow.Appendices)
            {
                MenuItem Item = new MenuItem()
                {
                    Header = Appendix.FullName,
                    Tag = Appendix,
                    Icon = new TextBlock()
                    {
                        Text = Appendices.Items.Count % 2 == 0 ? "📑" : "📒",
                        FontFamily = new FontFamily("Segoe UI Symbol"),
                        SnapsToDevicePixels = true,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Tools.ToSolidColorBrush("#CC0000")
                    }
                };
                Item.Click += Select;
                Appendices.Items.Add(Item);
            }

            this.Items.Add(Appendices);

            MenuItem Attachments = new MenuItem()
            {
                Header = "Attachments",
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
                }
            };

            MenuItem AddAttachmentItem = new MenuItem()
            {
                Header = "Add Attachment...",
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
                }
            };
            AddAttachmentItem.Click += this.AddAttachment;
            Attachments.Items.Add(AddAttachmentItem);

            // The separator is added only when there are attachments to list under the Add entry.
            if (_Workflow.Attachments.Count > 0)
            {
                Attachments.Items.Add(new Separator());
            }

            // Attachments are labelled with FileName and all share one icon, with no alternation.
            foreach (Attachment Attachment in _Workflow.Attachments)
            {
                MenuItem Item = new MenuItem()
                {
                    Header = Attachment.FileName,
                    Tag = Attachment,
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
                    }
                };
                Item.Click += Select;
                Attachments.Items.Add(Item);

            }

            this.Items.Add(Attachments);

        }


    }
}
