// Stand-in for the DeskLink server (REST + SignalR hub), in memory, for running and testing the console.
using DeskLink.Server;

DeskLinkSunucu.Olustur(args).Run();
