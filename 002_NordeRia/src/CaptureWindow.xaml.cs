/*
 * Hosts the game in a WPF window. Key presses start a round, steer the fighter and change
 * difficulty. Two BackgroundWorker threads run a three-second countdown and then a loop that ticks
 * the Map every _Speed milliseconds. The workers post their work to the UI thread through
 * Dispatcher.BeginInvoke, so the Map and the text box are changed on that thread. The flags
 * _IsRunning and _IsInitializing select the phase: title or end screen, countdown, or play. Render
 * turns the Map into the DisplayTxt text and detects a win or a loss.
 */
using System.Windows.Shell;
using System;
using System.ComponentModel;
using System.Net.Mail;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordeRia;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for CaptureWindow.xaml
    /// </summary>
    public partial class CaptureWindow : Window
    {
        /// <summary>
        /// Every InitializeGame call replaces this with a fresh Map; it is null before the first
        /// round.
        /// </summary>
        public Map _Map;
        private BackgroundWorker _GameTimer = new BackgroundWorker();
        private BackgroundWorker _Initializer = new BackgroundWorker();
        /// <summary>
        /// True only during play; it gates arrow keys, ticks and Render.
        /// </summary>
        private bool _IsRunning;
        /// <summary>
        /// True during the countdown. With both flags false, a title or end screen is showing and
        /// any key starts a round.
        /// </summary>
        private bool _IsInitializing;
        private DateTime _GameStartTime = DateTime.Now;
        private DateTime _InitializeTime = DateTime.MinValue;
        //Increases with level
        private int _NumBeasts = 5;
        private int _WallCount = 200;
        /// <summary>
        /// GameTick reads this on every loop, so a change applies from the next sleep.
        /// </summary>
        private int _Speed = 1000; //(in milliseconds)
        private int _Difficulty = 1;
        //End Increases with level
        private DateTime _EndGameDelay = DateTime.MinValue;

        public CaptureWindow()
        {
            InitializeComponent();
            // Handlers are wired once here; each RunWorkerAsync call is guarded by IsBusy.
            _GameTimer.DoWork += GameTick;
            _Initializer.DoWork += BeginGame;
            this.PreviewKeyDown += CaptureWindow_PreviewKeyDown;
            DisplayTxt.Text = @"

                         CAPTURE THE BEASTS

             You are •

             Beasts are ◊
             Squish them between walls.

             Super Beasts are ♦
             Surround them with walls
             (Beware, they explode into regular beasts!)


             Use the arrow keys to move.
             Push adjacent walls, hold Shift to pull walls

             Press -/+ to change difficulty.


                 PRESS ANY KEY TO BEGIN CAPTURING....".ToUpper();
        }

        /// <summary>
        /// Also called on every +/- press, even mid-game. Clearing _IsRunning stops the round, and
        /// the new Map discards the old one.
        /// </summary>
        private void InitializeGame()
        {
            _IsRunning = false;
            _IsInitializing = true;
            DisplayTxt.Text = String.Format(@"



                         PREPARE TO
                    CAPTURE THE BEASTS

                    DIFFICULTY LEVEL: {0}

                    Press -/+ to change difficulty.



                    Starting in 3...", _Difficulty).ToUpper();
            _Map = new Map(_NumBeasts, _WallCount);
            // If the countdown worker is already busy, no second one starts. Resetting this time
            // makes the running loop wait a full three seconds again.
            _InitializeTime = DateTime.Now;
            if (!_Initializer.IsBusy)
            {
                _Initializer.RunWorkerAsync();
            }
        }

        private void BeginGame(object sender, DoWorkEventArgs e)
        {
            // Polls every 100 ms on the worker thread and posts each text update to the UI thread,
            // since WPF controls may only be changed there.
            while (DateTime.Now.Subtract(_InitializeTime).TotalSeconds < 3)
            {
                Thread.Sleep(100);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Example: 1.4 s elapsed floors to 1, which shows "Starting in 2".
                    int secondsLeft = 3 - Convert.ToInt32(Math.Floor(DateTime.Now.Subtract(_InitializeTime).TotalSeconds));
                    DisplayTxt.Text = String.Format(@"



                         PREPARE TO
                    CAPTURE THE BEASTS

                    DIFFICULTY LEVEL: {0}

                    Press -/+ to change difficulty.



                    Starting in {1}...", _Difficulty, secondsLeft).ToUpper();
                }));
            }

            // The round starts on the UI thread, and _IsInitializing is cleared only after the
            // tick loop has been started.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _GameStartTime = DateTime.Now;
                Render();
                _IsRunning = true;
                // A tick loop from the last round may still be inside its sleep and so busy. It
                // then finds _IsRunning true again and carries on as this round's loop.
                if (!_GameTimer.IsBusy)
                {
                    _GameTimer.RunWorkerAsync();
                }
                _IsInitializing = false;
            }));
        }

        private void CaptureWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Outside play and countdown, any key starts a round, but only once more than a second
            // has passed since the last end screen. _EndGameDelay starts at MinValue, so the first
            // press always qualifies. Because of the return, a +/- press here starts a round
            // without changing difficulty.
            if (!_IsRunning && !_IsInitializing)
            {
                if (DateTime.Now.Subtract(_EndGameDelay).TotalSeconds > 1)
                {
                    InitializeGame();
                    return;
                }
            }

            // Arrow keys act only during play with a live fighter. Render afterwards catches a
            // loss from walking into a beast.
            if (_IsRunning && _Map.Fighter != null && (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down))
            {
                _Map.Fighter.Move(e.Key);
                Render();
            }
            else if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                // Each setting steps toward its own limit, and the level rises if any of them
                // moved. Speed needs 18 presses (1000→100 ms), walls 19 (200→10) and beasts 3
                // (5→20), so the level tops out at 20 after 19 presses.
                bool difficultyChanged = false;
                if (_Speed > 100)
                {
                    _Speed -= 50;
                    difficultyChanged = true;
                }
                if (_WallCount > 10)
                {
                    _WallCount -= 10;
                    difficultyChanged = true;
                }
                if (_NumBeasts < 20)
                {
                    _NumBeasts += 5;
                    difficultyChanged = true;
                }
                if (difficultyChanged)
                {
                    _Difficulty += 1;
                }
                // Restarts with the current settings even when nothing changed.
                InitializeGame();
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                // Mirrors the + branch. At 1000 ms, 200 walls and 5 beasts the level stops
                // falling.
                bool difficultyChanged = false;
                if (_Speed < 1000)
                {
                    _Speed += 50;
                    difficultyChanged = true;
                }
                if (_WallCount < 200)
                {
                    _WallCount += 10;
                    difficultyChanged = true;
                }
                if (_NumBeasts > 5)
                {
                    _NumBeasts -= 5;
                    difficultyChanged = true;
                }
                if (difficultyChanged)
                {
                    _Difficulty -= 1;
                }
                InitializeGame();
            }
        }

        /// <summary>
        /// The posted action checks _IsRunning again because the round may end or restart before
        /// the UI thread runs it.
        /// </summary>
        private void GameTick(object sender, DoWorkEventArgs e)
        {
            while (_IsRunning)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_Map != null && _IsRunning)
                    {
                        _Map.Tick();
                        Render();
                    }
                }));
                Thread.Sleep(_Speed);
            }
        }
        /// <summary>
        /// Does nothing outside a running round, so it never overwrites the countdown or end
        /// screens. The win test comes first, so if the last beast and the fighter both go in one
        /// tick, the player wins.
        /// </summary>
        private void Render()
        {
            if (_Map != null && _IsRunning)
            {
                if (_Map.Beasts.Length == 0)
                {
                    DisplayTxt.Text = String.Format(@"





                  YOU CAPTURED EVERYTHING

                       AFTER {0} SECONDS

                       DIFFICULTY LEVEL: {1}

                       PRESS ANY KEY TO START OVER", Convert.ToInt32(Math.Round(DateTime.Now.Subtract(_GameStartTime).TotalSeconds)), _Difficulty);
                    // Clearing _IsRunning stops ticks and arrow-key moves. The timestamp starts
                    // the one-second restart delay.
                    _IsRunning = false;
                    _EndGameDelay = DateTime.Now;
                }
                else if (_Map.Fighter == null)
                {
                    DisplayTxt.Text = String.Format(@"





                       YOU LOST EVERYTHING

                       AFTER {0} SECONDS

                       DIFFICULTY LEVEL: {1}

                       PRESS ANY KEY TO START OVER", Convert.ToInt32(Math.Round(DateTime.Now.Subtract(_GameStartTime).TotalSeconds)), _Difficulty);
                    _IsRunning = false;
                    _EndGameDelay = DateTime.Now;
                }
                else
                {
                    DisplayTxt.Text = _Map.Render();
                }
            }
        }

        public MainWindow mainWindow { get; set; }

        /// <summary>
        /// Chrome buttons are Borders shown at full opacity while hovered and at half opacity
        /// otherwise.
        /// </summary>
        private void ChromeButtonHover(object sender, MouseEventArgs e)
        {
            ((Border) sender).Opacity = 1;
        }

        private void ChromeButtonHoverOut(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 0.5;
        }

        private void MinimizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void MaximizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            TitleBar.Margin = this.WindowState == WindowState.Maximized ? new Thickness(6, 6, 6, 0) : new Thickness(4, 0, 4, 0);
            ChromeButtons.Margin = this.WindowState == WindowState.Maximized ? new Thickness(0, 3, 7, 0) : new Thickness(0, 3, 1, 0);
        }

        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Clearing the flag lets the tick loop exit after its current sleep.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            _IsRunning = false;
        }
    }
}
