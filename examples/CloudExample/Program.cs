using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;

// The host: writes the server address given on the command line into the SDK's settings (iplist), puts the
// script on a GameObject and runs frames until the script is done.
if (args.Length < 1) {
	Console.WriteLine("usage: dotnet run --project examples/CloudExample -- http://127.0.0.1:5080");
	return 1;
}
// A fresh data folder a run: the stand-in back end keeps its users and sessions in memory only.
Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "CloudExample-" + Guid.NewGuid().ToString("N"));
string settingsPath = Path.Combine(Application.persistentDataPath, "taltatro", "dcSDK.dat");
Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
File.WriteAllText(settingsPath, new JsonObject { ["iplist"] = args[0] }.ToJsonString());

CloudExampleScript script = new GameObject("CloudExample").AddComponent<CloudExampleScript>();
while (!script.done) {
	Host.RunFrame(0.02f);
	Thread.Sleep(5);
}
FenriRix.TaltatroCore.deinitCore();
Directory.Delete(Application.persistentDataPath, true);
return 0;
