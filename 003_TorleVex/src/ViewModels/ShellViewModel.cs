using System;
using System.Threading.Tasks;
using System.Windows.Input;
using TorleVex.Helpers;
using TorleVex.Models;
using TorleVex.Services;

namespace TorleVex.ViewModels
{
    /// <summary>
    /// MainWindow's data context: the sign-in view while LoggedOut or Expired, the main view while
    /// LoggedIn. It is also the Hub user context: the signed-in user's Hub id, null when the Hub
    /// has no user of that name or nobody is signed in.
    /// </summary>
    public class ShellViewModel : ObservableObject, IHubUserContext
    {
        // No file names a session length; a sign-in lasts a working day of 8 hours.
        private static readonly TimeSpan SessionLength = TimeSpan.FromHours(8);

        private readonly IAuthenticationService _auth = new FakeAuthenticationService();
        private readonly SessionService _session = new SessionService();
        private AppState _state = AppState.LoggedOut;
        private string _username = "";
        private string? _errorMessage;

        public ShellViewModel()
        {
            LoginCommand = new Helpers.RelayCommand(async _ => await LoginAsync());
            LogoutCommand = new Helpers.RelayCommand(async _ => await LogoutAsync());
            _session.Expired += (_, _) =>
            {
                ErrorMessage = "Your session has expired. Please sign in again.";
                State = AppState.Expired;
            };
            // The views' ComplexityViewModel takes these when it is made, after sign-in.
            AppServices.UserContext = this;
            AppServices.Hub = new HubService(new HubApiOptions(), new HubStorageOptions(), this);
        }

        public AppState State
        {
            get => _state;
            private set => Set(ref _state, value);
        }

        public string Username
        {
            get => _username;
            set => Set(ref _username, value);
        }

        /// <summary>
        /// Set by the sign-in view's PasswordBox.
        /// </summary>
        public string Password { get; set; } = "";

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set => Set(ref _errorMessage, value);
        }

        public int? CurrentUserId { get; private set; }

        public ICommand LoginCommand { get; }
        public ICommand LogoutCommand { get; }

        private async Task LoginAsync()
        {
            ErrorMessage = null;
            if (!await _auth.LoginAsync(Username, Password))
            {
                ErrorMessage = "Enter your username and password.";
                return;
            }
            Password = "";
            string username = Username;
            int userId = await Task.Run(() => NordeRia.Library.Hub.Workflow.GetUserIDFromUsername(username));
            CurrentUserId = userId > 0 ? userId : null;
            _session.StartSession(SessionLength);
            State = AppState.LoggedIn;
        }

        private async Task LogoutAsync()
        {
            await _auth.LogoutAsync();
            _session.EndSession();
            CurrentUserId = null;
            ErrorMessage = null;
            State = AppState.LoggedOut;
        }
    }
}
