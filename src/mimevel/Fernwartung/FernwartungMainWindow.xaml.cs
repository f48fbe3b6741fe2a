/*
 * Implements a WPF window that loads a semicolon-separated list of support agents from a server,
 * polls their availability every five seconds, and filters and sorts them in a list view driven by
 * department, product and search tabs. A connection to the selected agent opens a WebSocket
 * through a gateway, reads a connection ID, and starts a Protocol message pump on a background
 * task. It then negotiates a VNC transport type and hands the resulting channel either to a WinVNC
 * transport or to a view-only VNC.Net server session on its own STA thread. Connect, Disconnect
 * and OnControlMessage share the fields mbIsConnected, activeConnection, activeControlChannel,
 * connectionID and proto. A CloseConnection control message from the server runs Disconnect on the
 * dispatcher. Shift-clicking the connect button launches a separate legacy executable instead, and
 * a menu action checks for and installs a newer version of this program.
 */
using Microsoft.Win32;
using RemoteViewing.Utility;
using RemoteViewing.Vnc;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace mimevel.Fernwartung
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class FernwartungMainWindow : Window
    {
        /// <summary>
        /// Holds the assembly file version and the embedded build date, filled once by the static
        /// constructor the first time either field is used.
        /// </summary>
        private class MyVersion
        {
            public static Version version;
            public static string buildDate;

            static MyVersion()
            {
                var attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(false);
                version = new Version((from x in attrs where x is AssemblyFileVersionAttribute select ((AssemblyFileVersionAttribute)x).Version).DefaultIfEmpty("0.0.0.0").First());
                buildDate = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("mimevel.Fernwartung.Resources.build-date.txt")).ReadToEnd().TrimEnd();
            }
        }

        /// <summary>
        /// polling timer
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();

        /// <summary>
        /// Protocol Connection handler
        /// </summary>
        private Protocol proto;

        /// <summary>
        /// true if all window controls are defined
        /// </summary>
        private bool InitDone = false;

        /// <summary>
        /// true if connection is established
        /// </summary>
        private bool mbIsConnected = false;

        /// <summary>
        /// the actual vnc stream
        /// </summary>
        private IVirtualConnection activeConnection = null;

        /// <summary>
        /// the connection identifier used by internal protocol
        /// </summary>
        private int connectionID = -1;

        /// <summary>
        /// the control channel of the internal protocol to handshake new connections
        /// </summary>
        private ProtocolConnection activeControlChannel = null;


        /// <summary>
        /// list of support agents
        /// </summary>
        public ObservableCollection<SupportAgentInfo> supportAgents = new ObservableCollection<SupportAgentInfo>();

        /// <summary>
        /// Remembers the currently sorted column header and its arrow adorner, so the next header
        /// click can remove the old arrow and decide whether to flip the direction.
        /// </summary>
        GridViewColumnHeader listViewSortCol = null;
        SortAdorner listViewSortAdorner = null;


        public FernwartungMainWindow()
        {
            // Runs before InitializeComponent, so the agent list is already filled when the view
            // and its filter are attached below.
            try {
                string uncompressed = "";
                // Retries the download until it succeeds. A 407 response opens the proxy
                // credential dialog and retries; cancelling the dialog leaves the text empty, so
                // no agents are added. Any other WebException is shown and rethrown to the outer
                // catch.
                while (true) try {
                        var request = CreateHttpWebRequest("https://remote-assistance.example/api/v1/agents/all#1");
                        var response = request.GetResponse();
                        uncompressed = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                        break;
                    }
                    catch (WebException e) {
                        var statusCode = ((HttpWebResponse)e.Response).StatusCode;
                        if (statusCode == HttpStatusCode.ProxyAuthenticationRequired) {
                            var dlg = new EnterProxyCredentials();
                            if (dlg.ShowDialog() == true)
                                ClientWebSocketEx.SetProxyCredentials(dlg.Credentials);
                            else
                                break;
                        }
                        else {
                            MessageBox.Show(this, e.Message);
                            throw;
                        }
                    }

                // Removing CR lets both CRLF and LF line endings parse the same way, and the first
                // line is dropped as the header.
                foreach (var line in uncompressed
                               .Replace("\r", "")
                               .Split(new char[] { '\n' })
                               .Skip(1)) { // skip header
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Fields are trimmed of spaces and double quotes. The column order is name,
                    // department, specialties, legacy port, phone, e-mail, then ID at index 6.
                    var arr = line.Split(new char[] { ';' }).Select(x => x.Trim(new char[] { ' ', '"' })).ToArray();
                    if (arr[0] == "Name") continue; // skip header-in-the-middle
                    // Index 6 is read below, so lines with fewer than seven fields are traced and
                    // skipped rather than added.
                    if (arr.Length < 7) { Trace.WriteLine($"skipping line {line}"); continue; }

                    supportAgents.Add(new SupportAgentInfo {
                        ID = arr[6], Name = arr[0].Trim(),
                        Abteilung = arr[1].Trim(), // the Department
                        Fachgebiet = arr[2].Trim(), // the Specialties
                        Telefon = arr[4], EMail = arr[5], AvailableStatus = "offline",
                        AlteFernwartungPort = arr[3]
                    });
                }
                // Until this first status fetch, every agent carries the "offline" status set
                // above.
                UpdateAgentAvailability();
            }
            catch (Exception e) {
                // Any load failure is only reported, so the window still opens, possibly with an
                // empty list, and the polling timer still starts.
                MessageBox.Show(e.Message, "Fehler bei der Intialisierung");
            }
            // DispatcherTimer ticks run on the UI thread, so each refresh downloads synchronously
            // there. A WebException is swallowed and the status stays unchanged until a later tick
            // succeeds.
            timer.Interval = new TimeSpan(0, 0, 5);
            timer.Tick += (s, e) => {
                try { UpdateAgentAvailability(); }
                catch (WebException) { } // network not reachable: the next tick tries again
            };
            timer.Start();

            // The named controls used from here on exist only after InitializeComponent.
            InitializeComponent();
            Version.Content = $"{MyVersion.version?.ToString()} ({MyVersion.buildDate})";

            // The filter returns true for every item until InitDone is set on first activation, so
            // the list starts unfiltered.
            var view = CollectionViewSource.GetDefaultView(supportAgents);
            view.Filter = SupportAgentListFilter;

            // WPF does not allow ItemsSource to be set while Items still holds direct entries, so
            // they are cleared first.
            SupportAgentList.Items.Clear();
            SupportAgentList.ItemsSource = view;

            // Accepts "/select:ID" or "/connect:ID". Splitting "/connect:abc" on ':' gives
            // ["/connect", "abc"], and an ID containing ':' is cut at its first colon.
            if (Environment.CommandLine.Contains("/select:") || Environment.CommandLine.Contains("/connect:")) {
                var selectAgentID = Environment.GetCommandLineArgs()
                    .Where(x => x.StartsWith("/select:") || x.StartsWith("/connect:"))
                    .Select(x => x.Split(':')).First();

                // Putting the ID into the search box makes the search filter, which also matches
                // IDs, narrow the list to that agent.
                txtSuchtext.Text = selectAgentID[1];
                FernwartungStartStop.Focus();
                var item = supportAgents.Where(x => x.ID == selectAgentID[1]).FirstOrDefault();
                if (item != null) SupportAgentList.SelectedItem = item;
                // Connect is started without being awaited, so the constructor returns while the
                // connection is still being set up.
                if (selectAgentID[0] == "/connect") Connect();
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // On the first activation, enabling InitDone switches the filter on, and the refresh
            // re-evaluates every item against the current tab.
            if (!InitDone) {
                InitDone = true;
                txtSuchtext.Focus();
                CollectionViewSource.GetDefaultView(SupportAgentList.ItemsSource).Refresh();
            }
        }


        /// <summary>
        /// Update a the support agent availability from the support server
        /// </summary>
        private void UpdateAgentAvailability()
        {
            // Each response line is expected as "ID:status". For example, "abc:available" splits
            // into ["abc", "available"], and any agent whose ID equals "abc", ignoring case, gets
            // status "available".
            var availableAgents =
                CreateWebClient().DownloadString("https://remote-assistance.example/api/v1/agents/available-with-status")
                    .Split(new char[] { '\n' })
                    .ToList().ConvertAll(x => x.Split(':'));

            foreach (var agent in supportAgents) {
                // Agents with no ID keep their current status. Agents that are missing from the
                // response fall back to "offline".
                if (!string.IsNullOrEmpty(agent.ID))
                    agent.AvailableStatus = availableAgents.Where(x => x[0].Equals(agent.ID, StringComparison.CurrentCultureIgnoreCase)).Select(x => x[1]).FirstOrDefault() ?? "offline";
            }
        }

        /// <summary>
        /// Clicking the support start/stop remote control button
        /// </summary>
        private async void FernwartungStartStop_Click(object sender, RoutedEventArgs e)
        {
            // check for SHIFT key pressed: this triggers the old Fernwartung

            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) {
                // Candidate locations for the legacy executable, tried in order. The last one, in
                // the user's Documents folder, also serves as the download target. The agent's
                // AlteFernwartungPort must contain ':', because the text after the first colon
                // becomes the port appended to the fixed legacy host.
                var trypaths = new[] {
                    Environment.GetEnvironmentVariable("ProgramW6432") + @"\mimevel\mimevelPro\support\fernwartung.exe",
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\mimevel\mimevelPro\support\fernwartung.exe",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "fernwartung.exe")
                };
                // find the fernwartung executable
                string path = null;
                foreach (var tryPath in trypaths) {
                    if (File.Exists(tryPath)) {
                        var version = FileVersionInfo.GetVersionInfo(tryPath);
                        // Packs the version into one number: 2.1.1 gives 2*1000000 + 1*1000 + 1 =
                        // 2001001, the lowest accepted value, while 2.0.999 gives 2000999 and is
                        // rejected.
                        if (version.FileMajorPart * 1000000 + version.FileMinorPart * 1000 + version.FileBuildPart >= 2001001) {
                            path = tryPath;
                            break;
                        }
                    }
                }

                // download if not found
                if (path == null) {
                    // When no installed copy qualifies, the download overwrites any older file at
                    // the Documents path.
                    path = trypaths.Last();
                    CreateWebClient().DownloadFile("https://downloads.example/down/fernwartung.exe", path);
                }

                // launch the old Fernwartung
                Process.Start(path, "-connect fernwartung-legacy.example:" + SelectedAgent.AlteFernwartungPort.Split(new char[] { ':' })[1]);
                // Returning here skips the connect/disconnect toggle for the shift-click case.
                return;
            }

            // connect/disconnect buttons state toggles
            if (!mbIsConnected)
                await Connect();
            else
                Disconnect();
        }

        /// <summary>
        /// Start a connection to the selected support agent and deal with user state changes
        /// </summary>
        private async Task Connect()
        {
            // Without a selection, nothing happens and the button state is left as it is.
            if (SelectedAgent == null) return;
            var userID = SelectedAgent.ID;
            try {
                FernwartungStartStop.Content = "Connecting to " + userID;
                // Disabling the button while connecting stops a second click from starting a
                // parallel Connect.
                FernwartungStartStop.IsEnabled = false;

                // CreateSubKey creates the key if it is missing, in which case the default value
                // is absent and lastUID is null, so it adds nothing to the info text.
                Microsoft.Win32.RegistryKey hkcuSoftwareFernwartung = Registry.CurrentUser.CreateSubKey(@"Software\mimevel\Fernwartung");
                var lastUID = (string)hkcuSoftwareFernwartung?.GetValue("");
                hkcuSoftwareFernwartung?.Dispose();
                activeConnection = await Connect(userID, "Kunden-UID: " + lastUID + "\r\n\r\nBenutzer: " + Environment.UserDomainName + "\\" + Environment.UserName +
                                                         "\r\nVon Computer:" + Environment.GetEnvironmentVariable("COMPUTERNAME"));

                // show connected state
                if (activeConnection != null) {
                    // Only a non-null connection counts as connected. The inner Connect returns
                    // null when negotiation fails or the agent rejects the request.
                    mbIsConnected = true;
                    FernwartungStartStop.Content = "Disconnect";
                }
                else
                    FernwartungStartStop.Content = "Connect";
                FernwartungStartStop.IsEnabled = true;
            }
            catch (Exception e) {
                // Errors from the gateway reply or the socket surface here, and the button is
                // reset so the user can retry.
                MessageBox.Show(this, e.Message);
                FernwartungStartStop.Content = "Connect";
                FernwartungStartStop.IsEnabled = true;
            }
        }

        /// <summary>
        /// Call this to clean up after disconnecting from a support agent
        /// </summary>
        private void Disconnect()
        {
            // Guard that makes repeated calls harmless, for example from both the window close and
            // a server close message.
            if (!mbIsConnected) return;
            FernwartungStartStop.Content = "Disconnecting";

            // The flag is cleared before closing anything, so a CloseConnection message arriving
            // during the close does not start a second Disconnect through OnControlMessage.
            mbIsConnected = false;
            try {
                // The close message goes out only when a control channel exists. Any exception
                // while closing is swallowed, so the state reset below always runs.
                if (activeControlChannel != null) {
                    // send the close message
                    proto.SendMessage(MessageType.ControlChannelData, SubMessageType.CloseConnection, connectionID, new byte[0]);
                    activeControlChannel.Close();
                }
                activeConnection.Close();
            }
            catch (Exception) {
            }
            activeControlChannel = null;
            activeConnection = null;
            connectionID = -1;

            // Guarded because Disconnect is also called from Window_Closing, when the button may
            // no longer be usable.
            try {
                {
                    FernwartungStartStop.Content = "Connect";
                    FernwartungStartStop.IsEnabled = true;
                }
            }
            catch {
                // possibly closing
            }
        }

        /// <summary>
        /// Connect to the support user.
        /// Initializes the protocol and negotiates to a right protocol combination
        /// </summary>
        /// <param name="supportUserName"></param>
        internal async Task<IVirtualConnection> Connect(string supportUserName, string userInfo)
        {
            Trace.WriteLine("FW: Connecting Socket to client (through gateway) /Connect");
            ClientWebSocketEx clientSocket;
            // Retries the WebSocket connect. An inner WebException with this specific HResult
            // opens the proxy credential dialog and retries. Cancelling the dialog, or any other
            // inner WebException, rethrows that inner exception, and other failures rethrow the
            // original.
            while (true) {
                try {
                    clientSocket =
                        await ClientWebSocketEx.ConnectRemoteAssistance("/Connect/" + supportUserName + "?user_info=" + WebUtility.UrlEncode(userInfo), "Fernwartung Connection");
                    break;
                }
                catch (WebSocketException wse) {
                    if (wse.InnerException is WebException)
                        if (wse.InnerException.HResult == -2146233079) {
                            var dlg = new EnterProxyCredentials();
                            if (dlg.ShowDialog() == true)
                                ClientWebSocketEx.SetProxyCredentials(dlg.Credentials);
                            else
                                throw wse.InnerException;
                        }
                        else
                            throw wse.InnerException;
                    else
                        throw;
                }
            }

            // The gateway's first message must be "OK:<id>". For example, "OK:17" sets
            // connectionID to 17, while any other text becomes an exception message that the
            // parameterless Connect shows.
            var response = await clientSocket.ReceiveString();
            connectionID = -1;
            if (response.StartsWith("OK:"))
                connectionID = int.Parse(response.Split(':')[1]);
            else
                throw new Exception(response);

            // Start the protocol control thread
            proto = new Protocol(clientSocket);
            // Routes every incoming control message to OnControlMessage, which returns a byte
            // array for the pump.
            proto.ControlMessage += (object sender, Protocol.Message msg) => OnControlMessage(msg);
            // The pump is started and not awaited. Its errors are shown only while the socket is
            // neither aborted nor closed, so a normal shutdown raises no dialog.
            Task.Run(async () => {
                try {
                    await proto.RunMessagePump();
                }
                catch (Exception e) {
                    if (clientSocket.ConnectionState != WebSocketState.Aborted && clientSocket.ConnectionState != WebSocketState.Closed)
                        MessageBox.Show(e.Message);
                }
            }).ConfigureAwait(false);

            // Negotiate the connection type
            var negotiateResponse = await proto.SendControlMessage(SubMessageType.NegotiateConnectionTypes, connectionID,
                new byte[] { (byte)SubMessageType.ServerRequestsNewVNCConnection, (byte)SubMessageType.ServerRequestsNewVNCNetConnection });
            // The offer lists WinVNC first, then VNC.Net. The first byte of the reply is taken as
            // the chosen type, and an empty reply leaves None.
            SubMessageType connectionType = SubMessageType.None;
            foreach (var negotiateResponseByte in negotiateResponse) {
                connectionType = (SubMessageType)negotiateResponseByte;
                break;
            }

            // Negotiation failed: no common transfer type
            if (connectionType == SubMessageType.None) {
                // Without a common type, the user is told, a ProtocolReject is sent, and null is
                // returned so the caller keeps the button on "Connect".
                MessageBox.Show("Es konnte keine gemeinsame Übertragungsart ermittelt werden.\r\nEventuell ist ihre Fernwartungs-Version zu alt\r\n\r\nBitte versuchen Sie es nach einem Update der Fernwartung erneut.");
                await proto.SendControlMessage(SubMessageType.ProtocolReject, connectionID, "Protocol negotiate failed");
                return null;
            }

            // Request connection from server to client
            // This passes the userInfo data to remote support (name)
            Trace.WriteLine("FW: SendControlMessage " + connectionType.ToString());
            // Asks for the negotiated connection type and passes the user info along. Success is
            // signalled by a reply starting with "OK:".
            var NewConnectionResponse = await proto.SendControlMessage(connectionType, connectionID, userInfo);
            Trace.WriteLine("FW: Response to SendControlMessage " + NewConnectionResponse);

            // Create a control channel
            if (NewConnectionResponse.StartsWith("OK:")) {
                // The channel shares the connection ID from the gateway handshake and becomes the
                // transport for the VNC stream.
                activeControlChannel = proto.CreateChannel(connectionID);
                IVirtualConnection closeableConnection;
                // WinVNC receives a WebSocketIVConnection wrapper. The other branch wraps the same
                // channel as a stream for a view-only VNC.Net session.
                if (connectionType == SubMessageType.ServerRequestsNewVNCConnection) {
                    Trace.WriteLine("FW: Creating new WinVNC Connection");
                    var connection = new WebSocketIVConnection(activeControlChannel);
                    closeableConnection = connection;
                    WinVNC.ConnectTransport(connection);
                    Trace.WriteLine("FW: Finished: Creating new WinVNC Connection");
                }
                else {
                    Trace.WriteLine("FW: Creating new VNC.Net Connection");
                    var connection = new WebSocketStream(activeControlChannel);
                    closeableConnection = connection;
                    // The session runs on its own thread, so this method returns the connection
                    // before session.Connect has finished.
                    var serverStaThread = new System.Threading.Thread(() => {
                        var session = new RemoteVncNetServerSession();
                        session.Connect(connection, viewOnly: true);
                        Trace.WriteLine("FW: Finished: Creating new VNC.Net Connection");
                    });
                    // The apartment state must be set before Start, or it cannot be changed for
                    // that thread.
                    serverStaThread.SetApartmentState(System.Threading.ApartmentState.STA);
                    serverStaThread.Start();
                }
                return closeableConnection;
            }
            else {
                // This one known rejection text is replaced by a German message, and all other
                // replies are shown as received.
                if (NewConnectionResponse.StartsWith("ERR:Agent did not accept connection"))
                    NewConnectionResponse = "Die Gegenseite hat die Verbindung nicht angenommen";
                ShowError("Fernwartung -Verbindung nicht möglich", NewConnectionResponse);
            }

            return null;
        }

        /// <summary>
        /// Handles control messages from the proxy server
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private byte[] OnControlMessage(Protocol.Message msg)
        {
            // Only CloseConnection is handled, and it is answered with "OK". Any other type gets a
            // reply that names the unknown type.
            if (msg.subMessageType == SubMessageType.CloseConnection) {
                // disconnect button state
                if (mbIsConnected)
                    Dispatcher.Invoke(async () => {
                        Disconnect();
                        MessageBox.Show(this, "Die Verbindung wurde von getrennt");
                    });

                return Tools.ToBytes("OK");
            } else
                return Tools.ToBytes("unkown control message " + msg.subMessageType.ToString());
        }


        /// <summary>
        /// Get a list of support agents
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<SupportAgentInfo> GetSupportAgents()
        {
            return supportAgents;
        }

        /// <summary>
        /// Check for self-update
        /// </summary>
        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try {
                var latestVersion = CreateWebClient().DownloadString("https://downloads.example/update/fernwartung3.version.txt");
                if (new Version(latestVersion.Trim()).CompareTo(MyVersion.version) > 0) {
                    if (MessageBox.Show(this, "Es ist eine neue Version verfügbar.\r\nWollen Sie updaten", "Update", MessageBoxButton.OKCancel,
                            MessageBoxImage.Question) == MessageBoxResult.OK)
                        UpdateSelf(latestVersion);
                }
                else
                    MessageBox.Show(this, "Es ist keine neue Version verfügbar.", "Update", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex) {
                ShowError("CheckUpdate", ex.Message);
            }
        }

        private void UpdateSelf(string version)
        {
            // Passing true to AddExtension keeps the file on disk when the collection is disposed,
            // so the started process can still run it.
            using (TempFileCollection tfc = new TempFileCollection()) {
                var downloaded = tfc.AddExtension("update.exe", true);
                // The version is added as a URL fragment, which is not part of the HTTP request.
                CreateWebClient().DownloadFile("https://downloads.example/update/fernwartung.exe#" + version.Trim(), downloaded);
                Close();
                // The window closes before the downloaded program starts, and the path of this
                // executable is passed in quotes as a single "/update:" argument.
                Process.Start(downloaded, "\"/update:" + Assembly.GetEntryAssembly().Location + "\"");
            }
        }

        private void ShowError(string title, string message)
        {
            MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Create a UTF-8 web client with an empty proxy
        /// </summary>
        /// <returns></returns>
        private WebClient CreateWebClient()
        {
            // A WebProxy with no address makes requests go directly instead of through a
            // configured system proxy. CreateHttpWebRequest does the same.
            var webclient = new WebClient();
            webclient.Encoding = Encoding.UTF8;
            webclient.Proxy = new WebProxy();
            return webclient;
        }

        private HttpWebRequest CreateHttpWebRequest(string url)
        {
            var request = WebRequest.CreateHttp(url);
            request.Proxy = new WebProxy();
            return request;
        }

        /// <summary>
        /// This is null when nothing is selected. SupportAgentList_SelectionChanged enables the
        /// connect button only when there is a selection.
        /// </summary>
        private SupportAgentInfo SelectedAgent => (SupportAgentInfo)SupportAgentList.SelectedItem;

        private void EMail_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("mailto:" + SelectedAgent.EMail);
        }

        private void Anrufen_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, "Anruf", "TODO " + SelectedAgent.Telefon);
        }


        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab selection can change during initialization, before the filter is active, so
            // those changes are ignored.
            if (!InitDone) return;

            // hide product tab control for the development and search departments
            tabctlProduct.Visibility = tabctlDepartment.SelectedItem == tabEntwicklung || tabctlDepartment.SelectedItem == tabSuchSuche
                ? Visibility.Collapsed
                : Visibility.Visible;

            // Moving to the search tab focuses the search box and selects its text, so typing
            // replaces the previous search.
            if (tabctlDepartment.SelectedItem == tabSuchSuche) {
                txtSuchtext.Focus();
                txtSuchtext.SelectAll();
            }

            CollectionViewSource.GetDefaultView(SupportAgentList.ItemsSource).Refresh();
        }

        /// <summary>
        /// Each edit re-filters the list and selects the first visible agent, or clears the
        /// selection when nothing matches, because CurrentItem is then null.
        /// </summary>
        private void txtSuchtext_TextChanged(object sender, TextChangedEventArgs e)
        {
            var view = CollectionViewSource.GetDefaultView(SupportAgentList.ItemsSource);
            view.Refresh();
            view.MoveCurrentToFirst();
            SupportAgentList.SelectedItem = view.CurrentItem;
        }

        private bool SupportAgentListFilter(object obj)
        {
            // Before InitDone, every agent passes, so the tab controls are never read before they
            // are ready.
            if (!InitDone) return true;

            var agent = (SupportAgentInfo)obj;

            // search matches name, phone, department or ID
            if (tabctlDepartment.SelectedItem == tabSuchSuche) {
                // Case-insensitive substring match on name, phone, department or ID. Matching on
                // ID is what lets a "/select:" command-line ID narrow the list.
                if (agent.Name.ContainsCI(txtSuchtext.Text) ||
                    agent.Telefon.ContainsCI(txtSuchtext.Text) ||
                    agent.Abteilung.ContainsCI(txtSuchtext.Text) ||
                    agent.ID.ContainsCI(txtSuchtext.Text)) // this does the elegant '/select:userid' thing
                    return true;
                else return false;
            }

            // show only available agents
            if (tabctlDepartment.SelectedItem == Aktiv) return agent.AvailableStatus == "available";

            // A tab's Tag holds its filter value, and a null Tag means "all". For example, with no
            // department and product "net", every agent whose specialties contain "net", ignoring
            // case, passes.
            var department = (string)((TabItem)tabctlDepartment.SelectedItem).Tag;
            var product = (string)((TabItem)tabctlProduct.SelectedItem).Tag;

            if (product == null && department == null) return true; // show all

            // The development department filters by exact department and ignores the product tab,
            // which is hidden for it anyway.
            if (department == "Entwicklung") return agent.Abteilung == department;
            else if (product == null) {
                // With no product selected, a department tag is compared, ignoring case, against
                // the specialties field rather than the department field.
                if (agent.Fachgebiet.Equals(department, StringComparison.OrdinalIgnoreCase)) return true; // show a department only when no product tab selected
            }
            else if (department == null || agent.Abteilung.Equals(department, StringComparison.OrdinalIgnoreCase)) {
                if (agent.Fachgebiet.ContainsCI(product)) return true; // show all agents with partial match
            }

            return false;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var url = (Hyperlink)e.Source;
            var navigate = url.NavigateUri?.AbsoluteUri;
            if (navigate == null) navigate = new TextRange(url.ContentStart, url.ContentEnd).Text;
            if (navigate != null) {
                if (!navigate.Contains(":")) navigate = "https://" + navigate;
                Process.Start(navigate);
            }
        }

        private void txtSuchtext_GotFocus(object sender, RoutedEventArgs e)
        {
            // Focusing the search box switches to the search tab, so the search filter applies
            // while typing.
            tabctlDepartment.SelectedItem = tabSuchSuche;
            txtSuchtext.Focus();
        }

        private async void SupportAgentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(SupportAgentList);
            // Double-clicks in the top 20 pixels land on the column headers and do not connect.
            if (pos.Y < 20) return; // this is the header non item area	
            await Connect();
        }

        private void SupportAgentListColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            // The header's Tag must hold the property name used for sorting.
            string sortBy = column.Tag.ToString();
            if (listViewSortCol != null) {
                AdornerLayer.GetAdornerLayer(listViewSortCol).Remove(listViewSortAdorner);
                SupportAgentList.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            // Only a second click on the same column that is currently ascending gives descending.
            // Any other click sorts ascending.
            if (listViewSortCol == column && listViewSortAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            listViewSortCol = column;
            listViewSortAdorner = new SortAdorner(listViewSortCol, newDir);
            AdornerLayer.GetAdornerLayer(listViewSortCol).Add(listViewSortAdorner);
            SupportAgentList.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }

        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window sends the close message and releases the connection if one is
            // open.
            if (mbIsConnected) Disconnect();
        }

        private void SupportAgentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FernwartungStartStop.IsEnabled = SelectedAgent != null;
        }
    } // class Fernwartung

    /// <summary>
    /// Draws a small filled black triangle near the right edge of a column header: pointing up for
    /// ascending, down for descending.
    /// </summary>
    public class SortAdorner : Adorner
    {
        private static Geometry ascGeometry = Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");
        private static Geometry descGeometry = Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");

        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir)
                : base(element)
        {
            this.Direction = dir;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Headers narrower than 20 pixels get no arrow.
            if (AdornedElement.RenderSize.Width < 20) return;

            // Places the 7x4 triangle 15 pixels from the right edge and centers it vertically. For
            // a 100x25 header the offset is (85, 10).
            TranslateTransform transform = new TranslateTransform(
                AdornedElement.RenderSize.Width - 15,
                (AdornedElement.RenderSize.Height - 5) / 2);
            drawingContext.PushTransform(transform);

            Geometry geometry = ascGeometry;
            if (this.Direction == ListSortDirection.Descending)
                geometry = descGeometry;
            drawingContext.DrawGeometry(Brushes.Black, null, geometry);

            drawingContext.Pop();
        }
    }

    internal static class StringExtensions
    {
        /// <summary>
        /// A null search term matches everything. Both strings are lowercased with the current
        /// culture before the substring test.
        /// </summary>
        public static bool ContainsCI(this string This, string other)
        {
            if (other == null) return true;
            return This.ToLower().Contains(other.ToLower());
        }
    }
} // project
