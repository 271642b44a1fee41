/*
 * Holds the launcher's global settings as static members and derives endpoint and download URLs
 * from them. Initialize reads a JSON list of candidate server URLs from the game folder. It probes
 * each URL's status endpoint through Engine.Get, one at a time, stores the first one that reports
 * the OK status in ServerURL, and then calls onComplete. BaseUrl and the authentication endpoints
 * follow the server selected on the Engine instance, while BuildURL and Credentials follow the
 * current Channel.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System;
using Newtonsoft.Json;

namespace QuaviRa.Launcher;

public static class Configuration
{
	private static readonly string CONFIG_FILE_PATH = "./Game/server.conf";

	public static bool HasConfigFile()
	{
		return File.Exists(CONFIG_FILE_PATH);
	}

	/// <summary>
	/// The config file must exist (see HasConfigFile), or ReadAllText throws, and its JSON must be
	/// a list of strings. The loop spins on flags that the callbacks update, with at most one
	/// request outstanding, so the calling thread stays blocked while a probe is pending.
	/// </summary>
	public static void Initialize(Action onComplete = null)
	{
		var json = File.ReadAllText(CONFIG_FILE_PATH);
		var potentialUrls = JsonConvert.DeserializeObject<List<string>>(json);

		var gotResponse = false;
		var requestSent = false;
		// The loop runs on while a found server is still to be reported, even after the last URL.
		for (var i = 0; i < potentialUrls.Count || gotResponse;) {
			if (gotResponse) {
				onComplete?.Invoke();
				return;
			}

			if (!requestSent) {
				var url = potentialUrls[i];
				requestSent = true;

				// requestSent is cleared only after the index has moved on, since the loop reads both
				// from another thread.
				Engine.Get(url + "server/status", (statusResponse) => {
					// A null response, or a server that has already been found, both move on to
					// the next URL without touching ServerURL.
					if (gotResponse || statusResponse == null) {
						i++;
						requestSent = false;
						return;
					}

					try {
						var status = JsonConvert.DeserializeObject<ServerStatus>(statusResponse);
						// Only a body that parses with Status equal to STATUS_OK (1) counts; any
						// other value moves on to the next URL.
						if (status == null || status.Status != ServerStatus.STATUS_OK) {
							i++;
							requestSent = false;
							return;
						}

						ServerURL = url;
						gotResponse = true;
					}
					catch {
						// Do nothing
					}

					i++;
					requestSent = false;
				}, (ex) => {
					Console.WriteLine("URL " + url + " threw an exception");
					Console.WriteLine(ex.StackTrace);

					i++;
					if (i >= potentialUrls.Count) {
						onComplete?.Invoke();
					}
					requestSent = false;
				});
			}
		}
	}

	[Serializable]
	class ServerStatus
	{
		public static readonly int STATUS_OK = 1;
		public int Status;
		public string Message;
	}
	public static DeployChannel Channel = DeployChannel.Stable;
	/// <summary>
	/// Falls back to the fixed staging URL when no server is selected on the Engine instance.
	/// </summary>
	public static string BaseUrl => Engine.Instance.SelectedServer?.ServerUrl ?? "http://wou-staging.example";

	public static string AuthenticationEndpoint => BaseUrl + "/users/login";
	public static string AuthenticationWithRoomEndpoint => BaseUrl + "/users/LoginWithFirstNotConnectedUser";
	public static string AuthenticationWithTokenEndpoint => BaseUrl + "/users/loginwithtoken";
	public static string RegisterEndpoint => BaseUrl + "/users/register";

    public static string GameFolder { get; set; } = "d:/Builds/QuaviRa/CI/26/";
	public static string OutputFolder { get; set; } = "d:/Builds/Test/";
	/// <summary>
	/// Computed once from GameFolder's initial value; changing GameFolder later does not update
	/// GamePath.
	/// </summary>
	public static string GamePath { get; set; } = GameFolder + "QuaviRa.exe";

	public static string ProductionServerURL { get; set; } = "https://artifacts.example/quavira/";
	/// <summary>
	/// Like GamePath, built once from the initial ProductionServerURL and not recomputed when that
	/// property changes.
	/// </summary>
	public static string ProductionBuildURL { get; set; } = ProductionServerURL + "production/";
	public static string ServerURL { get; set; } = "https://artifacts.example/quavira/";
	public static string DevelopmentBuildURL { get; set; } = "https://artifacts.example/quavira/";
	public static string LatestSyncFile { get; set; } = "latest.json";
	public static string LatestSyncFileTemp { get; set; } = "latest_temp.json";
	
	public static string LanUrl { get; set; } = "";

	public static bool IsLan { get; set; } = false;
	
	public static string BuildURL => GetBuildUrl(Channel);

	public static string GetBuildUrl(DeployChannel channel) {

		var buildPath = "windows-tsg";

		if (OperatingSystem.IsMacOS())
		{
			buildPath = "macos-tsg";
		}
		if (OperatingSystem.IsLinux())
		{
			buildPath = "linux-tsg";
		}

		if (IsLan) {
			buildPath = buildPath.Replace("-tsg", "");
		}

		if (IsLan) {
			// windows-tsg zu windows mappen
			return LanUrl.TrimEnd('/') + "/content/" + buildPath + "/";
		}
        return channel switch
        {
			DeployChannel.Stable => DevelopmentBuildURL + "stable/" + buildPath + "/",
			DeployChannel.Nightly => DevelopmentBuildURL + "dev/" + buildPath + "/",
			DeployChannel.ReleaseCandidate => DevelopmentBuildURL + "rc/" + buildPath + "/",
			DeployChannel.Production => DevelopmentBuildURL + "production/" + buildPath + "/",
			_ => "",
		};
    }

	public static string EulaJsonUrl = "http://s1.example/eula.json";

	public static NetworkCredential Credentials => GetCredentials(Channel);

    /// <summary>
    /// All four channels map to the same user and password pair; any other value yields an empty
    /// NetworkCredential.
    /// </summary>
    public static NetworkCredential GetCredentials(DeployChannel channel)
    {
        return channel switch
        {
            DeployChannel.Stable => new("DOWNLOAD_USER", "DOWNLOAD_PASSWORD"),
            DeployChannel.Nightly => new("DOWNLOAD_USER", "DOWNLOAD_PASSWORD"),
            DeployChannel.ReleaseCandidate => new("DOWNLOAD_USER", "DOWNLOAD_PASSWORD"),
            DeployChannel.Production => new("DOWNLOAD_USER", "DOWNLOAD_PASSWORD"),
            _ => new NetworkCredential(),
        };
    }


    /// <summary>
    /// Returns an empty string if the version cannot be read, for example when GetName().Version is
    /// null and ToString throws.
    /// </summary>
    public static string AssemblyVersion
    {
        get
        {
            try
            {
                return "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
