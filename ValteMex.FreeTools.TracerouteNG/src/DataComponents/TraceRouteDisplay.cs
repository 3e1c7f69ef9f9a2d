/*
 * Renders a live traceroute as a fixed-layout console screen and turns keyboard input into flags
 * and option commands. One static ConsoleDisplay holds seven sections: the column header, one line
 * per hop, status, probe details, paths, issues and the command bar. Probe events subscribed in
 * the constructor feed hop rows, progress, status and error text into those sections.
 * InitializeDisplay runs at the start of each run; on run 1 it clears the screen and starts a
 * spinner thread and a keyboard thread, and both loop until Dispose clears the running flag. Keys
 * set public flags for the caller to poll, toggle DNS and logging, or build a command raised
 * through OptionsChanged.
 */
using ValteMex.FreeTools.TracerouteNG.Common;
using ValteMex.FreeTools.TracerouteNG.Common.EventArguments;
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;
using ValteMex.FreeTools.TracerouteNG.DisplayComponents;
using ValteMex.FreeTools.TracerouteNG.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SW_Utilities = ValteMex.NetPath.Client.Utility;
namespace ValteMex.FreeTools.TracerouteNG.DataComponents
{
    public class TraceRouteDisplay : ITraceRouteDisplay
    {
        #region Enums
        /// <summary>
        /// Section names are passed through nameof to look up the matching sections of
        /// consoleDisplay, so renaming a member here means renaming the section too.
        /// </summary>
        private enum Section
        {
            HopsHeader,
            Hops,
            Details,
            Status,
            Paths,
            Error,
            Commands
        }

        /// <summary>
        /// Character widths of the hop table columns. Hop, IP, domain name, three stats columns and
        /// the chart add up to 4 + 40 + 41 + 3 × 9 + 20 = 132, the width given to ConsoleDisplay.
        /// </summary>
        private enum HopColumnWidths
        {
            Hops = 4,
            Address = 40,
            DomainName = 41,
            Stats = 9,
            Divider = 2,
            LatencyChart = 20,
            /// <summary>
            /// Width of the right-aligned label column in the details, paths, issues and command
            /// sections, so their text lines up.
            /// </summary>
            Labels = 14
        }

        private enum StatusColumnWidths
        {
            Spinner = 4,
            Progress = 16,
        }

        /// <summary>
        /// Each value is the item index of that command on the command bar line, where item 0 is
        /// the "Commands" label. For example, q = 1 flashes "[q] Quit" and d = 5 flashes the bound
        /// DisableDns item.
        /// </summary>
        private enum Commands
        {
            q = 1,
            c = 2,
            s = 3,
            l = 4,
            d = 5
        }
        #endregion
        #region Constants
        private const string resultsLogFolder = "Logs";
        private const char bar = '=';
        private const string errorSectionLabel = "Issues";
        /// <summary>
        /// Formats latency with one decimal place and drops leading zeros before the point, so 0.25
        /// ms shows as ".3" and 12.04 ms as "12.0".
        /// </summary>
        private const string latencyFormat = "###0.0";
        #endregion
        #region Private Fields
        private readonly DisplayColor header = new DisplayColor(ConsoleColor.DarkGray, ConsoleColor.Black);
        /// <summary>
        /// Serialises DisplayHop, because hop updates arrive from probe events and shared fields
        /// such as maxLatency are read and written there.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly INetPathProbeEvents probeEvents;
        private readonly int timeOut;
        /// <summary>
        /// Collects the characters typed at the prompt until Enter submits them through
        /// ProcessCommand, which then replaces the builder.
        /// </summary>
        private StringBuilder command = new StringBuilder();
        private int destinationPort;
        /// <summary>
        /// TTL of the first endpoint reply in the current run; InitializeDisplay and Reset clear
        /// it.
        /// </summary>
        private int? endPointTtl;
        private int maxHops;
        /// <summary>
        /// Top of the latency bar scale. DisplayHop only raises it, up to the timeout, so bars of
        /// earlier hops are never rescaled downward during a run.
        /// </summary>
        private double maxLatency = 10.0;
        /// <summary>
        /// Loop condition for the spinner and keyboard threads; Dispose sets it to false so both
        /// threads leave their loops.
        /// </summary>
        private bool running;
        private int runNumber;
        private Thread spinnerThread;
        /// <summary>
        /// Counts hop replies shown in the current run and drives the progress percentage in
        /// UpdateProgress; capped at maxHops.
        /// </summary>
        private int totalHopsDisplayed;
        private int totalRuns;
        #endregion
        #region Constructor
        /// <summary>
        /// The static consoleDisplay is already built before this body runs, so its DisplayWidth
        /// can be used to size the buffer here.
        /// </summary>
        public TraceRouteDisplay(int timeOut, string unresolvedIpAddress, INetPathProbeEvents probeEvents)
        {
            // Store the initialization data.
            this.probeEvents = probeEvents;
            this.timeOut = timeOut;
            UnresolvedIpAddress = unresolvedIpAddress;

            // Set optimal presentation values.
            Console.CursorVisible = false;
            // The buffer is widened to at least the layout width (132) so that full lines do not
            // wrap. It is never narrowed.
            // Mono cannot size a terminal (NotSupportedException, NotImplementedException): the
            // terminal keeps its own size there.
            try
            {
                Console.BufferWidth = Math.Max(Console.BufferWidth, consoleDisplay.DisplayWidth);
                // Also sets the buffer height to 100 rows, keeping the wider width from the
                // previous line.
                Console.SetBufferSize(Math.Max(Console.BufferWidth, consoleDisplay.DisplayWidth), 100);
            }
            catch (SystemException e) when (e is NotSupportedException || e is NotImplementedException) { }
            // Starts from an empty screen so section lines are drawn onto a blank console.
            consoleDisplay.Clear();

            // We are running.
            running = true;

            // Setup to listen to events.
            InitializeProbeEventHandlers();
        }
        #endregion

        #region Public Events

        /// <summary>
        /// Carries the text typed at the prompt, prefixed with "-" by ProcessCommand so it reads
        /// like a command-line option.
        /// </summary>
        public class OptionsChangedEventArgs : EventArgs
        {
            public string Command { get; set; }

            public OptionsChangedEventArgs() { }
        }
        public delegate void OptionsChangedHandler(object traceRouteDisplay, OptionsChangedEventArgs changedOptions);

        /// <summary>
        /// Raised when the user submits a command at the prompt; with no subscriber, ProcessCommand
        /// returns and keeps the typed text.
        /// </summary>
        public event OptionsChangedHandler OptionsChanged;
        #endregion

        #region Private Static Fields
        /// <summary>
        /// Builds the whole screen layout once for all instances. Item entries are fixed text,
        /// while BoundItem entries are filled from same-named properties of the object passed to
        /// DisplayLines, DisplayLineAt or DisplayLineItem. The Hops section is the only one built
        /// with true for its second argument, and it takes one line per hop. The item order here
        /// fixes the indices used elsewhere: item 2 of the header and hop lines is the domain name
        /// column that 'd' shows or hides, and the command bar indices match the Commands enum.
        /// </summary>
        private static readonly ConsoleDisplay consoleDisplay = new ConsoleDisplay(132)
                                                                  .Section(nameof(Section.HopsHeader), false)
                                                                        .ForegroundColor(ConsoleColor.White)
                                                                        .BackgroundColor(ConsoleColor.DarkGray)
                                                                        .Line()
                                                                                .ItemDividers("|", foregroundColor: ConsoleColor.Black)
                                                                                .Item("Hop").Width((int)HopColumnWidths.Hops).AlignLeft()
                                                                                .Item("IP").Width((int)HopColumnWidths.Address).AlignLeft()
                                                                                .Item("Domain Name").Width((int)HopColumnWidths.DomainName).AlignLeft()
                                                                                .Item("PL (%)").Width((int)HopColumnWidths.Stats).AlignRight()
                                                                                .Item("Now (ms)").Width((int)HopColumnWidths.Stats).AlignRight()
                                                                                .Item("Avg (ms)").Width((int)HopColumnWidths.Stats).AlignRight()
                                                                                .Item(" min  Latency  max ").Width((int)HopColumnWidths.LatencyChart).AlignLeft()
                                                                  .Section(nameof(Section.Hops), true)
                                                                        .Line()
                                                                             .ItemDividers("|", ConsoleColor.DarkGray)
                                                                             .BoundItem("HopDisplay").Width((int)HopColumnWidths.Hops).AlignLeft()
                                                                             .BoundItem("Address").Width((int)HopColumnWidths.Address).AlignLeft()
                                                                             .BoundItem("DomainNameDisplay").Width((int)HopColumnWidths.DomainName).AlignLeft()
                                                                             .BoundItem("PacketLossDisplay").Width((int)HopColumnWidths.Stats).AlignRight().Format("##0.0", string.Empty)
                                                                             .BoundItem("CurrentLatency").Width((int)HopColumnWidths.Stats).AlignRight().Format(latencyFormat, string.Empty)
                                                                             .BoundItem("AvgLatencyDisplay").Width((int)HopColumnWidths.Stats).AlignRight().Format(latencyFormat, string.Empty)
                                                                             .BoundItem("LatencyBar").Width((int)HopColumnWidths.LatencyChart).AlignLeft()
                                                                   .Section(nameof(Section.Status), false)
                                                                        .ForegroundColor(ConsoleColor.White)
                                                                        .BackgroundColor(ConsoleColor.DarkGray)
                                                                        .Line()
                                                                             .ItemDividers("|", ConsoleColor.DarkGray)
                                                                             .BoundItem("Spinner").Padding(1).Width((int)StatusColumnWidths.Spinner)
                                                                             .BoundItem("Progress").Width((int)StatusColumnWidths.Progress).AlignLeft()
                                                                             .BoundItem("Message").FillWidth().AlignLeft()
                                                                             .BoundItem("Run").Width((int)HopColumnWidths.Address).AlignRight()
                                                                   .Section(nameof(Section.Details), false)
                                                                        .Line()
                                                                              .ItemDividers("|", ConsoleColor.DarkGray)
                                                                              .Item("Probe Type").Width((int)HopColumnWidths.Labels).AlignRight().ForegroundColor(ConsoleColor.Gray)
                                                                              .BoundItem("ProbeType").FillWidth().AlignLeft()
                                                                   .Section(nameof(Section.Paths), false)
                                                                        .Line()
                                                                              .ItemDividers("|", ConsoleColor.DarkGray)
                                                                              .Item("Paths").Width((int)HopColumnWidths.Labels).AlignRight().ForegroundColor(ConsoleColor.Gray)
                                                                              .BoundItem("Message").FillWidth().AlignLeft()
                                                                   .Section(nameof(Section.Error), false)
                                                                        .Line()
                                                                            .ItemDividers("|", ConsoleColor.DarkGray)
                                                                            .BoundItem("Label").Width((int)HopColumnWidths.Labels).AlignRight()
                                                                            .BoundItem("Message").FillWidth().AlignLeft().ForegroundColor(ConsoleColor.White)
                                                                   .Section(nameof(Section.Commands), false)
                                                                        .ForegroundColor(ConsoleColor.Black)
                                                                        .BackgroundColor(ConsoleColor.Gray)
                                                                        .Line()
                                                                            .ItemDividers("|", ConsoleColor.DarkGray)
                                                                            .Item("Commands").Width((int)HopColumnWidths.Labels).AlignLeft().ForegroundColor(ConsoleColor.White)
                                                                            .BackgroundColor(ConsoleColor.DarkGray)
                                                                            .Item("[q] Quit").Padding(1)
                                                                            .Item("[c] Copy").Padding(1)
                                                                            .Item("[s] Switch Probe Type").Padding(1)
                                                                            .BoundItem("EnableLogging").AlignLeft().Padding(1)
                                                                            .BoundItem("DisableDns").AlignLeft().Padding(1)
                                                                            .Item(null).FillWidth();
        #endregion
        #region Public Properties
        public string ResultLogFileName { get; set; }

        /// <summary>
        /// Set by the 'q' key; this class only sets it, and exiting is left to whoever reads it.
        /// </summary>
        public bool ShouldExit { get; set; }
        /// <summary>
        /// Set by the 's' key and never cleared here, so the reader is expected to reset it after
        /// acting on it.
        /// </summary>
        public bool SwitchPollingMethod { get; set; }

        public bool DisableDnsLookup { get; set; }

        public bool EnableLogging { get; set; }
        /// <summary>
        /// Current number of lines in the Hops section, which EndPointReached and
        /// SetTotalContentLines shorten to the endpoint TTL.
        /// </summary>
        public LineCount LastHop { get => consoleDisplay.Section(nameof(Section.Hops), false).LineCount; }

        public bool ProbingPaused { get; set; }

        public string ResolvedIpAddress { get; set; }

        public int RunNumber
        {
            get => runNumber;

            set
            {
                runNumber = value;
                // Because the hop data is in a background thread, the actual refresh needs to be delayed.
                totalHopsDisplayed = 0;
            }
        }

        public string UnresolvedIpAddress { get; set; }

        #endregion

        #region Initialization

        /// <summary>
        /// Each handler turns one probe event into a display update; the HopTimedOut and
        /// RunCompleted handlers are empty, so those events change nothing on screen.
        /// </summary>
        private void InitializeProbeEventHandlers()
        {
            probeEvents.EndPointResponded += ProbeEvents_EndPointResponded;
            probeEvents.HopTimedOut += ProbeEvents_HopTimedOut;
            probeEvents.HopUpdated += ProbeEvents_HopUpdated;
            probeEvents.PathsUpdated += ProbeEvents_PathsUpdated;
            probeEvents.ResolveIpAddressCompleted += ProbeEvents_ResolveIpAddressCompleted;
            probeEvents.ResolveIpAddressStarted += ProbeEvents_ResolveIpAddressStarted;
            probeEvents.RunCompleted += ProbeEvents_RunCompleted;
            probeEvents.RunStarted += ProbeEvents_RunStarted;
            probeEvents.UpdateStatus += ProbeEvents_UpdateStatus;
        }

        /// <summary>
        /// Starts the spinner at most once, because the spinnerThread null check makes later calls
        /// return at once. The thread redraws the first item of the status line every 80 ms. It
        /// walks an eight-character cycle, so a full turn takes about 640 ms.
        /// </summary>
        private void InitializeSpinner()
        {
            if (spinnerThread != null)
            {
                return;
            }

            int spinnerState = 0;
            string spinnerStates = @"|/-\|/-\";

            spinnerThread = new Thread(new ThreadStart(() =>
            {
                try
                {

                    // A background thread does not keep the process alive, so exit does not wait
                    // for the spinner.
                    Thread.CurrentThread.IsBackground = true;
                    while (running)
                    {
                        // While probing is paused the loop skips drawing and sleeping, so the
                        // spinner glyph stays frozen on the screen.
                        if (ProbingPaused)
                        {
                            continue;
                        }

                        // Do not want to hold up UI with the refresh lock, so display the line directly.
                        consoleDisplay.Section(nameof(Section.Status), false).DisplayLineItem(0, 0, new { Spinner = spinnerStates[spinnerState] });

                        // Increment sping but reset if needed.
                        spinnerState = spinnerState == spinnerStates.Length - 1 ? 0 : spinnerState + 1;

                        // Have a nap
                        Thread.Sleep(80);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the spinner thread after it is reported through
                    // ConsoleDisplay.Error; the rest of the display keeps running.
                    ConsoleDisplay.Error($"CapturePackets: {ex.Message}: {ex.StackTrace}");
                }
            }));
            spinnerThread.Start();
        }

        #endregion

        #region Display Management

        /// <summary>
        /// The labels show the action a key will take next. For example, with DisableDnsLookup
        /// false and EnableLogging true the bar reads "[d] Disable Dns" and "[l] Disable Logging".
        /// </summary>
        private void DisplayCommands()
        {
            consoleDisplay.Section(nameof(Section.Commands), false)
                .BackgroundColor(ConsoleColor.DarkGray)
                .ForegroundColor(ConsoleColor.White)
                .DisplayLines(new
                {
                    DisableDns = $"[d] {(!DisableDnsLookup ? "Disable" : "Enable")} Dns",
                    EnableLogging = $"[l] {(EnableLogging ? "Disable" : "Enable")} Logging"
                });
            // Hides the cursor again, since DisplayPrompt makes it visible while a command is
            // being typed.
            Console.CursorVisible = false;
        }
        #endregion

        #region Probing Event Handler Methods

        /// <summary>
        /// An endpoint reply shortens the hop list to that TTL through EndPointReached.
        /// </summary>
        private void ProbeEvents_EndPointResponded(object sender, HopEventArgs e) => EndPointReached(e.Ttl);
        private void ProbeEvents_HopTimedOut(object sender, HopEventArgs e)
        {
        }

        /// <summary>
        /// The endpoint TTL from the event is passed through so DisplayHop can trim the list and
        /// decide whether an endpoint hop may be drawn.
        /// </summary>
        private void ProbeEvents_HopUpdated(object sender, HopUpdatedEventArgs e)
            => DisplayHop(e.HopInfo, e.HopInfo.IsEndpoint, e.HopInfo.ScanType.ToString(), e.EndPointTtl);

        private void ProbeEvents_PathsUpdated(object sender, PathsUpdatedEventArgs e)
            => DisplayPaths($"Viewing path {e.CurrentPathsIndex} of {e.TotalPaths}");

        /// <summary>
        /// On failure the issue line names the IP version when it is IPv4 or IPv6, for example
        /// "Unable to resolve IPv6 host", and the status line asks for Enter without a run counter.
        /// ResolvedIpAddress is updated whether or not resolution failed.
        /// </summary>
        private void ProbeEvents_ResolveIpAddressCompleted(object sender, ResolveIpAddressEventArgs e)
        {
            if (e.Failed)
            {
                DisplayError($"Unable to resolve{(e.IpVersion == SW_Utilities.Enum.IpVersion.IPv4 ? " IPv4" : e.IpVersion == SW_Utilities.Enum.IpVersion.IPv6 ? " IPv6" : string.Empty)} {e.UnresolvedIpAddress}");
                DisplayStatus("Please press Enter to continue", hideRun: true);
            }
            ResolvedIpAddress = e.ResolvedIpAddress;
        }

        private void ProbeEvents_ResolveIpAddressStarted(object sender, ResolveIpAddressEventArgs e)
            => DisplayStatus($"Resolving address '{e.UnresolvedIpAddress}'");

        private void ProbeEvents_RunCompleted(object sender, RunEventArgs e)
        {
        }

        /// <summary>
        /// Going through the property setter also resets the progress counter for the new run.
        /// </summary>
        private void ProbeEvents_RunStarted(object sender, RunEventArgs e) => RunNumber = e.RunNumber;

        private void ProbeEvents_UpdateStatus(object sender, UpdateStatusEventArgs e)
        {
            // Routes status messages by type; any other StatusType value is ignored.
            switch (e.StatusType)
            {
                case Common.Enums.StatusType.Error:
                    DisplayError(e.Message);
                    break;
                case Common.Enums.StatusType.IssueDetected:
                    DisplayIssue(e.Message);
                    break;
                case Common.Enums.StatusType.Progress:
                    UpdateProgress(e.Message);
                    break;
                case Common.Enums.StatusType.ProbeAgent:
                    DisplayDetails(e.Message);
                    break;
            }
        }
        #endregion

        #region Actions

        /// <summary>
        /// Called from InitializeDisplay on every run. Only run 1 starts the keyboard thread, so
        /// later runs do not start another one.
        /// </summary>
        private void DisplayInputSection()
        {
            // Start the monitoring of the keyboard, but only for the first run.
            if (runNumber == 1)
            {
                MonitorKeyboard();
            }
            // Do not overwrite user prompt.
            if (!consoleDisplay.KeyboardInputActive)
            {
                // While the prompt is active the command bar holds the typed input, so redrawing
                // the labels there is skipped.
                DisplayCommands();
            }
        }

        /// <summary>
        /// The leading space keeps the text off the divider after the "Probe Type" label.
        /// </summary>
        public void DisplayDetails(string probeType)
            => consoleDisplay.Section(nameof(Section.Details), false).DisplayLines(new { ProbeType = $" {probeType}" });
        /// <summary>
        /// Issues of type Error get a dark red label, while DisplayIssue uses dark magenta for the
        /// same line.
        /// </summary>
        public void DisplayError(string message)
            => DisplayError(message, new ConsoleDisplayColors(errorSectionLabel, ConsoleColor.White, ConsoleColor.DarkRed));

        /// <summary>
        /// Turns one hop result into a row of the Hops section. Failed hops are dropped. An
        /// endpoint hop is drawn only when the caller also passes the endpoint TTL.
        /// </summary>
        public void DisplayHop(ITraceRouteHop traceRouteHop, bool isLastHop = false, string probeType = "", int? endPointTtlValue = null)
        {
            lock (lockObject)
            {
                TraceRouteHopDisplay thisHop = new TraceRouteHopDisplay(traceRouteHop);
                if (thisHop.Status == Common.Enums.TraceStatus.Error)
                {
                    return;
                }
                // A hop flagged as endpoint but arriving without an endpoint TTL is not drawn.
                if (!endPointTtlValue.HasValue && thisHop.IsEndpoint)
                    return;

                // Trims the hop list before drawing, so rows past the endpoint from a longer
                // earlier path are removed.
                if (endPointTtlValue.HasValue)
                    EndPointReached(endPointTtlValue.Value);
                // Keeps the scale between its current value and the timeout. For example, with
                // maxLatency 10, timeOut 1000 and a smoothed average of 35 the scale becomes 35.
                // An average of 2000 gives 1000, and an average of 4 leaves it at 10.
                maxLatency = Math.Min(Math.Max(maxLatency, thisHop.AvgLatencySmoothed), timeOut);

                object domainNameDisplay = thisHop.GetDomainNameDisplay(UnresolvedIpAddress, destinationPort, DisableDnsLookup);

                // Prevent the FQDN to IP translation from bleeding into display
                if (domainNameDisplay.ToString().Contains(":"))
                {
                    if (!IPAddress.TryParse(domainNameDisplay.ToString().Split(':')[0], out _))
                        thisHop.DomainNameDisplay = domainNameDisplay;
                }
                else
                {
                    thisHop.DomainNameDisplay = domainNameDisplay;
                }

                // Draws the hop's latency with '=' characters across the 20-character chart
                // column, scaled against the current maxLatency.
                thisHop.LatencyBar = thisHop.GetHopBar(bar, maxLatency, (int)HopColumnWidths.LatencyChart);

                // The hop of TTL n is the section's line n - 1, which is screen row n below the
                // header, so a hop is always drawn on the same line in every run.
                consoleDisplay.Section(nameof(Section.Hops), false).DisplayLineAt(0, thisHop.Ttl - 1, thisHop, isLastHop, thisHop.GetHopBackgroundColor());
                // Each drawn hop advances the progress percentage by one hop.
                UpdateProgress($"Received reply for hop {thisHop.Ttl}");
            }
        }
        public void DisplayIssue(string message)
        {
            DisplayError(message,
                new ConsoleDisplayColors(errorSectionLabel, ConsoleColor.White, ConsoleColor.DarkMagenta));
        }
        /// <summary>
        /// The leading space in the message keeps it off the divider after the "Paths" label.
        /// </summary>
        public void DisplayPaths(string message) => consoleDisplay.Section(nameof(Section.Paths), false).DisplayLines(new { Message = $" { message}" });

        /// <summary>
        /// The run number argument wins over the field. If it is null the field plus one is shown,
        /// because ?? binds looser than +. For example, runNumber null with the field at 2 and
        /// totalRuns 5 gives "Run 3  of 5". A negative totalRuns leaves out the " of" part, and
        /// hideRun blanks the run text entirely.
        /// </summary>
        public void DisplayStatus(string message, string progress = null, int? runNumber = null, bool hideRun = false)
            => consoleDisplay.Section(nameof(Section.Status), false).DisplayLines(new
            {
                Run = hideRun ? string.Empty :
                    $"Run { runNumber ?? this.runNumber + 1} {(totalRuns > -1 ? $" of {totalRuns}" : string.Empty)}",
                Padding = string.Empty,
                Progress = progress,
                Message = $" {message}"
            });

        /// <summary>
        /// Keeps only the first endpoint TTL of a run. The hop list is shortened only when it
        /// currently holds more lines than ttl. For example, 12 lines and an endpoint at TTL 8
        /// refresh the section down to 8 lines; 6 lines and TTL 8 change nothing.
        /// </summary>
        public void EndPointReached(int ttl)
        {
            if (!endPointTtl.HasValue)
                endPointTtl = ttl;
            LineCount thisLineCount = new LineCount(ttl);
            if (consoleDisplay.Section(nameof(Section.Hops), false).LineCount > thisLineCount)
                SetTotalContentLines(thisLineCount);
        }

        /// <summary>
        /// Resets the per-run state and redraws the column header each run. The first run also sets
        /// up the screen and the background threads.
        /// </summary>
        public void InitializeDisplay(int runNumber, int totalRuns, string targetIp, int destinationPort, int maxHops)
        {
            try
            {
                this.maxHops = maxHops;
                totalHopsDisplayed = 0;
                this.destinationPort = destinationPort;
                this.totalRuns = totalRuns;
                // Set through the property, which also zeroes totalHopsDisplayed for the new run.
                RunNumber = runNumber;
                endPointTtl = null;

                // Only NotSupportedException is caught here, unlike the constructor; any other
                // exception from the whole method is reported by the outer catch.
                try { Console.BufferWidth = Math.Max(Console.BufferWidth, consoleDisplay.DisplayWidth); } catch (NotSupportedException) { }

                consoleDisplay.Section(nameof(Section.HopsHeader), false).DisplayLines();

                // Run 1 clears the screen, starts the spinner and fills the details, status, paths
                // and issues lines with placeholders so every section has a line to update.
                if (RunNumber == 1)
                {
                    consoleDisplay.Clear();

                    InitializeSpinner();
                    DisplayDetails(string.Empty);
                    // RunNumber is passed explicitly, so the status reads "Run 1" rather than the
                    // field plus one.
                    DisplayStatus($"Tracing to {targetIp}...", string.Empty, RunNumber);
                    DisplayPaths(" ");
                    DisplayError(string.Empty);
                }
                DisplayInputSection();
            }
            catch (Exception exception)
            {
                // Setup failures are reported on the console and not passed to the caller.
                ConsoleDisplay.Error(exception);
            }
        }

        /// <summary>
        /// Inserts at index 0 in two steps. First the column header goes in if the first line is
        /// not already one, then the timestamps go in at 0 and the configuration at 1. The final
        /// order is timestamps, configuration, column header, then the screen lines. The method
        /// reads results[0], so the list must not be empty.
        /// </summary>
        private void AppendExtraInformation(List<string> results)
        {
            if (!results[0].StartsWith("Hop|IP"))
                results.Insert(0, $"Hop|IP                                     |Domain Name                             |  PL (%)|Now (ms)|Avg (ms)| min  Latency  max |   ");

            // The start time comes from Program, and the finish time is the moment the log is
            // written.
            var scanStart = Program.ProbingStartTime;
            var scanFinish = DateTime.Now;

            results.Insert(0, $"Scan started on: {scanStart}, finished on: {scanFinish}");
            results.Insert(1, $"Used configuration: {Program.InputParameters}");
        }

        private void RemoveUnnecessaryLogLines(List<string> results)
        {
            // Drops null entries and the command bar, which starts with its "Commands" label.
            results.RemoveAll(x => x == null || x.StartsWith("Commands"));
        }

        /// <summary>
        /// Writes only when logging is enabled, appending the current screen lines to
        /// ResultLogFileName in a "Logs" folder under the application base directory, which is
        /// created if it does not exist. Because 'l' toggles first and dumps second, switching
        /// logging on writes a snapshot and switching it off writes nothing.
        /// </summary>
        public void DumpLog()
        {
            if (EnableLogging)
            {
                var results = consoleDisplay.GetLineBuffer().ToList();

                RemoveUnnecessaryLogLines(results);

                AppendExtraInformation(results);

                // The trailing null is written as an empty line, which separates this dump from
                // the next one appended to the same file.
                results.Add(null);

                var traceDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resultsLogFolder);
                if (!Directory.Exists(traceDirectory))
                    Directory.CreateDirectory(traceDirectory);
                File.AppendAllLines(Path.Combine(traceDirectory, ResultLogFileName), results);
            }
        }

        #endregion
        /// <summary>
        /// An empty message or a null label falls back to the plain "Issues" text. So
        /// DisplayError(string.Empty) blanks the line and drops any coloured label left by a
        /// previous issue.
        /// </summary>
        public void DisplayError(string message, object label)
        {
            // cleanup from previous failure
            object displayLabel = string.IsNullOrEmpty(message) || label == null ? errorSectionLabel : label;
            consoleDisplay.Section(nameof(Section.Error), false).DisplayLines(new { Label = displayLabel, Message = message });
        }
        /// <summary>
        /// Redraws every section below the hop list under the display's UpdateLock, so the redraw
        /// does not interleave with other locked redraws.
        /// </summary>
        public void RefreshFooter()
        {
            lock (consoleDisplay.UpdateLock)
            {
                consoleDisplay.Section(nameof(Section.Details), false).Refresh();
                consoleDisplay.Section(nameof(Section.Status), false).Refresh();
                consoleDisplay.Section(nameof(Section.Paths), false).Refresh();
                consoleDisplay.Section(nameof(Section.Error), false).Refresh();
                consoleDisplay.Section(nameof(Section.Commands), false).Refresh();
            }
        }
        private bool disposedValue;
        /// <summary>
        /// The disposedValue check makes repeated calls do nothing. Clearing running lets the
        /// spinner and keyboard loops finish their current pass and exit.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Any managed objects to be disposed of.
                }
                // Allow the worker threads to terminate.
                running = false;
                disposedValue = true;
            }
        }

        /// <summary>
        /// Stops the worker loops first, then returns the console to the settings ConsoleDisplay
        /// keeps.
        /// </summary>
        public void Close()
        {
            Dispose();
            ConsoleDisplay.RestoreSettings();
        }

        public void Dispose() => Dispose(disposing: true);

        #region Refresh Methods
        /// <summary>
        /// Redraws the hop rows under the same UpdateLock that RefreshFooter uses.
        /// </summary>
        public void RefreshHops()
        {
            lock (consoleDisplay.UpdateLock)
            {
                consoleDisplay.Section(nameof(Section.Hops), false).Refresh();
            }
        }
        /// <summary>
        /// Clears the per-run counters without touching the screen. maxLatency goes to 0 here
        /// rather than the initial 10, so the next hop's average sets the bar scale.
        /// </summary>
        public void Reset()
        {
            endPointTtl = null;
            runNumber = 0;
            maxLatency = 0;
            totalHopsDisplayed = 0;
        }

        /// <summary>
        /// A null count or one equal to the current line count does nothing. Otherwise the Hops
        /// section is refreshed with the new count, which trims or extends the rows.
        /// </summary>
        public void SetTotalContentLines(LineCount totalLineCount = null)
        {
            if (totalLineCount == null)
                return;
            var currentTotal = consoleDisplay.Section(nameof(Section.Hops), false).LineCount;
            if (totalLineCount == currentTotal)
                return;
            consoleDisplay.Section(nameof(Section.Hops), false).Refresh(totalLineCount);
        }
        /// <summary>
        /// Percentage of the maximum hop count whose replies have been shown. For example, with
        /// maxHops 30, the 15th reply gives "50%" and any reply past 30 stays at "100%". The footer
        /// is then redrawn so the new status shows straight away.
        /// </summary>
        public void UpdateProgress(string message)
        {
            totalHopsDisplayed++;
            totalHopsDisplayed = Math.Min(totalHopsDisplayed, maxHops);
            double progress = 100 * (double)totalHopsDisplayed / maxHops;
            string displayMessage = $"{progress:##0}%";
            DisplayStatus(message, displayMessage);
            RefreshFooter();
        }
        #endregion
        /// <summary>
        /// Flashes the "[q] Quit" item before wiping the screen.
        /// </summary>
        internal void Clear()
        {
            consoleDisplay.Section(nameof(Section.Commands), false).FlashLineItem(0, (int)Commands.q);
            consoleDisplay.Clear();
        }
        /// <summary>
        /// Resumes probing and flashes item 1 of the issues line, which is its message.
        /// </summary>
        internal void ExecutePathChange()
        {
            ProbingPaused = false;
            consoleDisplay.Section(nameof(Section.Error), false).FlashLineItem(0, 1);
        }

        /// <summary>
        /// Turns the command bar into a white input line with a "&gt;" prompt and places the cursor
        /// there. KeyboardInputActive is false while the line is drawn and is set back to true
        /// after a 10 ms pause.
        /// </summary>
        private void DisplayPrompt()
        {
            consoleDisplay.KeyboardInputActive = false;
            consoleDisplay.Section(nameof(Section.Commands), false)
                .BackgroundColor(ConsoleColor.White)
                .ForegroundColor(ConsoleColor.Black)
                .DisplayLines(new { Prompt = ">" })
                .SetFocus(0, 0, 1);
            Console.CursorVisible = true;
            Thread.Sleep(10);
            consoleDisplay.KeyboardInputActive = true;
        }

        /// <summary>
        /// '-' opens the prompt when no input is active, and Enter submits the typed text when it
        /// is. Any other key is appended to the command buffer, whether or not the prompt is open.
        /// </summary>
        private void EnterOrNotOemMinusPressed(ConsoleKeyInfo keyInfo)
        {
            if ((consoleDisplay.KeyboardInputActive && keyInfo.Key == ConsoleKey.Enter) ||
                                                        (!consoleDisplay.KeyboardInputActive && keyInfo.Key == ConsoleKey.OemMinus))
            {
                // The flag is flipped before acting, so the branch below runs the action matching
                // the new state.
                consoleDisplay.KeyboardInputActive = !consoleDisplay.KeyboardInputActive;
                if (consoleDisplay.KeyboardInputActive)
                {
                    DisplayPrompt();
                }
                else
                {
                    ProcessCommand();
                    DisplayCommands();
                }
            }
            else
            {
                command.Append(keyInfo.KeyChar.ToString());
            }
        }

        #region Keyboard Monitor
        /// <summary>
        /// Polls the keyboard about every 500 ms until running turns false. Unlike the spinner,
        /// this thread is left in the foreground. It is created once, from DisplayInputSection on
        /// run 1.
        /// </summary>
        private void MonitorKeyboard()
        {
            var keyboardMonitor = new Thread(new ThreadStart(() =>
            {
                try
                {
                    while (running) { WhenKeyAvailable(); }
                }
                catch (Exception exception)
                {
                    ConsoleDisplay.Error(exception);
                }
            }))
            {
                ApartmentState = ApartmentState.STA // To get clipboard access
            };
            keyboardMonitor.Start();
        }

        private void ProcessCommand()
        {
            // Empty input raises nothing. For example, typing "n5" and pressing Enter raises
            // OptionsChanged with "-n5" and then starts a fresh buffer.
            if (command.Length == 0) return;

            if (OptionsChanged == null) return;
            OptionsChanged(this, new OptionsChangedEventArgs { Command = "-" + command });
            command = new StringBuilder();
        }

        /// <summary>
        /// Handles single-key shortcuts and returns true when the key is used up; false sends the
        /// key on to the prompt handling. Matching is on the exact character, so upper-case letters
        /// are not shortcuts.
        /// </summary>
        private bool ProcessKey(ConsoleKeyInfo key)
        {
            switch (key.KeyChar)
            {
                case '\n': // Enter key in a terminal under Mono
                case '\r': // Enter key
                    // Enter switches the target address only while probing is paused; otherwise it
                    // falls through to the prompt handling, where it submits a typed command.
                    if (ProbingPaused)
                    {
                        Program.SwitchIpAddress();
                        return true;
                    }
                    break;

                case 'c':
                    // Copies the visible screen lines, joined with CRLF, to the clipboard; this
                    // needs the STA apartment set on the keyboard thread.
                    string[] lines = consoleDisplay.GetScreenLines();
                    string buffer = string.Join("\r\n", lines);
                    System.Windows.Forms.Clipboard.SetText(buffer);
                    consoleDisplay.Section(nameof(Section.Commands), false).FlashLineItem(0, (int)Commands.c);
                    return true;

                case 'd':
                    DisableDnsLookup = !DisableDnsLookup;
                    // Item 2 of the header and hop lines is the domain name column, so toggling
                    // DNS shows or hides it in both. The screen is then cleared so the whole
                    // layout redraws at the new widths.
                    consoleDisplay.Section(nameof(Section.HopsHeader), false).ShowHideItem(0, 2).DisplayLines();
                    consoleDisplay.Section(nameof(Section.Hops), false).ShowHideItem(0, 2);
                    consoleDisplay.Section(nameof(Section.Commands), false).FlashLineItem(0, (int)Commands.d);
                    consoleDisplay.Clear();
                    return true;

                case 'q':
                    ShouldExit = true;
                    return true;

                case 'l':
                    EnableLogging = !EnableLogging;
                    // Called after the toggle, so a snapshot is written only when logging has just
                    // been turned on.
                    DumpLog();
                    consoleDisplay.Section(nameof(Section.Commands), false).FlashLineItem(0, (int)Commands.l);
                    return true;

                case 's':
                    SwitchPollingMethod = true;
                    consoleDisplay.Section(nameof(Section.Commands), false).FlashLineItem(0, (int)Commands.s);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Drains every waiting key in one pass without echoing it, then sleeps 500 ms. Keys typed
        /// during the sleep are handled in the next pass.
        /// </summary>
        private void WhenKeyAvailable()
        {
            while (Console.KeyAvailable)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);
                if (ProcessKey(key)) continue;

                EnterOrNotOemMinusPressed(key);
            }
            Thread.Sleep(500);

        }
        #endregion
    }
}
