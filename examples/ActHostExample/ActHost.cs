// Stand-in for the ACT! host program: it does what ACT! does for a plug-in and no more. It builds the
// stand-in application with one company and one contact, shows the contact's detail view, loads the
// plug-in, raises ACT!'s events and keeps its window's messages flowing. DialogUser answers the dialogs
// a user would answer. The plug-in dials the running connector and serves the connector's navigation
// requests on its pipe.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Phones;
using Act.Framework.Plugins;
using Act.UI;
using Act.UI.Core;
using Act.UI.PickList;
using LormeVio.ActPlugin;

namespace LormeVio.ActHostExample
{
    public sealed class ActHost : IDisposable
    {
        public static readonly string[] Toolbars =
        {
            "Contact Detail Toolbar", "Company Detail Toolbar", "Group Detail Toolbar",
            "Contact List Toolbar", "Company List Toolbar", "Group List Toolbar"
        };

        public ActHost()
        {
            var framework = new ActFramework();
            DBFieldDescriptor companyPhone = framework.Companies.AddField("Company.Phone", "Telefon", FieldDataType.PhoneNumber);
            DBFieldDescriptor phone = framework.Contacts.AddField("Contact.Phone", "Telefon", FieldDataType.PhoneNumber);
            DBFieldDescriptor mobile = framework.Contacts.AddField("Contact.Mobile", "Mobiltelefon", FieldDataType.PhoneNumber);
            DBFieldDescriptor city = framework.Contacts.AddField("Contact.City", "Ort", FieldDataType.Character);

            Company = new Company(Guid.NewGuid(), "Müller Haustechnik GmbH");
            companyPhone.SetValue(Company, new PhoneNumber("030 9876540", 49));
            framework.Companies.Add(Company);
            Contact = new Contact(Guid.NewGuid(), "Anna Müller", Company.ID);
            phone.SetValue(Contact, new PhoneNumber("030 9876543", 49));
            mobile.SetValue(Contact, new PhoneNumber("+49 171 2345678", 49));
            city.SetValue(Contact, "Berlin");
            framework.Contacts.Add(Contact);

            Application = new ActApplication(framework);
            foreach (string toolbar in Toolbars)
            {
                Application.Explorer.CommandBarCollection.Add(new CommandBar(toolbar));
            }

            // The contact detail view: one picklist control per field, each showing the contact's value.
            View = new Panel { Dock = DockStyle.Fill };
            int top = 10;
            foreach (DBFieldDescriptor field in new[] { phone, mobile, city })
            {
                var control = new NuPicklistControl(field) { Left = 10, Top = top, Width = 320, Height = 24 };
                control.Bind(Contact);
                View.Controls.Add(control);
                top += 30;
            }

            Window = new Form { Text = "ACT! (Stand-in)", Width = 400, Height = 160 };
            Window.Controls.Add(View);
        }

        public ActApplication Application { get; }

        public Company Company { get; }

        public Contact Contact { get; }

        public Panel View { get; }

        public Form Window { get; }

        public LormeVioPlugin Plugin { get; private set; }

        /// <summary>Path of the connector's runtime file, where the plug-in reads the bridge port.</summary>
        public static string RuntimeFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeVio Bridge", "data", "connector-runtime.json"); }
        }

        /// <summary>The port the plug-in will dial: the connector's runtime port, else 6061.</summary>
        public static int BridgePort()
        {
            Match match = File.Exists(RuntimeFile) ? Regex.Match(File.ReadAllText(RuntimeFile), "\"port\"\\s*:\\s*(\\d+)") : Match.Empty;
            return match.Success && int.Parse(match.Groups[1].Value) > 0 ? int.Parse(match.Groups[1].Value) : 6061;
        }

        /// <summary>Starts ACT! with a logged-on user and the contact's detail view, then loads the plug-in.</summary>
        public void Start()
        {
            Window.Show();
            Plugin = new LormeVioPlugin();
            Plugin.OnLoad(Application);
            ((IFrameworkPlugin)Plugin).OnLoad(Application.ActFramework);
            Application.Logon();
            Application.UIContactManager.ShowContact(Contact);
            Application.ShowView(View);
        }

        public void Stop()
        {
            if (Plugin == null)
            {
                return;
            }

            Application.Logoff();
            ((IFrameworkPlugin)Plugin).OnUnLoad();
            Plugin.OnUnLoad();
            Plugin = null;
        }

        public IEnumerable<CommandBarButton> ToolbarButtons()
        {
            return Application.Explorer.CommandBarCollection.Cast<CommandBar>()
                .SelectMany(bar => bar.ControlCollection.OfType<CommandBarButton>());
        }

        public IEnumerable<PictureBox> DialIcons()
        {
            return View.Controls.Cast<Control>().SelectMany(field => field.Controls.OfType<PictureBox>());
        }

        /// <summary>A user's mouse click on a control.</summary>
        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>Waits for the task while this UI thread keeps pumping ACT!'s messages (the plug-in opens records on it).</summary>
        public static T Pump<T>(Task<T> task)
        {
            while (!task.IsCompleted)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }

            return task.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Window.Dispose();
        }
    }

    /// <summary>
    /// The user in front of the screen: watches for modal dialogs, reports what they show, and answers
    /// them. In the number picker it chooses NumberToPick (or the first row) and presses "Anrufen";
    /// a message box it confirms with its first button (OK or Ja/Yes).
    /// </summary>
    public sealed class DialogUser : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly Action<string> _report;

        public DialogUser(Action<string> report)
        {
            _report = report;
            _timer.Tick += delegate { Answer(); };
            _timer.Start();
        }

        public string NumberToPick { get; set; }

        public List<string> Seen { get; } = new List<string>();

        private void Answer()
        {
            Form dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form.Visible);
            if (dialog == null)
            {
                return;
            }

            _timer.Stop();
            DataGridView grid = AllControls(dialog).OfType<DataGridView>().FirstOrDefault();
            if (grid != null)
            {
                var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
                See("Dialog '" + dialog.Text + "': " + string.Join("; ", rows.Select(row => row.Cells[1].Value + " | " + row.Cells[2].Value + " | " + row.Cells[3].Value)));
                DataGridViewRow pick = rows.FirstOrDefault(row => Equals(row.Cells[3].Value, NumberToPick)) ?? rows[0];
                grid.CurrentCell = pick.Cells[1];
                See("User picks " + pick.Cells[3].Value + " and presses " + ((Button)dialog.AcceptButton).Text);
                dialog.AcceptButton.PerformClick();
            }
            else
            {
                // Mono draws the message box text itself and keeps it in this field.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Button first = dialog.Controls.OfType<Button>().First();
                See("MessageBox '" + dialog.Text + "': " + (text == null ? string.Empty : text.GetValue(dialog)));
                See("User presses " + first.Text);
                first.PerformClick();
            }

            _timer.Start();
        }

        private void See(string line)
        {
            Seen.Add(line);
            _report(line);
        }

        private static IEnumerable<Control> AllControls(Control root)
        {
            return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(AllControls(child)));
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
