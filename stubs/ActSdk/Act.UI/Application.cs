// Stand-in for the ACT! SDK (Act.UI): the running ACT! application as a plug-in sees it, with only
// the members the LormeVio plug-in and its host use. The host drives it through Logon, Logoff,
// ShowView and RunCommand, as ACT! itself would on a user's logon, view change or toolbar click.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.UI.Core;

namespace Act.UI
{
    public interface IPlugin
    {
        void OnLoad(ActApplication actApp);

        void OnUnLoad();
    }

    public delegate void CommandHandler(string command);

    public delegate void ViewEventHandler(object sender, ViewEventArgs e);

    public class ViewEventArgs : EventArgs
    {
    }

    public enum RegisterType
    {
        Update
    }

    public class ActApplication
    {
        private readonly Dictionary<string, CommandHandler> _commands = new Dictionary<string, CommandHandler>(StringComparer.OrdinalIgnoreCase);

        public ActApplication(ActFramework framework)
        {
            ActFramework = framework;
            ApplicationState = new ActApplicationState();
            Explorer = new ActExplorer();
            UIContactManager = new UIContactManager(this);
            UICompanyManager = new UICompanyManager(this);
        }

        public event EventHandler AfterLogon;
        public event EventHandler BeforeLogoff;
        public event EventHandler CurrentViewChanged;
        public event ViewEventHandler ViewLoaded;
        public event EventHandler CurrentContactChanged;
        public event EventHandler CurrentCompanyChanged;
        public event EventHandler CurrentGroupChanged;

        public ActFramework ActFramework { get; }

        public ActApplicationState ApplicationState { get; }

        public Control CurrentView { get; private set; }

        public ActExplorer Explorer { get; }

        public UIContactManager UIContactManager { get; }

        public UICompanyManager UICompanyManager { get; }

        public IEnumerable<string> RegisteredCommands
        {
            get { return _commands.Keys; }
        }

        public void RegisterCommand(string command, CommandHandler handler, RegisterType type)
        {
            _commands[command] = handler;
        }

        public void RevokeCommand(string command)
        {
            _commands.Remove(command);
        }

        /// <summary>What a click on a toolbar button does: runs the command registered under its name.</summary>
        public void RunCommand(string command)
        {
            _commands[command](command);
        }

        public void Logon()
        {
            AfterLogon?.Invoke(this, EventArgs.Empty);
        }

        public void Logoff()
        {
            BeforeLogoff?.Invoke(this, EventArgs.Empty);
        }

        public void ShowView(Control view)
        {
            CurrentView = view;
            CurrentViewChanged?.Invoke(this, EventArgs.Empty);
            ViewLoaded?.Invoke(this, new ViewEventArgs());
        }

        internal void RaiseCurrentContactChanged()
        {
            CurrentContactChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseCurrentCompanyChanged()
        {
            CurrentCompanyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The record shown in the current detail view; only one kind is current at a time.</summary>
    public class ActApplicationState
    {
        public Contact CurrentContact { get; internal set; }

        public Company CurrentCompany { get; internal set; }

        public Group CurrentGroup { get; internal set; }
    }

    public class UIContactManager
    {
        private readonly ActApplication _application;

        internal UIContactManager(ActApplication application)
        {
            _application = application;
        }

        public void ShowContact(Contact contact)
        {
            _application.ApplicationState.CurrentContact = contact;
            _application.ApplicationState.CurrentCompany = null;
            _application.ApplicationState.CurrentGroup = null;
            _application.RaiseCurrentContactChanged();
        }
    }

    public class UICompanyManager
    {
        private readonly ActApplication _application;

        internal UICompanyManager(ActApplication application)
        {
            _application = application;
        }

        public void ShowCompany(Company company)
        {
            _application.ApplicationState.CurrentContact = null;
            _application.ApplicationState.CurrentCompany = company;
            _application.ApplicationState.CurrentGroup = null;
            _application.RaiseCurrentCompanyChanged();
        }
    }
}
