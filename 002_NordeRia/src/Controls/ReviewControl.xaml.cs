/*
 * Shows a small colour marker for one workflow step review. The marker takes its colour from the
 * review. A click either steps through a fixed palette or copies the colour of a clicked Border
 * swatch, and both write the new colour back to the review. The tooltip and comment icon follow
 * the review's text and are refreshed on every PropertyChanged event from the review. SpanLines
 * pads an inner text block so the control is as tall as the given number of lines. FontDisplaySize
 * sets the font size and moves the marker down to line up with the text.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NordeRia.Controls
{
    /// <summary>
    /// Interaction logic for ReviewControl.xaml
    /// </summary>
    public partial class ReviewControl : Grid
    {

        #region Collapse Column Definition

        /// <summary>
        /// Setting 3 writes " " followed by two "\r\n" breaks, giving three lines; 0 or 1 leaves a
        /// single space.
        /// </summary>
        public int SpanLines
        {
            get { return _SpanLines; }
            set {
                _SpanLines = value;

                TxtContainer.Text = " ";
                for (int i = 1; i < _SpanLines; i++)
                {
                    TxtContainer.Text += "\r\n";
                }
            }
        }

        #endregion

        #region This Data

        /// <summary>
        /// The index belongs to this control and is not set from the review's stored colour. The
        /// first click after loading therefore moves to the second palette entry.
        /// </summary>
        private int _CurrentColorIndex = 0;
        string[] _Colors = new string[] { "#99999999", "#E74C3C", "#7D3C98", "#3498DB", "#48C9B0", "#28B463", "#F1C40F", "#F39C12", "#D35400" };
        private int _SpanLines = 1;
        private Library.WorkflowStepReview _WorkflowStepReview;
        public Library.WorkflowStepReview WorkflowStepReview
        {
            get { return _WorkflowStepReview; }
            set
            {
                _WorkflowStepReview = value;

                // If reading the review's colour or converting it throws, for example when the
                // review is null, the first palette grey is used instead.
                try
                {
                    Background.Background = Library.Tools.ToSolidColorBrush(_WorkflowStepReview.Color);
                }
                catch
                {
                    Background.Background = Library.Tools.ToSolidColorBrush("#99999999");
                }
                if (_WorkflowStepReview != null)
                {
                    _WorkflowStepReview.PropertyChanged += _WorkflowStepReview_PropertyChanged;
                }
                // The review becomes the DataContext, so the XAML bindings read from it.
                DataContext = WorkflowStepReview;
                UpdateVisuals();
            }
        }
        private void _WorkflowStepReview_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateVisuals();
        }
        #endregion


        private void UpdateVisuals()
        {
            // No review, or a comment of only whitespace, counts as none, so no tooltip and no
            // asterisk are shown.
            if (string.IsNullOrWhiteSpace(_WorkflowStepReview?.Text))
            {
                ToolTip = null;                 // remove the tooltip
                ClearValue(ToolTipProperty);    // ensures WPF doesn't inherit some cached style

                HasCommentIcon.Visibility = Visibility.Collapsed; // hide the comment icon
            }
            else
            {
                ToolTip = WorkflowStepReview.Text; // show the comment text in a tooltip
                HasCommentIcon.Visibility = Visibility.Visible; // show the comment icon
            }
        }
        public ReviewControl()
        {
            InitializeComponent();

            // Hide Comment indicator by default.
            HasCommentIcon.Visibility = Visibility.Collapsed;
        }

        #region Public Feel

        public Library.FontDisplaySize FontDisplaySize
        {
            get
            {
                return _FontDisplaySize;
            }
            set
            {
                _FontDisplaySize = value;

                // The enum's numeric value is used directly as the point size.
                TxtContainer.FontSize = (int)_FontDisplaySize;
                Background.Width = 8;
                Background.Height = 8;

                // Only the top margin changes: 4, 6, 8 or 15 for Small to XLarge. Any other value
                // keeps the previous margin.
                switch (_FontDisplaySize)
                {
                    case Library.FontDisplaySize.Small:
                        Background.Margin = new Thickness(2, 4, 2, 2);
                        break;
                    case Library.FontDisplaySize.Medium:
                        Background.Margin = new Thickness(2, 6, 2, 2);
                        break;
                    case Library.FontDisplaySize.Large:
                        Background.Margin = new Thickness(2, 8, 2, 2);
                        break;
                    case Library.FontDisplaySize.XLarge:
                        Background.Margin = new Thickness(2, 15, 2, 2);
                        break;
                    default:
                        break;
                }
            }
        }

        #endregion

        private void CycleColors(object sender, MouseButtonEventArgs e)
        {
            // The index wraps: after the last of the nine entries, the next click returns to index
            // 0.
            _CurrentColorIndex++;
            if (_CurrentColorIndex >= _Colors.Length)
            {
                _CurrentColorIndex = 0;
            }

            Background.Background = Library.Tools.ToSolidColorBrush(_Colors[_CurrentColorIndex]);
            WorkflowStepReview.Color = _Colors[_CurrentColorIndex];
        }

        private void SelectColor(object sender, MouseButtonEventArgs e)
        {
            // The check is for the exact type Border, so a subclass of Border is ignored.
            if (sender.GetType().Equals(typeof(Border)))
            {
                Border theBorder = (Border)sender;
                Background.Background = theBorder.Background;
                // The review stores the colour as a hex string converted from the clicked brush,
                // the same form as the palette entries.
                WorkflowStepReview.Color = Library.Ext.ToHexColor(theBorder.Background);
            }
        }
        private Library.FontDisplaySize _FontDisplaySize;
    }
}
