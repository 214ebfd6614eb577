/*
 * Takes the plug-in through five steps on ActHost and prints each one. The steps are: load and
 * list the toolbar buttons; run the contact detail command so DialogUser picks a number; list the
 * dial icons in the phone fields and click one; wait for Enter while navigation requests are
 * served; then unload and count what remains. The two handlers print every record change that ACT!
 * reports along the way. The nested using blocks dispose the dialog user first, then the host.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LormeVio.ActHostExample
{
    /// <summary>
    /// Runs each job of the ACT! plug-in on the stand-in host against the running connector and prints
    /// what happens. Start the connector first, then run this under Mono with a display, for example:
    /// xvfb-run -a mono examples/ActHostExample/bin/Debug/net48/ActHostExample.exe
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms controls and their modal dialogs expect the UI thread to run in a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Action<string> print = line => Console.WriteLine("  " + line.Replace("\n", "\n    "));
            using (var host = new ActHost())
            using (var user = new DialogUser(print))
            {
                // Both handlers print a dash when the application state holds no current contact
                // or company.
                host.Application.CurrentContactChanged += delegate { print("ACT! shows contact " + (host.Application.ApplicationState.CurrentContact?.FullName ?? "-")); };
                host.Application.CurrentCompanyChanged += delegate { print("ACT! shows company " + (host.Application.ApplicationState.CurrentCompany?.Name ?? "-")); };

                Console.WriteLine("1. Load: OnLoad, logon, contact detail view");
                host.Start();
                foreach (string toolbar in ActHost.Toolbars)
                {
                    // Single throws unless the toolbar holds exactly one button, so a missing or
                    // doubled plug-in button stops the run here.
                    var button = host.Application.Explorer.CommandBarCollection[toolbar].ControlCollection.Cast<Act.UI.Core.CommandBarButton>().Single();
                    print(toolbar + ": button '" + button.Caption + "' (" + button.ToolTip + ") runs command " + button.UniqueName);
                }

                Console.WriteLine("2. Toolbar command -> number picker -> dial (connector on 127.0.0.1:" + ActHost.BridgePort() + ")");
                // DialogUser selects the picker row whose number column equals this string and
                // falls back to the first row.
                user.NumberToPick = "+49 171 2345678";
                host.Application.RunCommand("LormeVio.Contact.Detail");

                Console.WriteLine("3. Dial icons in phone fields");
                foreach (PictureBox icon in host.DialIcons())
                {
                    var field = (Act.UI.PickList.PickListControl)icon.Parent;
                    print(icon.Name + " in field " + field.DBFieldDescriptor.DisplayName + " (" + field.TextBox.Text + ")");
                }

                // First throws when no phone field carries a dial icon.
                PictureBox phoneIcon = host.DialIcons().First();
                print("User clicks " + phoneIcon.Name);
                ActHost.Click(phoneIcon);

                Console.WriteLine("4. ACT! stays open for the connector's navigation requests (pipe LormeVio.ActPlugin.Navigation) until Enter");
                print("Company " + host.Company.ID + ", contact " + host.Contact.ID + ": the connector opens them with POST /api/actions/open-act-contact {\"entityType\":\"contact\",\"entityId\":\"<id>\"}");
                // ReadLine blocks on a pool thread while Pump keeps this thread handling window
                // messages, so records the plug-in opens on the UI thread still appear until
                // Enter.
                ActHost.Pump(Task.Run(() => Console.In.ReadLine()));

                Console.WriteLine("5. Logoff and unload");
                host.Stop();
                // All three counts are taken after Stop, so any nonzero number is something the
                // unload left registered.
                print("Commands left: " + host.Application.RegisteredCommands.Count() + ", toolbar buttons left: " + host.ToolbarButtons().Count() + ", dial icons left: " + host.DialIcons().Count());
            }
        }
    }
}
