using System;
using System.Linq;
using System.Windows.Forms;

namespace LormeVio.ActHostExample
{
    /// <summary>
    /// Runs each job of the ACT! plug-in on the stand-in host and prints what happens. Run it under
    /// Mono with a display, for example: xvfb-run -a mono examples/ActHostExample/bin/Debug/net48/ActHostExample.exe
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Action<string> print = line => Console.WriteLine("  " + line.Replace("\n", "\n    "));
            int port = ActHost.BridgePort();
            using (var host = new ActHost())
            using (var user = new DialogUser(print))
            {
                var bridge = new LoopbackBridge(port, print);
                host.Application.CurrentContactChanged += delegate { print("ACT! shows contact " + (host.Application.ApplicationState.CurrentContact?.FullName ?? "-")); };
                host.Application.CurrentCompanyChanged += delegate { print("ACT! shows company " + (host.Application.ApplicationState.CurrentCompany?.Name ?? "-")); };

                Console.WriteLine("1. Load: OnLoad, logon, contact detail view");
                host.Start();
                foreach (string toolbar in ActHost.Toolbars)
                {
                    var button = host.Application.Explorer.CommandBarCollection[toolbar].ControlCollection.Cast<Act.UI.Core.CommandBarButton>().Single();
                    print(toolbar + ": button '" + button.Caption + "' (" + button.ToolTip + ") runs command " + button.UniqueName);
                }

                Console.WriteLine("2. Toolbar command -> number picker -> dial (bridge on 127.0.0.1:" + port + ")");
                user.NumberToPick = "+49 171 2345678";
                host.Application.RunCommand("LormeVio.Contact.Detail");

                Console.WriteLine("3. Dial icons in phone fields");
                foreach (PictureBox icon in host.DialIcons())
                {
                    var field = (Act.UI.PickList.PickListControl)icon.Parent;
                    print(icon.Name + " in field " + field.DBFieldDescriptor.DisplayName + " (" + field.TextBox.Text + ")");
                }

                PictureBox phoneIcon = host.DialIcons().First();
                print("User clicks " + phoneIcon.Name);
                ActHost.Click(phoneIcon);

                Console.WriteLine("4. Navigation pipe LormeVio.ActPlugin.Navigation");
                foreach (string request in new[]
                {
                    "{\"entityType\":\"company\",\"entityId\":\"" + host.Company.ID + "\"}",
                    "{\"entityType\":\"contact\",\"entityId\":\"" + host.Contact.ID + "\"}"
                })
                {
                    print("Connector sends " + request);
                    print("Plug-in answers " + ActHost.Navigate(request));
                }

                Console.WriteLine("5. Bridge unreachable -> firewall offer");
                bridge.Dispose();
                print("Bridge stopped; user clicks " + host.DialIcons().First().Name);
                ActHost.Click(host.DialIcons().First());

                Console.WriteLine("6. Logoff and unload");
                host.Stop();
                print("Commands left: " + host.Application.RegisteredCommands.Count() + ", toolbar buttons left: " + host.ToolbarButtons().Count() + ", dial icons left: " + host.DialIcons().Count());
            }
        }
    }
}
