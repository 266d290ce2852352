using System.Configuration;

namespace remote_agent_session;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var settings = ConfigurationManager.AppSettings;
        var id = DeviceIdentity.ResolveId(settings["DeviceId"]);
        var name = DeviceIdentity.ResolveName(settings["DeviceName"]);

        // The tray's "Pošalji fajl" needs the session, which in turn needs the tray for its balloons.
        AgentSession? session = null;
        using var tray = new TrayUi(id, name, path => session!.SendFromUser(path));
        session = new AgentSession(new Uri(settings["ServerUrl"]), id, name, tray);
        // Run off the UI thread, so waiting for it below can't block its own continuations.
        var run = Task.Run(session.RunAsync);
        Application.Run();

        // "Izlaz" ended the message loop; stopping the session aborts open transfers, and the short
        // wait lets partial files be removed before the process exits.
        session.Stop();
        run.Wait(TimeSpan.FromSeconds(5));
    }
}
