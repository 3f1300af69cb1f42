// Plays Fiddler's part: loads the plug-in, hands it each request or command read from standard
// input, and unloads it at the end of input.
using System;
using Fiddler;
using LiveInspector;

class Program
{
    static void Main()
    {
        LiveLogger logger = new LiveLogger();
        ((IFiddlerExtension)logger).OnLoad();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.StartsWith("http://") || line.StartsWith("https://"))
            {
                Session session = new Session(line);
                ((IAutoTamper)logger).AutoTamperRequestBefore(session);
                bool hidden = session.oFlags.ContainsKey("ui-hide");
                if (!hidden)
                {
                    FiddlerApplication.UI.Sessions.Add(session);
                }
                Console.WriteLine((hidden ? "hidden " : "shown ") + line);
            }
            else if (line.Length > 0)
            {
                Console.WriteLine((logger.OnExecAction(line) ? "handled " : "not handled ") + line);
            }
        }
        ((IFiddlerExtension)logger).OnBeforeUnload();
        foreach (Session session in FiddlerApplication.UI.Sessions)
        {
            Console.WriteLine("listed " + session.fullUrl);
        }
    }
}
