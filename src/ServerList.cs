/*
 * Builds the selectable server list from a JSON literal embedded in the code, giving each entry a
 * display name and a base URL.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace QuaviRa.Launcher;

public static class ServerList
{
    /// <summary>Servers list definition JSON</summary>
    public static ObservableCollection<ServerModel> GetServers()
    {
        // Newtonsoft accepts the single-quoted strings and the trailing comma here, which strict
        // JSON would reject.
        var servers = JsonConvert.DeserializeObject<ObservableCollection<ServerModel>>("""
			[
				{'name':'Global','serverUrl':'http://wou-staging.example/'},
				{'name':'Brazil','serverUrl':'http://203.0.113.6/'},
				{'name':'India','serverUrl':'http://203.0.113.161/'},
				{'name':'Europe','serverUrl':'http://203.0.113.87/'},
				{'name':'Romania','serverUrl':'http://wou-staging.example/'},
			]
			""");
        // A null result falls back to an empty collection, so callers never receive null.
        return servers ?? [];
    }
}
