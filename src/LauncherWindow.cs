/*
 * Runs the launcher window. On first load it tries a launcher self-update, and closes if that
 * starts; otherwise it starts a game update check and fetches news. LauncherUpdate runs the
 * install on a thread-pool task and publishes each status into a volatile field. A 250 ms
 * dispatcher timer polls that field through ReadStatus, which also works out download speed, and
 * the window draws phase, progress and pause state from it. RefreshGameState rebuilds the buttons
 * and status text from the shared fields after every change. LauncherNews downloads a small JSON
 * feed and keeps up to four valid posts for the list.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TorviRio.Launcher
{
    public partial class LauncherWindow : Window
    {
        private const string WebsiteUrl = "https://torvirio.example/";
        private const string DiscordUrl = "https://discord.gg/example-invite";
        private const string WikiUrl = "https://wiki.torvirio.example/";
        private const string YouTubeUrl = "https://www.youtube.com/@torvirio";
        private const string AllNewsUrl = "https://torvirio.example/index.php#news";
        private const string ReadyText = "Game is up to date.";
        /// <summary>
        /// Passed to the self-update check and the news fetch so both can stop when the window
        /// closes; OnClosed cancels it and then disposes it.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// Ticks on the UI thread, so PollUpdate can touch controls directly. It runs only while an
        /// update exists: CheckForUpdates starts it, and FinishUpdate and OnClosed stop it.
        /// </summary>
        private readonly DispatcherTimer updateTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        /// <summary>
        /// Stays null until an update reports ready; File.Exists(null) returns false, so until then
        /// the game counts as not installed.
        /// </summary>
        private string gamePath;
        private readonly BetaRelease release;
        private LauncherUpdate update;
        /// <summary>
        /// The last in-progress status that was drawn; ChangeTransferState reads it to choose
        /// between pause and resume and to redraw.
        /// </summary>
        private LauncherUpdate.UpdateStatus lastUpdate;
        private bool readyToPlay;
        /// <summary>
        /// Null when no request is waiting; true or false while the worker has not yet reached the
        /// requested paused or running phase. The transfer button stays disabled during that wait.
        /// </summary>
        private bool? pauseRequested;
        private string pendingUpdateError;
        /// <summary>
        /// Starts true so the window opens with disabled buttons until OnLoaded finishes the
        /// launcher self-update check.
        /// </summary>
        private bool checkingLauncher = true;
        private Process runningGame;

        public LauncherWindow() : this(BetaRelease.ForPlayer())
        {
        }

        /// <summary>
        /// The public constructor passes BetaRelease.ForPlayer(); this one accepts any release.
        /// RefreshGameState runs while checkingLauncher is still true, so the first view shows
        /// "Checking…".
        /// </summary>
        internal LauncherWindow(BetaRelease release)
        {
            this.release = release;
            InitializeComponent();
            updateTimer.Tick += PollUpdate;
            RefreshGameState();
        }

        /// <summary>
        /// Set first in OnClosed; async continuations and the exit callback test it before touching
        /// the window or the disposed token source.
        /// </summary>
        private bool isClosing;

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the self-update check, update start and news fetch run only
            // once, even if Loaded fires again.
            Loaded -= OnLoaded;
            // A true result closes the window without checking the game or loading news.
            if (await LauncherSelfUpdate.ForPlayer(release).TryStartAsync(closing.Token))
            {
                if (!isClosing)
                    Close();
                return;
            }
            // The window may have closed while the self-update check was awaited.
            if (isClosing)
                return;
            // Cleared before CheckForUpdates so RefreshGameState stops showing the launcher-check
            // state.
            checkingLauncher = false;
            CheckForUpdates();
            try
            {
                IReadOnlyList<LauncherNews.NewsPost> posts = await LauncherNews.FetchAsync(closing.Token);
                if (isClosing)
                    return;
                if (posts.Count == 0)
                {
                    NewsMessage.Text = "No news has been published yet.";
                    return;
                }
                NewsItems.ItemsSource = posts;
                NewsMessage.Visibility = Visibility.Collapsed;
                NewsScroll.Visibility = Visibility.Visible;
            }
            catch (Exception exception)
            when (exception is HttpRequestException
                  || exception is OperationCanceledException
                  || exception is IOException
                  || exception is InvalidDataException
                  || exception is SerializationException
                  || exception is System.Xml.XmlException)
            {
                // Network errors, timeouts, cancellation, a wrong content type and malformed or
                // wrong-version JSON all lead to the same message; other exception types are not
                // caught here.
                if (!isClosing)
                    NewsMessage.Text = "News is unavailable. Open All news to see updates on the website.";
            }
        }

        /// <summary>
        /// Runs on every activation, so an install deleted while the launcher was in the background
        /// turns Play back into Install.
        /// </summary>
        private void RefreshAfterActivation(object sender, EventArgs e)
        {
            RefreshGameState();
        }

        /// <summary>
        /// Checks in order of priority: the launcher check, then a running game or an active update
        /// (both leave the text as it was set elsewhere), then the idle state.
        /// </summary>
        private void RefreshGameState()
        {
            if (checkingLauncher)
            {
                PlayButton.IsEnabled = false;
                RepairButton.IsEnabled = false;
                PlayButton.Content = "Checking…";
                GameStatus.Text = "Checking for a launcher update…";
                return;
            }

            RepairButton.IsEnabled = runningGame == null && update == null;
            if (runningGame != null || update != null)
            {
                PlayButton.IsEnabled = false;
                return;
            }

            // readyToPlay can be cleared here but never set. For example, ready true with the file
            // now missing gives false, and the label becomes "_Install".
            readyToPlay &= File.Exists(gamePath);
            PlayButton.IsEnabled = true;
            PlayButton.Content = readyToPlay ? "_Play" :
                pendingUpdateError == null ? "_Install" : "_Retry update";
            GameStatus.Text = readyToPlay ? ReadyText : pendingUpdateError ?? string.Empty;
        }

        private void PrimaryAction(object sender, RoutedEventArgs e)
        {
            if (readyToPlay)
            {
                StartGame();
                return;
            }

            CheckForUpdates();
        }

        /// <summary>
        /// Shared by Install, Retry update, Repair and the first load. It does nothing but refresh
        /// while an update or the game is running, and it resets all per-attempt state before
        /// starting a new worker.
        /// </summary>
        private void CheckForUpdates()
        {
            if (update != null || runningGame != null)
            {
                RefreshGameState();
                return;
            }

            readyToPlay = false;
            pendingUpdateError = null;
            pauseRequested = null;
            lastUpdate = null;
            try
            {
                // Returns at once while the work runs on a thread-pool task; the first status
                // appears on a later timer tick.
                update = LauncherUpdate.Start(release);
                PlayButton.IsEnabled = false;
                RepairButton.IsEnabled = false;
                PlayButton.Content = "Checking…";
                GameStatus.Text = "Checking for updates…";
                updateTimer.Start();
            }
            catch (Exception exception)
            when (exception is Win32Exception
                  || exception is InvalidOperationException
                  || exception is IOException
                  || exception is UnauthorizedAccessException)
            {
                pendingUpdateError = "Couldn’t start the update check. Try again.";
                RefreshGameState();
            }
        }

        private void PollUpdate(object sender, EventArgs e)
        {
            if (update == null)
                return;

            LauncherUpdate.UpdateStatus status = update.ReadStatus();
            // Null until the worker reports its first status.
            if (status == null)
                return;

            // Terminal phases end the update. For "ready" the installed path is stored before
            // FinishUpdate, so the File.Exists check in RefreshGameState can see it.
            switch (status.Phase)
            {
                case "ready":
                    gamePath = update.InstalledGamePath;
                    FinishUpdate(null);
                    return;
                case "error":
                    FinishUpdate("Couldn’t verify or install the beta. Try again.");
                    return;
                case "stopped":
                    FinishUpdate("Update interrupted. Try again.");
                    return;
            }

            lastUpdate = status;
            ShowUpdate(status);
        }

        /// <summary>
        /// A null error means success. The timer stops first so no later tick reads an update whose
        /// token source has been disposed.
        /// </summary>
        private void FinishUpdate(string error)
        {
            updateTimer.Stop();
            update.CleanUp();
            update = null;
            lastUpdate = null;
            TransferPanel.Visibility = Visibility.Collapsed;
            readyToPlay = error == null;
            pendingUpdateError = error;
            RefreshGameState();
        }

        /// <summary>
        /// Maps the worker phase to a label; unknown phases, "checking" among them, show the
        /// checking text.
        /// </summary>
        private void ShowUpdate(LauncherUpdate.UpdateStatus status)
        {
            string phase;
            switch (status.Phase)
            {
                case "planning":
                    phase = "Preparing update…";
                    break;
                case "downloading":
                    phase = "Downloading";
                    break;
                case "paused":
                    phase = "Paused";
                    break;
                case "retrying":
                    phase = "Reconnecting…";
                    break;
                case "verifying":
                    phase = "Verifying files…";
                    break;
                default:
                    phase = "Checking for updates…";
                    break;
            }

            // Only downloading and retrying can be paused; a paused update can only be resumed.
            bool active = status.Phase == "downloading" || status.Phase == "retrying";
            bool isPaused = status.Phase == "paused";
            // Clears a waiting request once the worker reaches the requested state (pauseRequested
            // true with phase "paused"), or once the update moves to a phase that cannot be
            // paused, such as verifying.
            if (pauseRequested == isPaused || (!active && !isPaused))
                pauseRequested = null;
            PlayButton.Content = isPaused ? "Update paused" :
                status.Phase == "checking" || status.Phase == "planning" ? "Checking…" : "Updating…";
            GameStatus.Text = pendingUpdateError ?? string.Empty;
            TransferPanel.Visibility = Visibility.Visible;
            // Total is 0 while the size is unknown; a paused bar stays still even then.
            TransferProgress.IsIndeterminate = status.Total == 0 && !isPaused;
            // Example: 30 MiB received of 120 MiB gives 25.
            TransferProgress.Value = status.Total > 0 ? 100.0 * status.Received / status.Total : 0;
            // Flooring keeps 99.6 at "99%", so 100% appears only when everything is received.
            TransferStatus.Text = status.Total > 0 ? $"{phase} · {Math.Floor(TransferProgress.Value):0}%" : phase;
            TransferSpeed.Text = status.Phase == "downloading" ? FormatRate(update.BytesPerSecond) : string.Empty;
            TransferActionButton.Visibility = active || isPaused ? Visibility.Visible : Visibility.Collapsed;
            TransferActionButton.IsEnabled = pauseRequested == null;
            TransferActionButton.Content = pauseRequested == true ? "Pausing…" :
                pauseRequested == false ? "Resuming…" : isPaused ? "_Resume" : "_Pause";
        }

        /// <summary>
        /// Examples: 900 gives "900 B/s", 1536 gives "1.5 KiB/s", 3145728 gives "3.0 MiB/s".
        /// </summary>
        private static string FormatRate(double bytesPerSecond)
        {
            if (bytesPerSecond >= 1024 * 1024)
                return $"{bytesPerSecond / (1024 * 1024):0.0} MiB/s";
            if (bytesPerSecond >= 1024)
                return $"{bytesPerSecond / 1024:0.0} KiB/s";
            return $"{bytesPerSecond:0} B/s";
        }

        /// <summary>
        /// Ignored until a status has been drawn or while a request is still waiting. The toggle is
        /// based on the last phase that was drawn.
        /// </summary>
        private void ChangeTransferState(object sender, RoutedEventArgs e)
        {
            if (lastUpdate == null || pauseRequested != null)
                return;

            bool shouldPause = lastUpdate.Phase != "paused";
            // SetPaused only sets a flag that the install reads. The phase change shows up on a
            // later poll, so pauseRequested holds the request until then.
            if (update.SetPaused(shouldPause))
            {
                pauseRequested = shouldPause;
                pendingUpdateError = null;
            }
            else
            {
                pendingUpdateError = "Couldn’t control the download. Try again.";
            }
            // Redraws right away so the button shows a disabled "Pausing…" or "Resuming…".
            ShowUpdate(lastUpdate);
        }

        private void StartGame()
        {
            // Checks readiness and the file again, because the install may have been removed since
            // Play was enabled.
            if (!readyToPlay || runningGame != null || !File.Exists(gamePath))
            {
                RefreshGameState();
                return;
            }

            try
            {
                // Starts the executable directly, with its own folder as the working directory.
                runningGame = Process.Start(new ProcessStartInfo(gamePath)
                {
                    WorkingDirectory = Path.GetDirectoryName(gamePath),
                    UseShellExecute = false
                });
                // Process.Start can return null without throwing; runningGame then stays null and
                // the buttons remain usable.
                if (runningGame == null)
                {
                    GameStatus.Text = "Couldn’t start TorviRio. Try again.";
                    return;
                }
                // Exited fires only once EnableRaisingEvents is true.
                runningGame.Exited += GameExited;
                runningGame.EnableRaisingEvents = true;
                PlayButton.IsEnabled = false;
                RepairButton.IsEnabled = false;
                GameStatus.Text = "TorviRio is running.";
                SystemCommands.MinimizeWindow(this);
            }
            catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException)
            {
                runningGame?.Dispose();
                runningGame = null;
                RefreshGameState();
                // The error text is shown only when the refreshed state lets the player try again.
                if (PlayButton.IsEnabled)
                    GameStatus.Text = "Couldn’t start TorviRio. Try again.";
            }
        }

        /// <summary>
        /// Exited is raised off the UI thread, so the work moves to the dispatcher. The sender
        /// check ignores events from a process that is no longer tracked.
        /// </summary>
        private void GameExited(object sender, EventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (isClosing || sender != runningGame)
                    return;
                runningGame.Dispose();
                runningGame = null;
                RefreshGameState();
                SystemCommands.RestoreWindow(this);
                Activate();
            });
        }

        private void OpenWebsite(object sender, RoutedEventArgs e)
        {
            OpenLink(WebsiteUrl);
        }

        private void OpenDiscord(object sender, RoutedEventArgs e)
        {
            OpenLink(DiscordUrl);
        }

        private void OpenWiki(object sender, RoutedEventArgs e)
        {
            OpenLink(WikiUrl);
        }

        private void OpenYouTube(object sender, RoutedEventArgs e)
        {
            OpenLink(YouTubeUrl);
        }

        private void OpenAllNews(object sender, RoutedEventArgs e)
        {
            OpenLink(AllNewsUrl);
        }

        private void RepairGame(object sender, RoutedEventArgs e)
        {
            CheckForUpdates();
        }

        /// <summary>
        /// Tag is bound to Link, which is null for URLs that fail its checks; a null Tag does not
        /// match the pattern, so nothing opens.
        /// </summary>
        private void OpenPost(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is Uri link)
                OpenLink(link.AbsoluteUri);
        }

        /// <summary>
        /// Shell execute hands the URL to the default handler. Any returned Process is disposed at
        /// once, and the using block accepts null.
        /// </summary>
        private void OpenLink(string url)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
                {
                }
            }
            catch (Exception exception)
            when (exception is Win32Exception || exception is InvalidOperationException)
            {
                MessageBox.Show(this, "Couldn’t open the link in your default browser.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// isClosing is set first so pending callbacks stop. The worker is only signalled, not
        /// awaited, and the token is cancelled before it is disposed.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            isClosing = true;
            updateTimer.Stop();
            update?.Stop();
            closing.Cancel();
            closing.Dispose();
            runningGame?.Dispose();
        }
    }

    internal static class LauncherNews
    {
        private static readonly Uri FeedUri = new Uri("https://torvirio.example/launcher-news.php");
        /// <summary>
        /// One shared client. With redirects off, a 3xx reply fails EnsureSuccessStatusCode. A
        /// timeout surfaces as an OperationCanceledException. GetAsync buffers the body, so one
        /// larger than 48 KiB (49,152 bytes) throws HttpRequestException.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(8),
            MaxResponseContentBufferSize = 48 * 1024
        };

        internal static async Task<IReadOnlyList<NewsPost>> FetchAsync(CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await Client.GetAsync(FeedUri, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // MediaType leaves out parameters, so "application/json; charset=utf-8" is
                // accepted.
                if (!string.Equals(response.Content.Headers.ContentType?.MediaType,
                    "application/json", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unexpected content type for the news feed.");
                using (Stream payload = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    return Read(payload);
            }
        }

        /// <summary>
        /// Deserialization stops with a SerializationException after 512 objects. Only version 1
        /// with a news array is accepted.
        /// </summary>
        internal static IReadOnlyList<NewsPost> Read(Stream payload)
        {
            var serializer = new DataContractJsonSerializer(typeof(NewsFeed), new DataContractJsonSerializerSettings
            {
                MaxItemsInObjectGraph = 512
            });
            NewsFeed feed = serializer.ReadObject(payload) as NewsFeed;
            if (feed == null || feed.Version != 1 || feed.Posts == null)
                throw new InvalidDataException("Unrecognized news feed format.");

            // Keeps posts with a positive id, a non-blank title and an accepted link. Newest come
            // first; a null Timestamp sorts last. Ties go to the higher id, and at most four posts
            // are kept.
            return feed.Posts
                .Where(post => post != null && post.Id > 0 && post.DisplayTitle.Length != 0 && post.Link != null)
                .OrderByDescending(post => post.Timestamp)
                .ThenByDescending(post => post.Id)
                .Take(4)
                .ToArray();
        }

        [DataContract]
        private sealed class NewsFeed
        {
            [DataMember(Name = "version")]
            public int Version { get; set; }

            [DataMember(Name = "news")]
            public NewsPost[] Posts { get; set; }
        }

        /// <summary>
        /// The serializer fills the private members; the list binds only to the derived Display
        /// properties and Link.
        /// </summary>
        [DataContract]
        internal sealed class NewsPost
        {
            [DataMember(Name = "id")]
            public int Id { get; private set; }

            [DataMember(Name = "title")]
            private string Title { get; set; }

            [DataMember(Name = "summary")]
            private string Summary { get; set; }

            [DataMember(Name = "published_at")]
            private string PublishedAt { get; set; }

            [DataMember(Name = "url")]
            private string Url { get; set; }

            public string DisplayTitle => LimitText(Title, 96);
            public string DisplaySummary => LimitText(Summary, 140);
            /// <summary>
            /// Shown in local time in the current culture's month names; empty when the date does
            /// not parse.
            /// </summary>
            public string DisplayDate => Timestamp?.ToLocalTime().ToString("d MMM yyyy",
                System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

            /// <summary>
            /// Parsed again on every access; a value with no offset is read as UTC.
            /// </summary>
            internal DateTimeOffset? Timestamp
            {
                get
                {
                    return DateTimeOffset.TryParse(PublishedAt,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out DateTimeOffset timestamp)
                        ? timestamp : (DateTimeOffset?)null;
                }
            }

            /// <summary>
            /// Accepts only an absolute https URL on the default port, with no user info, on one of
            /// the two site hosts; anything else gives null, which drops the post.
            /// </summary>
            public Uri Link
            {
                get
                {
                    if (!Uri.TryCreate(Url, UriKind.Absolute, out Uri uri)
                        || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0
                        || (uri.Host != "torvirio.example" && uri.Host != "www.torvirio.example"))
                        return null;
                    return uri;
                }
            }
        }

        /// <summary>
        /// Collapses whitespace runs into single spaces, so "  a\n\n b " becomes "a b". The cut
        /// never splits a surrogate pair: if the last kept char is a high surrogate, it cuts one
        /// earlier. The result is at most limit chars plus the ellipsis.
        /// </summary>
        private static string LimitText(string text, int limit)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            string value = string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (value.Length <= limit)
                return value;

            int endIndex = char.IsHighSurrogate(value[limit - 1]) ? limit - 1 : limit;
            return value.Substring(0, endIndex).TrimEnd() + "…";
        }
    }

    /// <summary>
    /// One instance per update attempt; the window discards it after a terminal phase.
    /// </summary>
    internal sealed class LauncherUpdate
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Written by the worker and read by the UI timer. Each status is a new immutable object,
        /// so a single read always sees matching fields.
        /// </summary>
        private volatile UpdateStatus state;
        /// <summary>
        /// Read by the install through the lambda passed in Run.
        /// </summary>
        private volatile bool paused;
        /// <summary>
        /// -1 means there is no speed baseline yet.
        /// </summary>
        private long lastBytes = -1;
        private TimeSpan lastSample;

        private LauncherUpdate()
        {
        }

        internal string InstalledGamePath { get; private set; }

        internal double BytesPerSecond { get; private set; }

        internal static LauncherUpdate Start(BetaRelease release)
        {
            var update = new LauncherUpdate();
            Task.Run(() => update.Run(release));
            return update;
        }

        private async Task Run(BetaRelease release)
        {
            try
            {
                // Receives the Report callback for phase updates, a pause query and the
                // cancellation token.
                InstalledGamePath = await release.InstallAsync(Report, () => paused, cancellation.Token)
                    .ConfigureAwait(false);
                Report("ready", 0, 0);
            }
            catch (OperationCanceledException)
            {
                // Cancellation requested through Stop reports "stopped"; any other cancellation
                // counts as an error.
                Report(cancellation.IsCancellationRequested ? "stopped" : "error", 0, 0);
            }
            catch (Exception exception)
            when (exception is IOException
                  || exception is UnauthorizedAccessException
                  || exception is InvalidDataException
                  || exception is HttpRequestException
                  || exception is SerializationException
                  || exception is System.Xml.XmlException
                  || exception is FormatException
                  || exception is System.Security.Cryptography.CryptographicException)
            {
                Report("error", 0, 0);
            }
        }

        internal sealed class UpdateStatus
        {
            internal UpdateStatus(string phase, long received, long total)
            {
                Phase = phase;
                Received = received;
                Total = total;
            }

            internal string Phase { get; }
            internal long Received { get; }
            internal long Total { get; }
        }

        internal bool SetPaused(bool value)
        {
            paused = value;
            return true;
        }

        /// <summary>
        /// Only signals the token; the worker reports "stopped" later if it is still polled.
        /// </summary>
        internal void Stop()
        {
            cancellation.Cancel();
        }

        internal void CleanUp()
        {
            cancellation.Dispose();
        }

        private void Report(string phase, long received, long total)
        {
            state = new UpdateStatus(phase, received, total);
        }

        /// <summary>
        /// Called only from the UI timer, so the sampling fields are not shared between threads.
        /// The baseline resets when the phase is not downloading or the count drops. The rate is
        /// updated once at least 0.75 s has passed, and the last value is kept in between. Example:
        /// a baseline of 2,000,000 bytes, then 3,048,576 one second later, gives 1,048,576 B/s.
        /// </summary>
        internal UpdateStatus ReadStatus()
        {
            UpdateStatus status = state;
            if (status == null)
                return null;
            TimeSpan now = clock.Elapsed;
            if (status.Phase != "downloading" || lastBytes < 0 || status.Received < lastBytes)
            {
                lastSample = now;
                lastBytes = status.Phase == "downloading" ? status.Received : -1;
                BytesPerSecond = 0;
            }
            else if ((now - lastSample).TotalSeconds >= 0.75)
            {
                BytesPerSecond = (status.Received - lastBytes) / (now - lastSample).TotalSeconds;
                lastSample = now;
                lastBytes = status.Received;
            }
            return status;
        }
    }
}
