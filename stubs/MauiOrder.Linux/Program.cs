/*
 * Start of the headless Linux host (stand-in for the Windows head's process): the data folder is
 * the first argument; the run lasts until the app quits.
 */
using MauiOrder.Linux;

string dataDir = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "appdata");
var host = await LinuxHost.StartAsync(dataDir);
await host.Quitted;
