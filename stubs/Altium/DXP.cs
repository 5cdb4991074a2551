// Stand-in for Altium Designer's DXP platform: documents, the Messages panel, the status bar, the progress bar,
// dialogs and commands. What Altium would show is printed and kept in Host.Shown.
using System;
using System.Collections.Generic;
using System.IO;

namespace DXP
{
    public static class Host
    {
        public static readonly List<string> Shown = new List<string>();

        internal static void Show(string line)
        {
            Console.WriteLine(line);
            Shown.Add(line);
        }
    }

    public static class GlobalVars
    {
        public static readonly IDXPWorkSpace DXPWorkSpace = new IDXPWorkSpace();
        public static readonly IClient Client = new IClient();
    }

    public class IServerDocument
    {
        readonly string fileName;

        internal IServerDocument(string fileName)
        {
            this.fileName = fileName;
        }

        public string GetFileName()
        {
            return fileName;
        }
    }

    public class IClient
    {
        internal IServerDocument CurrentDocument { get; private set; }

        public IServerDocument OpenDocument(string kind, string fileName)
        {
            CurrentDocument = new IServerDocument(Path.GetFullPath(fileName));
            return CurrentDocument;
        }
    }

    public static class IClientHelper
    {
        public static IServerDocument GetCurrentView(IClient client)
        {
            return client.CurrentDocument;
        }
    }

    public class IDXPWorkSpace
    {
        readonly IDXPMessagesManager messagesManager = new IDXPMessagesManager();

        public IDXPMessagesManager DM_MessagesManager()
        {
            return messagesManager;
        }
    }

    public class IDXPMessagesManager
    {
        /// <summary>
        /// Empty in this stub, while in Altium BeginUpdate and EndUpdate hold back redrawing of the
        /// Messages panel while messages are added.
        /// </summary>
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }

        public void AddMessage(string messageClass, string text, string source, string document, string callBackProcess, string callBackParameters, int imageIndex, bool replaceLast, string callBackProcess2, string callBackParameters2)
        {
            // Messages are printed instead of going to the Messages panel, and the image index,
            // replace flag and callbacks are ignored.
            Host.Show(string.Format("Messages: [{0}] {1} ({2}, {3})", messageClass, text, source, document));
        }

        public void AddMessage2(string messageClass, string text, string source, string document, string callBackProcess, string callBackParameters, int imageIndex, bool replaceLast, string callBackProcess2, string callBackParameters2, IDXPMessageItemDetails details)
        {
            AddMessage(messageClass, text, source, document, callBackProcess, callBackParameters, imageIndex, replaceLast, callBackProcess2, callBackParameters2);
            foreach (string subItem in details.Root.SubItems)
            {
                Host.Show("Messages:     " + subItem);
            }
        }
    }

    public class IDXPMessageItemDetails
    {
        internal readonly IDXPMessageSubItem Root = new IDXPMessageSubItem();
    }

    public class IDXPMessageSubItem
    {
        internal readonly List<string> SubItems = new List<string>();

        public void AddSubItem(string text, int imageIndex, string callBackProcess, string callBackParameters)
        {
            SubItems.Add(text);
        }
    }

    public static class IDXPMessagesManagerHelper
    {
        public static IDXPMessageItemDetails CreateMesssageItemDetails(IDXPMessagesManager manager)
        {
            return new IDXPMessageItemDetails();
        }
    }

    public static class IDXPMessageItemDetailsHelper
    {
        public static IDXPMessageSubItem GetRootItem(IDXPMessageItemDetails details)
        {
            return details.Root;
        }
    }

    public struct PercentState
    {
        public int CurrentPercentCount;
    }

    public static class Utils
    {
        static int percent;

        public static void PercentInit(string message, int total)
        {
            percent = 0;
            // Progress is printed as a running count, and no progress bar is shown.
            Host.Show(string.Format("Progress: {0} 0 of {1}", message, total));
        }

        public static void PercentUpdateByNumber(int delta)
        {
            percent += delta;
            Host.Show("Progress: " + percent);
        }

        public static PercentState CurrentPercentState()
        {
            return new PercentState { CurrentPercentCount = percent };
        }

        public static void PercentFinish()
        {
            Host.Show("Progress: done");
        }

        public static void StatusBarSetState(int index, string text)
        {
            Host.Show(string.Format("Status {0}: {1}", index, text));
        }

        public static void ShowInfo(string text, string caption)
        {
            // The caption is ignored and no dialog box opens.
            Host.Show("Information: " + text);
        }

        public static void ShowError(string text, string caption)
        {
            Host.Show("Error: " + text);
        }

        public static void SetParamterValue(ref string parameters, string name, string value)
        {
            parameters += (parameters.Length > 0 ? "|" : "") + name + "=" + value;
        }

        public static void RunCommand(string command, string parameters, IServerDocument view)
        {
            // Every command is printed, but only the ones that HostCommands handles have any
            // effect here.
            PCB.HostCommands.Run(command, parameters, view ?? GlobalVars.Client.CurrentDocument);
        }

        public static void MessageRouterSendCommandToModule(string command, ref string parameters, IServerDocument view)
        {
            RunCommand(command, parameters, view);
        }
    }
}
