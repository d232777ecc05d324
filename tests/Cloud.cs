/*
 * Starts one in-process server for the whole test run and points the SDK's stored server address
 * at it. A lock lets concurrent test classes share that one app. Call and OtherUser go to the same
 * server over raw HTTP, outside the SDK, to check or set up what another client would see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using FenriRix;
using Microsoft.AspNetCore.Builder;
using TaltatroServer;

/// <summary>The stand-in back end started in-process on a free loopback port, and the SDK pointed at it.</summary>
static class Cloud
{
	static WebApplication app;
	public static Server Server;
	public static string Url;

	/// <summary>
	/// Only the first call builds the app and sets the address. Later calls return from inside the
	/// lock before PointAt, so a test that changes the address must restore it itself.
	/// </summary>
	public static void Start()
	{
		UnityMain.Init();
		lock (typeof(Cloud)) {
			if (app != null)
				return;
			// Port 0 lets the OS pick a free port, and app.Urls then reports the port actually
			// bound.
			app = Server.Create(new[] { "--urls", "http://127.0.0.1:0" });
			app.StartAsync().Wait();
			Url = app.Urls.First();
			Server = (Server)app.Services.GetService(typeof(Server));
			// Runs inside the guarded block, so Hand is registered once per run.
			TaltatroObject.registerCustomClass(typeof(Hand));
		}
		PointAt(Url);
	}

	public static void PointAt(string url)
	{
		// The SDK reads its server address from this setting, so an empty or dead address makes
		// its calls fail as unreachable.
		TaltatroPersistSettings.instance().setString(TaltatroPersistSettings.KEY_IPLIST, url);
	}

	/// <summary>Calls the stand-in directly, as another client would; returns its reply.</summary>
	public static JsonObject Call(string method, string path, string body = null, string token = null)
	{
		using (HttpClient client = new HttpClient()) {
			HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), Url + path);
			if (body != null)
				request.Content = new StringContent(body, Encoding.UTF8, "application/json");
			if (token != null)
				request.Headers.Add("X-Taltatro-SessionToken", token);
			// Blocks until the reply arrives, and the cast fails if the body is not a JSON object.
			return (JsonObject)JsonNode.Parse(client.Send(request).Content.ReadAsStringAsync().Result);
		}
	}

	/// <summary>A new anonymous user of another installation; returns its session token.</summary>
	public static string OtherUser(out string id)
	{
		id = Guid.NewGuid().ToString("N");
		JsonObject user = new JsonObject { ["_Id"] = id, ["UserId"] = "other" + id, ["AuthData"] = new JsonObject { ["anonymous"] = "1" } };
		JsonObject body = new JsonObject { ["Type"] = "anonymous", ["InstallationId"] = id, ["User"] = user };
		return Call("POST", "/droiusers/v2/signup", body.ToJsonString())["Result"]["Token"].GetValue<string>();
	}
}

/// <summary>
/// Holds one exposed field of each kind the tests round-trip: numbers, text, bool, time, lists, a
/// map, a nested Hand and a reference to another object.
/// </summary>
public class Hand : TaltatroObject
{
	[TaltatroExpose] public int Points;
	[TaltatroExpose] public double Ratio;
	[TaltatroExpose] public string Player;
	[TaltatroExpose] public bool Won;
	[TaltatroExpose] public DateTime PlayedAt;
	[TaltatroExpose] public List<string> Cards;
	[TaltatroExpose] public List<int> Bets;
	[TaltatroExpose] public Dictionary<string, object> Notes;
	[TaltatroExpose] public Hand Split;
	[TaltatroExpose] public TaltatroReferenceObject Table;
	public string Dealer { private get; set; }
}
