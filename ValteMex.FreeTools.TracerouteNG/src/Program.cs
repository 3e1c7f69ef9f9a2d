/*
 * Runs the interactive traceroute console. Main first handles the EULA, opens an opt-in dialog and
 * exits when started with "1" or "2", checks that a real console is attached, and sizes the
 * window. It then loops: it parses a typed command, probes through TraceRouteRunner and
 * TraceRouteDisplay, and waits for the next line. Run repeats ProbingIsPaused once per run until
 * the run limit or an exit. That method handles pausing, path changes and scan-type switches and
 * paces runs to about one second. All of this shares static state: the current options, runner,
 * display, run counter and the paused and clear-console flags.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using CommandLine;
using ValteMex.FreeTools.Common.EulaForm;
using ValteMex.FreeTools.Common.EulaForm.OptIn;
using ValteMex.FreeTools.Common.EulaForm.View;
using ValteMex.FreeTools.TracerouteNG.DataComponents;
using ValteMex.FreeTools.TracerouteNG.DisplayComponents;
using ValteMex.FreeTools.TracerouteNG.Dependencies;
using ValteMex.FreeTools.TracerouteNG.Models;
using ValteMex.Orion.NetPath.Logging;
using ValteMex.Npcap.Net;
using Enum = ValteMex.NetPath.Client.Utility.Enum;

namespace ValteMex.FreeTools.TracerouteNG
{
    public class Options
    {
        [Option("only-ask", Required = false, HelpText = "Only ask for EULA/Opt-In")]
        public bool OnlyAsk { get; set; }
    }
    
    public static class Program 
    {
        /// <summary>
        /// Target window width in columns. Under Mono the window must already be at least this wide
        /// and 40 rows high.
        /// </summary>
        private static readonly int consoleWidth = 135;
        private static readonly Log Logger = new Log();
        private const string AppName = "TraceNG";
        /// <summary>
        /// With MF_BYCOMMAND, DeleteMenu takes its position argument as a command ID, as SC_SIZE is
        /// used below.
        /// </summary>
        private const int MF_BYCOMMAND = 0;
        private const int SC_MAXIMIZE = 61488;
        private const int SC_MINIMIZE = 61472;
        private const int SC_SIZE = 61440;
        /// <summary>
        /// One-based number of the run about to start. Run and RestartPolling set it back to 1, and
        /// Run's loop compares it with MaxRuns.
        /// </summary>
        private static int currentRun = 1;
        private static TraceRouteDisplay display;
        private static CommandOptions options;
        /// <summary>
        /// Set when probing pauses for a path change. When the display is no longer paused,
        /// ProbingIsPaused sees this flag and restarts polling from run 1.
        /// </summary>
        private static bool paused;
        private static string resultsLogFileName;
        private static TraceRouteRunner traceRouteRunner;
        /// <summary>
        /// Set after a failure. The next loop pass clears the screen and shows help instead of the
        /// typed command.
        /// </summary>
        private static bool clearConsole;
        private static readonly Stopwatch updateTimer = new Stopwatch();
        /// <summary>
        /// Target length of a run in milliseconds. ProbingIsPaused sleeps for what is left after
        /// updateTimer.
        /// </summary>
        private static readonly long displayUpdateSpeed = 1000;
        /// <summary>
        /// Its ShouldShowOptInDialog flag decides whether the "1"/"2" start-up modes open a dialog
        /// at all.
        /// </summary>
        private static IOptInManager optInManager = new OptInManager(new OptInRegistry());
        public static DateTime ProbingStartTime { get; private set; }
        public static string InputParameters { get; private set; }
        public static Object mbox { get; private set; }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        public static extern int DeleteMenu(IntPtr hMenu, int nPosition, int wFlags);

        [STAThread]
        private static void Main(string[] args)
        {
            Console.Title = "traceNG";
            bool isEmailReq = false;

            // Runs before every other step, so declining the EULA ends the process before any mode
            // is handled.
            HandleEULA();

            // Direct calls to Program application get the parametrized option
            if (args.Length > 0)
            {
                if (args[0] == "1")
                {
                    isEmailReq = true;
                    if (optInManager.ShouldShowOptInDialog)
                    {
                        ShowOptInIfNeeded(isEmailReq);
                    }
                }
                else if (args[0] == "2")
                {
                    isEmailReq = false;
                    if (optInManager.ShouldShowOptInDialog)
                    {
                        ShowOptInIfNeeded(isEmailReq);
                    }
                }
                else
                {
                    Console.WriteLine("Invalid argument. Exiting.");
                    return;
                }
                Environment.Exit(0);
            }
            else
            {
                // With args empty, the first loop pass parses "-h", so an interactive session
                // opens on the help screen.
                args = new string[] { }; // Passed user arguments are not valid for TraceNG application, wipe it up
                Logger.Info("Gain GUI visibility and multipath troubleshooting capabilities with NetPath: https://www.netpath-vendor.example/topics/netpath");
            }
            if (Console.LargestWindowWidth == 0 && Console.LargestWindowHeight == 0)
            {
                // When redirecting STDOUT output to a file, the application can't get access to the Console object, so LargestWindowWidth and LargestWindowHeight are equal to zero
                Console.WriteLine("It is not possible to use our application with SDTOUT");
                return;
            }
            
            // A failed dependency check ends the process with code 0.
            if (!DependenciesChecker.CheckAndInstallDependencies())
                Environment.Exit(0);
          
            Initializer.Initialize();
            
            try
            {
                Console.WindowWidth = consoleWidth;
                Console.WindowHeight = 40;
            }
            catch (ArgumentOutOfRangeException)
            {
                // The window cannot be set to 135x40, for example on a smaller screen, so the
                // process exits.
                Environment.Exit(0);
            }
            // Mono cannot size a terminal: there the terminal must already hold 135x40 cells.
            catch (NotSupportedException)
            {
                if (Console.WindowWidth < consoleWidth || Console.WindowHeight < 40)
                    Environment.Exit(0);
            }
         
            // Removes the Size entry from the console window's system menu.
            DeleteMenu(GetSystemMenu(GetConsoleWindow(), false), SC_SIZE, MF_BYCOMMAND);
            // A 300-line buffer keeps scroll-back; platforms that cannot set it keep their own.
            try { Console.BufferHeight = 300; } catch (NotSupportedException) { }
            while (true)
            {
                // The log name uses a 24-hour clock, so runs on one date get names of their own.
                resultsLogFileName = "Tracing results " + $"{DateTime.Now:HH-mm-ss dd.MM.yyyy}" + ".log";

                // Colours are restored after every pass, but noCursorReset keeps the cursor where
                // the output ended.
                using (new ConsoleState(noCursorReset: true))
                {
                    // Width is reapplied each pass.
                    try { Console.WindowWidth = consoleWidth; } catch (NotSupportedException) { }

                    try
                    {
                        if (clearConsole)
                        {
                            Console.Clear();
                            clearConsole = false;
                            args = new [] {"--help"};
                        }

                        // Unsubscribed first, so each prompt iteration leaves one handler.
                        Console.CancelKeyPress -= Console_CancelKeyPress;
                        Console.CancelKeyPress += Console_CancelKeyPress;
                        options = new CommandOptions();
                      
                        // A typed line arrives as one element and is split on spaces. For example,
                        // "-m 20 host" becomes "-m", "20", "host".
                        if (args.Length == 1 && args[0].Contains(" "))
                            args = args[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // "TEST [file]" runs the batch and then returns from Main, which ends the
                        // program.
                        if (HandleTestsRequest(args))
                            return;
                        // "/?" becomes empty arguments and so shows help.
                        if (args.Length == 1 && args[0].Equals("/?", StringComparison.InvariantCultureIgnoreCase))
                            args = new string[] { };

                        InputParameters = string.Join(" ", args);

                        // "q" closes the display left by the last command before exiting.
                        if (args.Length == 1 && args[0].Equals("q", StringComparison.InvariantCultureIgnoreCase))
                        {
                            display?.Clear();
                            display?.Close();
                            Environment.Exit(0);
                        }

                        // Empty input is parsed as "-h", so help is printed. Run is reached only
                        // when parsing succeeds and help was not requested.
                        if (Parser.Default.ParseArguments(args.Length == 0 ? new[] { "-h" } : args,
                            options))
                            Run(options);
                    }
                    catch (Exception e)
                    {
                        // A failing pass is reported and the loop goes on to the next prompt.
                        ConsoleDisplay.Error(e);
                    }
                }

                // Blocks for the next command. The whole line becomes a single argument, which is
                // split further on the next pass; the end of input quits.
                args = new[] {Console.ReadLine() ?? "q"};
                // Keeps InputParameters equal to the latest typed line.
                InputParameters = string.Join(" ", args);
            }
        }

        /// <summary>
        /// Freezes the display on smoothed data and sets the paused flag, so probing restarts from
        /// run 1 once the display is no longer paused.
        /// </summary>
        private static void PauseForPathChange(this ITraceRouteDisplay traceRouteDisplay)
        {
            traceRouteDisplay.ProbingPaused = true;
            traceRouteRunner.DisplaySmoothedData();
            traceRouteDisplay.RefreshFooter();
            paused = true;
        }

        /// <summary>
        /// Performs at most one run per call and returns true when Run should stop. While the
        /// display is paused, no trace runs and currentRun is not increased, so paused passes don't
        /// count towards MaxRuns.
        /// </summary>
        private static bool ProbingIsPaused(CommandOptions commandOptions)
        {
            if (!display.ProbingPaused)
            {
                if (paused)
                    RestartPolling();
                // Uses the smaller of the two hop limits. For example, if the runner reports 12
                // and the option is 30, 12 rows are drawn.
                var maxHops = traceRouteRunner.MaxHops >= commandOptions.MaxHops
                    ? commandOptions.MaxHops
                    : traceRouteRunner.MaxHops;
                display.InitializeDisplay(currentRun, commandOptions.MaxRuns, commandOptions.Destination,
                    commandOptions.PortNumber, maxHops);

                // Blocks until the run completes, so runs never overlap.
                traceRouteRunner.TraceAsync(commandOptions).Wait();
                // Only runs with endpoint loss, a path change or no endpoint response are logged.
                if (traceRouteRunner.EndPointPacketLoss > 0 || traceRouteRunner.PathChanged || !traceRouteRunner.EndpointResponded)
                    Logger.Info($"{commandOptions.Destination}:{commandOptions.PortNumber} Run {traceRouteRunner.RunNumber}: Probe:{traceRouteRunner.ProbeType} Ttl:{traceRouteRunner.EndPointTtl} Responses:{traceRouteRunner.EndPointResponses} PL:{traceRouteRunner.EndPointPacketLoss} PathChanged:{traceRouteRunner.PathChanged} Responded:{traceRouteRunner.EndpointResponded}");
                // HandlePathChanged returns false on every path that returns; Terminate leaves
                // through ClearAndQuit.
                if (traceRouteRunner.PathChanged && HandlePathChanged(commandOptions, display))
                    return true;
                currentRun++;
            }

            // Exit and scan-switch requests from the display are checked even while paused.
            if (display.ShouldExit)
                return true;
            if (display.SwitchPollingMethod)
                SwitchPollingMethod(commandOptions);
            // Pads each pass to about one second and never sleeps less than 10 ms. A 300 ms run
            // sleeps 700 ms; a 1200 ms run gives -200, so it sleeps 10 ms.
            Thread.Sleep(Math.Max(10, Convert.ToInt32(displayUpdateSpeed - updateTimer.ElapsedMilliseconds)));
            return false;
        }

        private static void RestartPolling()
        {
            display.Reset();
            traceRouteRunner.Reset();
            currentRun = 1;
            paused = false;
        }

        /// <summary>
        /// Creates a new runner and display for each command, then loops until the run limit or an
        /// exit request. In the finally block, an exit request clears the screen and quits. Any
        /// other ending stops the runner, disposes the display and returns to the prompt.
        /// </summary>
        private static void Run(CommandOptions commandOptions)
        {
            var exitAndClear = false;
            try
            {
                ProbingStartTime = DateTime.Now;
                currentRun = 1;

                traceRouteRunner = new TraceRouteRunner(commandOptions);

                display = new TraceRouteDisplay(commandOptions.WaitTime, commandOptions.Destination, traceRouteRunner)
                {
                    DisableDnsLookup = commandOptions.DisableDnsLookup,
                    EnableLogging = commandOptions.Logging,
                    ResultLogFileName = resultsLogFileName
                };

                display.OptionsChanged += Display_OptionsChanged;
                // An unresolvable target flags the console for clearing; finally still runs
                // StopProcess.
                if (!traceRouteRunner.SetTargetAddress(commandOptions.Destination))
                {
                    clearConsole = true;
                    return;
                }

                // MaxRuns -1 means continuous probing. With MaxRuns 5, runs 1 to 5 execute and the
                // loop ends when currentRun reaches 6.
                while (commandOptions.MaxRuns == -1 || !(currentRun > commandOptions.MaxRuns))
                {
                    updateTimer.Restart();

                    if (ProbingIsPaused(commandOptions))
                    {
                        exitAndClear = true;
                        break;
                    }

                    // After the first run completes, the display's log is written.
                    if (currentRun == 2)
                        display.DumpLog();
                }
            }
            catch (Exception e)
            {
                WriteExceptionOnTheScreen(
                    $"{e.Message}. Details are in the log file, which is located in the ProgramData folder. Press any key to continue");
                ConsoleDisplay.Error(e);
                // Makes the next prompt pass clear the screen and show help.
                clearConsole = true;
            }
            finally
            {
                if (exitAndClear)
                    ClearAndQuit();
                else
                    StopProcess();
            }
        }

        private static void WriteExceptionOnTheScreen(string value)
        {
            // Padding to one column short of the width overwrites old text on the line without
            // wrapping.
            Console.WriteLine(value.PadRight(Console.WindowWidth - 1));
        }

        /// <summary>
        /// The cancel is not stopped: the cursor is shown again and the process exits with code 0.
        /// </summary>
        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.CursorVisible = true;
            Environment.Exit(0);
        }

        /// <summary>
        /// Stops the runner and waits for it, then disposes the display. Any failure is swallowed
        /// so control returns to the prompt.
        /// </summary>
        private static void StopProcess()
        {
            try
            {
                traceRouteRunner?.StopAsync().Wait();
                display?.Dispose();
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Exceptions anywhere in the sequence are swallowed, which also skips the exit call.
        /// </summary>
        private static void ClearAndQuit()
        {
            try
            {
                traceRouteRunner?.StopAsync().Wait();
                display?.Clear();
                display?.Close();
                Environment.Exit(0);
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Parses the display's command text as a single argument into a new options object and
        /// returns when parsing fails.
        /// </summary>
        private static void Display_OptionsChanged(object traceRouteDisplay,
            TraceRouteDisplay.OptionsChangedEventArgs changedOptions)
        {
            var commandOptions = new CommandOptions();
            if (!Parser.Default.ParseArguments(new[] { changedOptions.Command }, commandOptions))
                return;
        }

        /// <summary>
        ///     Runs a batch of predefined probes and dumps results to log file.
        /// </summary>
        private static void RunTests(string filePath = "")
        {
            try
            {
                var endpointIndex = 1;
                var endpoints = File.ReadAllLines(string.IsNullOrEmpty(filePath) ? @".\Tests\Top500FailuresWhereNetapthOK.txt" : filePath);
                var commandOptions = new CommandOptions
                {
                    PortNumber = 80,
                    MaxRuns = 5,
                    WaitTime = 500,
                    ScanType = Enum.ScanType.Icmp,
                    MaxHops = 30,
                    Logging = false,
                    PathChangeAction = Enum.PathChangeAction.Warn,
                    DisableDnsLookup = false
                };
                foreach (var ep in endpoints)
                {
                    var arr = ep.Split('\t');
                    var endpoint = ep;
                    if (arr.Length > 1)
                    {
                        endpoint = arr[0];
                        commandOptions.WaitTime = int.Parse(arr[1]);
                    }

                    commandOptions.Destination = $"www.{endpoint}";
                    Logger.Info($"{endpointIndex}\t{endpoint} ================================================================");
                    commandOptions.ScanType = Enum.ScanType.Tcp;
                    Run(commandOptions);
                    endpointIndex++;
                }
            }
            catch (Exception e)
            {
                ConsoleDisplay.Error(e);
            }
        }

        /// <summary>
        /// Advances the scan type on the static options and wraps to TCP after ICMP. It then
        /// applies the type to the runner, resets its TTL estimate and restarts counting from run
        /// 1.
        /// </summary>
        private static void SwitchPollingMethod(CommandOptions commandOptions)
        {
            display.SwitchPollingMethod = false;
            options.ScanType++;
            if (options.ScanType > Enum.ScanType.Icmp)
                options.ScanType = Enum.ScanType.Tcp;
            traceRouteRunner.SetScanType(options.ScanType, options.PortNumber, options.Destination);
            traceRouteRunner.ResetEstimatedTtl(commandOptions);
            RestartPolling();
        }

        /// <summary>
        /// Applies the path change on the display. Only when the runner reports a new destination
        /// IP does it re-resolve the target, reapply the scan type and restart from run 1.
        /// </summary>
        public static void SwitchIpAddress()
        {
            display.ExecutePathChange();
            if (!traceRouteRunner.IsDestinationIpChanged)
                return;
            traceRouteRunner.SetTargetAddress(options.Destination);
            traceRouteRunner.SetScanType(options.ScanType, options.PortNumber, options.Destination);
            RestartPolling();
        }

        /// <summary>
        /// Dumps the log before acting. Terminate exits the process. Warn pauses and tries to move
        /// to the new address. Notify pauses and waits for the user. An unknown action throws, and
        /// Run's catch handles it.
        /// </summary>
        private static bool HandlePathChanged(CommandOptions commandOptions, TraceRouteDisplay traceRouteDisplay)
        {
            display.DumpLog();
            switch (commandOptions.PathChangeAction)
            {
                case Enum.PathChangeAction.Terminate: // Terminate
                    traceRouteDisplay.DisplayError($"Path changed!!! Terminating probe.");
                    ClearAndQuit();
                    break;
                case Enum.PathChangeAction.Warn:
                    traceRouteDisplay.PauseForPathChange();
                    SwitchIpAddress();
                    break;
                case Enum.PathChangeAction.Notify:
                    traceRouteDisplay.DisplayIssue($"Path changed - Hit [Enter] to continue probing on a new path.");
                    traceRouteDisplay.PauseForPathChange();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return false;
        }

        private static bool HandleTestsRequest(string[] args)
        {
            // Matches the exact, case-sensitive word "TEST".
            if (args.Length > 0 && args[0] == "TEST")
            {
                RunTests(args.Length > 1 ? args[1] : "");
                return true;
            }

            return false;
        }

        private static void HandleEULA()
        {
            // The acceptance flag stored under AppName lets later launches skip the EULA form.
            if (EulaRegistryHelper.GetEulaAccepted(AppName))
                return;
            PromptForEula();
        }

        /// <summary>
        /// Kept apart from the check in HandleEULA: where WPF is missing (Mono), a method that creates
        /// the window cannot even be compiled, and the check must still run there.
        /// </summary>
        private static void PromptForEula()
        {
            var eulaFormRunner = new EulaFormRunner(typeof(Program), "Traceroute01");
            var agreed = eulaFormRunner.PromtUserToAgreeEula();
            if (!agreed)
            {
                Console.WriteLine("Can't proceed without user's agreement with EULA");
                // Declining ends the process with exit code 1602 before the acceptance is stored.
                Environment.Exit(1602);
            }

            EulaRegistryHelper.SetEulaAccepted(AppName);
        }

        /// <summary>
        /// Opens the required or the optional opt-in dialog modally, so the caller's exit waits
        /// until it closes.
        /// </summary>
        private static void ShowOptInIfNeeded(bool isEmailReq) {
            if (isEmailReq)
            {
                var requiredOptInDialog = new RequiredOptInDialog(optInManager);
                requiredOptInDialog.ShowDialog();
            }
            else
            {
                var optionalOptInDialog = new OptionalOptInDialog(optInManager);
                optionalOptInDialog.ShowDialog();
            }
        }
    }
}
