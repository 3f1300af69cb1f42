// Stand-in for the Fiddler host's extension API, which no package registry serves: only the
// members that LiveLogger calls, plus what the example and the tests need to hand it sessions.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;

namespace Fiddler
{
    public interface IFiddlerExtension
    {
        void OnLoad();
        void OnBeforeUnload();
    }

    public interface IAutoTamper
    {
        void AutoTamperRequestBefore(Session oSession);
        void AutoTamperRequestAfter(Session oSession);
        void AutoTamperResponseBefore(Session oSession);
        void AutoTamperResponseAfter(Session oSession);
        void OnBeforeReturningError(Session oSession);
    }

    public interface IHandleExecAction
    {
        bool OnExecAction(string sCommand);
    }

    /// <summary>A captured request, made from its full URL.</summary>
    public class Session
    {
        public readonly string fullUrl;
        public readonly string url;
        public readonly string hostname;
        public readonly bool isHTTPS;
        public readonly StringDictionary oFlags = new StringDictionary();

        public Session(string fullUrl)
        {
            this.fullUrl = fullUrl;
            isHTTPS = fullUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
            url = fullUrl.Substring(fullUrl.IndexOf("://") + 3);
            hostname = url.Split('/', '?', ':')[0];
        }

        public string this[string sFlag]
        {
            get { return oFlags[sFlag]; }
            set { oFlags[sFlag] = value; }
        }
    }

    /// <summary>The host's session list, with the actions that LiveLogger calls.</summary>
    public class SessionList
    {
        public readonly List<Session> Sessions = new List<Session>();
        private readonly List<Session> selected = new List<Session>();

        public void actSelectAll()
        {
            selected.Clear();
            selected.AddRange(Sessions);
        }

        /// <summary>Writes the selected sessions into a zip archive, one entry a session holding its URL.</summary>
        public void actSaveSessionsToZip(string sFilename)
        {
            using (ZipArchive zip = new ZipArchive(File.Create(sFilename), ZipArchiveMode.Create))
            {
                for (int i = 0; i < selected.Count; i++)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(i + ".txt").Open()))
                    {
                        writer.Write(selected[i].fullUrl);
                    }
                }
            }
        }

        /// <summary>Adds the sessions of an archive written by actSaveSessionsToZip to the list.</summary>
        public void actLoadSessionArchive(string sFilename)
        {
            using (ZipArchive zip = new ZipArchive(File.OpenRead(sFilename)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (StreamReader reader = new StreamReader(entry.Open()))
                    {
                        Sessions.Add(new Session(reader.ReadToEnd()));
                    }
                }
            }
        }
    }

    public static class FiddlerApplication
    {
        public static readonly SessionList UI = new SessionList();
    }
}
