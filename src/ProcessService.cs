/*
 * Starts the game with arguments built from the engine's session state and keeps the process it
 * started. Launch ignores a call made while a launch is under way or within three seconds of the
 * last one, builds the argument list, then on macOS prefers an app bundle binary and falls back to
 * a shell script, and elsewhere runs the executable found in the folder. IsGameRunning checks the
 * stored process first and, on Windows only, any process with the game's name, so there a game
 * started some other way is also seen.
 */
using System;
using System.Diagnostics;

namespace QuaviRa.Launcher;

public class ProcessService
{
    /// <summary>
    /// Guard against overlapping launches; the finally block of Launch clears it whatever the
    /// outcome.
    /// </summary>
    private bool _isLaunching = false;
    /// <summary>
    /// MinValue lets the first launch pass the three-second check.
    /// </summary>
    private DateTime _lastLaunchUtc = DateTime.MinValue;
    private Process _lastStartedProcess;

    private static bool IsWindowsGameProcessRunning()
    {
        try
        {
            return Process.GetProcessesByName("QuaviRa").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    public bool IsGameRunning()
    {
        try
        {
            if (_lastStartedProcess != null && !_lastStartedProcess.HasExited)
            {
                return true;
            }

            if (OperatingSystem.IsWindows())
            {
                return IsWindowsGameProcessRunning();
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    public void Launch(string path, params string[] excludedFileNames)
    {
        var nowUtc = DateTime.UtcNow;
        if (_isLaunching || (nowUtc - _lastLaunchUtc).TotalSeconds < 3)
        {
            Console.WriteLine("Launch request ignored (already launching or recently launched).");
            return;
        }

        _isLaunching = true;
        // The time is recorded before the launch itself, so a launch that throws still blocks
        // another attempt for three seconds.
        _lastLaunchUtc = nowUtc;

        var gameFileName = OperatingSystem.IsMacOS() ? "wou.sh" : "QuaviRa.exe";
        Console.WriteLine("Launching " + gameFileName + "...");

        try
        {
            // A list, so each value reaches the game as one argument whatever characters it holds.
            var extraArgs = new List<string>();
            
            // A room number takes precedence: when it is set, -room is sent and the join token is
            // not.
            if (!string.IsNullOrEmpty(Engine.Instance.RoomNumber))
            {
                extraArgs.AddRange(["-room", Engine.Instance.RoomNumber]);
            }
            else if (!string.IsNullOrEmpty(Engine.Instance.Token))
            {
                extraArgs.AddRange(["-join", Engine.Instance.Token, "-server", "Staging"]);
            }

            if (Engine.Instance.IsAdmin)
            {
                extraArgs.Add("-admin");
            }
            if (Configuration.IsLan)
            {
                // In LAN mode the list is replaced rather than extended, so any -room, -join or
                // -admin arguments added above are dropped, while email, language and server
                // arguments below are still appended.
                extraArgs = ["-lan", Configuration.LanUrl];
            }

            if (!string.IsNullOrEmpty(Engine.Instance.Email))
            {
                extraArgs.AddRange(["-email", Engine.Instance.Email]);
            }

            if (!string.IsNullOrWhiteSpace(Engine.Instance.SelectedLanguageCode))
            {
                extraArgs.AddRange(["-language", Engine.Instance.SelectedLanguageCode]);
            }

            if ((Engine.Instance.SelectedServer != null) && (!string.IsNullOrWhiteSpace(Engine.Instance.SelectedServer.ServerUrl)))
            {
                // Only the server's Name is passed; ServerUrl just decides whether the pair is
                // sent, and a join above may already have added its own -server pair.
                extraArgs.AddRange(["-server", Engine.Instance.SelectedServer.Name]);
            }

            extraArgs.Add("-l");

            if (OperatingSystem.IsMacOS())
            {
                var binaryPath = FileUtils.FindFirstAppBundleBinary(path);
                if (!string.IsNullOrEmpty(binaryPath))
                {
                    Console.WriteLine("Preparing macOS app binary: " + binaryPath);
                    // Ensure the .app is executable and not quarantined.
                    try
                    {
                        // chmod is applied recursively to the MacOS folder and xattr to the bundle
                        // root two levels up, e.g. X/Game.app/Contents/MacOS gives X/Game.app;
                        // each is waited on for at most two seconds.
                        var macosDir = Path.GetDirectoryName(binaryPath);
                        if (!string.IsNullOrEmpty(macosDir))
                        {
                            var chmod = new ProcessStartInfo
                            {
                                FileName = "/bin/chmod",
                                Arguments = $"-R a+x \"{macosDir}\"",
                                WorkingDirectory = path
                            };
                            using var p = Process.Start(chmod);
                            p?.WaitForExit(2000);

                            var appBundle = Path.GetFullPath(Path.Combine(macosDir, "..", ".."));
                            var xattr = new ProcessStartInfo
                            {
                                FileName = "/usr/bin/xattr",
                                Arguments = $"-r -d com.apple.quarantine \"{appBundle}\"",
                                WorkingDirectory = path
                            };
                            using var p2 = Process.Start(xattr);
                            p2?.WaitForExit(2000);
                        }
                    }
                    catch
                    {
                        // Ignore chmod/xattr failures; launch may still work.
                    }

                    Console.WriteLine("Executing " + binaryPath + " " + string.Join(" ", extraArgs));
                    _lastStartedProcess = Process.Start(new ProcessStartInfo(binaryPath, extraArgs)
                    {
                        WorkingDirectory = path
                    });
                }
                else
                {
                    var runFile = FileUtils.FindFirstFile(path, "wou.sh", excludedFileNames);
                    Console.WriteLine("Executing " + runFile + " " + string.Join(" ", extraArgs));
                    // Ensure the bash launcher is executable before running it.
                    try
                    {
                        var chmod = new ProcessStartInfo
                        {
                            FileName = "/bin/chmod",
                            Arguments = "+x \"" + runFile + "\"",
                            WorkingDirectory = path
                        };
                        using var p = Process.Start(chmod);
                        p?.WaitForExit(2000);
                    }
                    catch 
                    {
                        // Ignore chmod failures; launch may still work.
                    }
                    // bash gets the script path as its first argument, followed by the game
                    // arguments, each kept as a single argument.
                    _lastStartedProcess = Process.Start(new ProcessStartInfo("/bin/bash", [runFile, ..extraArgs])
                    {
                        WorkingDirectory = path
                    });
                }
            }
            else
            {
                // FindFirstFile returns an empty string when the executable is missing;
                // Process.Start then throws, the outer catch logs it, and _lastStartedProcess
                // keeps its previous value.
                string runFile = FileUtils.FindFirstFile(path, "QuaviRa.exe", excludedFileNames);

                Console.WriteLine("Executing " + runFile + " " + string.Join(" ", extraArgs));
                _lastStartedProcess = Process.Start(new ProcessStartInfo(runFile, extraArgs)
                {
                    WorkingDirectory = path
                });

            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
        finally
        {
            _isLaunching = false;
        }
    }
}
