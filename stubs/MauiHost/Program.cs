// The configurator's start on this machine: the desktop platform stand-in (MauiHost.cs) calls
// QuaviTec.MauiProgram.CreateMauiApp() and then takes commands on standard input.
Console.OutputEncoding = System.Text.Encoding.UTF8;
MauiHost.Host.Run(QuaviTec.MauiProgram.CreateMauiApp, Console.In, Console.Out);
