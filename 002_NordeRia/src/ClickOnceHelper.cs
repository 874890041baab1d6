using System;

namespace NordeRia.ClickOnceHelper
{
    /// <summary>
    /// What the ClickOnce launcher tells the program about how it was started. .NET has no
    /// System.Deployment, so the launcher passes this in ClickOnce_* environment variables.
    /// </summary>
    public class ApplicationDeployment
    {
        /// <summary>
        /// True only when the program was started by the ClickOnce launcher.
        /// </summary>
        public static bool IsNetworkDeployed
        {
            get
            {
                return bool.TryParse(Environment.GetEnvironmentVariable("ClickOnce_IsNetworkDeployed"), out bool isNetworkDeployed) && isNetworkDeployed;
            }
        }

        /// <summary>
        /// The deployment the program was started from, or null when it was not started by ClickOnce.
        /// </summary>
        public static ApplicationDeployment CurrentDeployment
        {
            get
            {
                return IsNetworkDeployed ? new ApplicationDeployment() : null;
            }
        }

        /// <summary>
        /// The URI the program was activated with. A launch through a file association hands over
        /// the file as the first activation data item instead, which gives a file:// URI here; the
        /// editor's New clears that item for the process it starts.
        /// </summary>
        public Uri ActivationUri { get; }

        public Version CurrentVersion { get; }

        private ApplicationDeployment()
        {
            string activation = Environment.GetEnvironmentVariable("ClickOnce_ActivationUri");
            if (string.IsNullOrEmpty(activation))
            {
                activation = Environment.GetEnvironmentVariable("ClickOnce_ActivationData_0");
            }
            ActivationUri = Uri.TryCreate(activation, UriKind.Absolute, out Uri activationUri) ? activationUri : null;
            CurrentVersion = Version.TryParse(Environment.GetEnvironmentVariable("ClickOnce_CurrentVersion"), out Version currentVersion) ? currentVersion : null;
        }
    }
}
