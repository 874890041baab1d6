/*
 * Asks whether to save the current workflow and reports the choice through strConfirmationValue.
 * Each of the three buttons stores the name of a ConfirmationOptions member and closes the window,
 * so the caller reads the property once the dialog has closed. Closing by the title bar button or
 * CloseDialog leaves the property null. RefreshTitle applies the test or production title, icon
 * and watermark, and enables Save to Hub only when the main window has a username.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Configuration;
using NordeRia.Library;

namespace NordeRia.Controls
{
    /// <summary>
    /// Interaction logic for ConfirmationMessageBox.xaml
    /// </summary>
    public partial class ConfirmationMessageBox : Window
    {
        Workflow workflow;
        Editor editor;
        private string productName;
        /// <summary>
        /// Holds ConfirmationOptions.ToString(), the member name such as "SaveLocally"; only the
        /// button handlers call its private setter.
        /// </summary>
        public string strConfirmationValue { get; private set; }

        public enum ConfirmationOptions
        {
            /// <summary>
            /// The EnumMember values match the member names, so the serialized value and ToString()
            /// give the same string.
            /// </summary>
            [System.Runtime.Serialization.EnumMember(Value = "SavetoHub")]
            SavetoHub,
            [System.Runtime.Serialization.EnumMember(Value = "DontSave")]
            DontSave,
            [System.Runtime.Serialization.EnumMember(Value = "SaveLocally")]
            SaveLocally,
        }

       
        public ConfirmationMessageBox()
        {
            InitializeComponent();
            // RefreshTitle reads MainWindow.Current.UsernameTxt, so the main window must exist
            // before either constructor runs.
            RefreshTitle();
            workflow = new Workflow();
            if (workflow != null)
            {
                // Assign the Message to Text block
                txtSaveFile.Text = "Save file " + NordeRia.Library.Workflow.Current.Name.ToString() + "?";

                txtSaveFile.Foreground = Brushes.Black;
            }
           
        }

        public void RefreshTitle()
        {
            AssemblyTitleAttribute assemblyTitleAttribute = Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))
                    as AssemblyTitleAttribute;
            productName = assemblyTitleAttribute.Title;
            // Test and production builds are told apart only by "Test" in the assembly title; the
            // icon path comes from the TestIcon or ProdIcon app setting.
            if (productName.Contains("Test"))
            {
                TitleBarText.Text = "Test Capture - Confirmation Message";
                TitleBarText.Foreground = new SolidColorBrush(Colors.White);
                Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["TestIcon"]));
                FrameOuter.Background = Tools.ToSolidColorBrush("#006699");
                txtWaterMark.Visibility = Visibility.Visible;
            }
            else
            {
                Title = "Capture - Confirmation Message";
                Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["ProdIcon"]));
               
            }

            //Save to Hub 
            if (string.IsNullOrEmpty(MainWindow.Current.UsernameTxt.Text))
                btnSaveHub.IsEnabled = false;
            else
            {
                // Reached only when the main window's username box holds text; otherwise the
                // button stays disabled.
                btnSaveHub.IsEnabled = true;
                btnSaveHub.ToolTip = "Save to Hub";
            }  
            
        }
        public ConfirmationMessageBox(int autoCloseTimeSeconds)
        {
            InitializeComponent();
            RefreshTitle();
            // This overload shows the message with all three save buttons collapsed, so no choice
            // can be made and strConfirmationValue stays null.
            btnSaveHub.Visibility = btnSavelocal.Visibility = btnSave.Visibility =  Visibility.Collapsed;
        }


        #region Chrome TitleBar UI Elements
        private void ChromeButtonHover(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 1D;
        }

        private void ChromeButtonHoverOut(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 0.5D;
        }

        private void MinimizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closes from code without recording a choice.
        /// </summary>
        public void CloseDialog()
        {
            this.Close();

        }
        #endregion


        // Click on Save to Hub button
        private void SavetoHub_Click(object sender, RoutedEventArgs e)
        {
            workflow = new Workflow();

            _ = Workflow.Current.Name;
            strConfirmationValue = ConfirmationOptions.SavetoHub.ToString();
            Close();
        }

        // Click on Don't Save Button
        private void DontSave_Click(object sender, RoutedEventArgs e)
        {
            strConfirmationValue = ConfirmationOptions.DontSave.ToString();
            this.Close();
            
        }

        // Click on Save Locally button
        private void SaveLocallyButton_Click (object sender, RoutedEventArgs e)
        {
            strConfirmationValue = ConfirmationOptions.SaveLocally.ToString();
            Close();
        }
    }
}
