/*
 * Connects the plugin to the ACT! application. OnLoad creates the shared context, configuration,
 * bridge dialer, images and field icon manager, starts the navigation server, subscribes to logon,
 * view and record events, and attaches the UI. Dialing starts either from the toolbar button,
 * which opens a number selection dialog, or from a field icon click, and both paths end in
 * DialOption, which calls the bridge and shows any failure. Logoff only removes the UI, while
 * OnUnLoad also unsubscribes the events and disposes what OnLoad created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Act.Framework.Plugins;
using Act.UI;

namespace LormeVio.ActPlugin
{
    /// <summary>
    /// LormeVio ACT! plugin entry point.
    /// </summary>
    public sealed class LormeVioPlugin : IPlugin, IFrameworkPlugin
    {
        private ActApplication _application;
        private ActPluginContext _context;
        private FieldIconManager _fieldIconManager;
        private BridgeDialer _bridgeDialer;
        private PluginConfiguration _configuration;
        private Image _toolbarImage;
        private Image _dialogActionImage;
        private Image _gridDialImage;
        private Image _contactMarkerImage;
        private Image _companyMarkerImage;
        private Icon _windowIcon;
        /// <summary>
        /// Invisible control created on the loading thread and handed to the navigation server.
        /// </summary>
        private Control _uiDispatcher;
        private PluginNavigationServer _navigationServer;

        public void OnLoad(ActApplication actApp)
        {
            _application = actApp;
            _context = new ActPluginContext(actApp);
            _configuration = PluginConfiguration.Load();
            _bridgeDialer = new BridgeDialer(_configuration);
            _toolbarImage = _context.CreateToolbarImage();
            _dialogActionImage = _context.CreateDialogActionImage();
            _gridDialImage = _context.CreateGridDialImage();
            _contactMarkerImage = _context.CreateContactMarkerImage();
            _companyMarkerImage = _context.CreateCompanyMarkerImage();
            _windowIcon = _context.CreateWindowIcon();
            _fieldIconManager = new FieldIconManager(_context, DialOption);
            _uiDispatcher = new Control();
            // Reading Handle creates the window handle now. Invoke and BeginInvoke on a control
            // need a created handle, which a control that is never shown would otherwise lack.
            _ = _uiDispatcher.Handle;
            _navigationServer = new PluginNavigationServer(_context, _uiDispatcher);
            _navigationServer.Start();

            // View switches re-attach the toolbar and icons, while a loaded view or a changed
            // contact, company or group only re-renders the icons.
            _application.AfterLogon += ApplicationOnAfterLogon;
            _application.BeforeLogoff += ApplicationOnBeforeLogoff;
            _application.CurrentViewChanged += ApplicationOnCurrentViewChanged;
            _application.ViewLoaded += ApplicationOnViewLoaded;
            _application.CurrentContactChanged += ApplicationOnEntityChanged;
            _application.CurrentCompanyChanged += ApplicationOnEntityChanged;
            _application.CurrentGroupChanged += ApplicationOnEntityChanged;

            PluginLogger.Info("LormeVio ACT! plugin loaded with config " + _configuration.ConfigurationPath + " and bridge " + _configuration.GetBridgeDisplayUrl() + ".");

            // Attaches the toolbar and icons right away instead of waiting for the first logon or
            // view event.
            AttachUi();
        }

        void IFrameworkPlugin.OnLoad(Act.Framework.ActFramework actFramework)
        {
            PluginLogger.Info("LormeVio ACT! framework plugin hook loaded.");
        }

        public void OnUnLoad()
        {
            // The UI is detached and the events unsubscribed before the images it uses are
            // disposed.
            DetachUi(true);

            if (_toolbarImage != null)
            {
                _toolbarImage.Dispose();
                _toolbarImage = null;
            }

            if (_dialogActionImage != null)
            {
                _dialogActionImage.Dispose();
                _dialogActionImage = null;
            }

            if (_gridDialImage != null)
            {
                _gridDialImage.Dispose();
                _gridDialImage = null;
            }

            if (_contactMarkerImage != null)
            {
                _contactMarkerImage.Dispose();
                _contactMarkerImage = null;
            }

            if (_companyMarkerImage != null)
            {
                _companyMarkerImage.Dispose();
                _companyMarkerImage = null;
            }

            if (_windowIcon != null)
            {
                _windowIcon.Dispose();
                _windowIcon = null;
            }

            // The navigation server is disposed before the dispatcher control it was given.
            if (_navigationServer != null)
            {
                _navigationServer.Dispose();
                _navigationServer = null;
            }

            if (_uiDispatcher != null)
            {
                _uiDispatcher.Dispose();
                _uiDispatcher = null;
            }

            PluginLogger.Info("LormeVio ACT! plugin unloaded.");
        }

        void IFrameworkPlugin.OnUnLoad()
        {
            PluginLogger.Info("LormeVio ACT! framework plugin hook unloaded.");
        }

        private void ApplicationOnAfterLogon(object sender, EventArgs eventArgs)
        {
            AttachUi();
        }

        private void ApplicationOnBeforeLogoff(object sender, EventArgs eventArgs)
        {
            // Passes false so the subscriptions stay and AfterLogon can attach the UI again.
            DetachUi(false);
        }

        private void ApplicationOnCurrentViewChanged(object sender, EventArgs eventArgs)
        {
            AttachUi();
        }

        private void ApplicationOnViewLoaded(object sender, ViewEventArgs eventArgs)
        {
            SafeRenderIcons();
        }

        private void ApplicationOnEntityChanged(object sender, EventArgs eventArgs)
        {
            SafeRenderIcons();
        }

        /// <summary>
        /// Called on load, on logon and on every view change. Failures are logged rather than
        /// shown, so event handling continues.
        /// </summary>
        private void AttachUi()
        {
            try
            {
                _context.AttachToolbarButtons(OnToolbarDialClick, _toolbarImage);
                SafeRenderIcons();
            }
            catch (Exception ex)
            {
                PluginLogger.Error("ACT! plugin UI could not be attached.", ex);
            }
        }

        /// <summary>
        /// Clears the field icons and toolbar buttons. With true it first removes every event
        /// handler added in OnLoad and swallows any errors, so unloading continues.
        /// </summary>
        private void DetachUi(bool unsubscribeEvents)
        {
            if (unsubscribeEvents)
            {
                try
                {
                    if (_application != null)
                    {
                        _application.AfterLogon -= ApplicationOnAfterLogon;
                        _application.BeforeLogoff -= ApplicationOnBeforeLogoff;
                        _application.CurrentViewChanged -= ApplicationOnCurrentViewChanged;
                        _application.ViewLoaded -= ApplicationOnViewLoaded;
                        _application.CurrentContactChanged -= ApplicationOnEntityChanged;
                        _application.CurrentCompanyChanged -= ApplicationOnEntityChanged;
                        _application.CurrentGroupChanged -= ApplicationOnEntityChanged;
                    }
                }
                catch
                {
                }
            }

            if (_fieldIconManager != null)
            {
                _fieldIconManager.Clear();
            }

            if (_context != null)
            {
                _context.RemoveToolbarButtons();
            }
        }

        /// <summary>
        /// Shared by the event handlers. It does nothing before the icon manager exists and logs
        /// errors instead of throwing them.
        /// </summary>
        private void SafeRenderIcons()
        {
            try
            {
                if (_fieldIconManager != null)
                {
                    _fieldIconManager.Render();
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Error("Field icons could not be refreshed.", ex);
            }
        }

        /// <summary>
        /// Collects the phone options of the current record and tells the user when there are none.
        /// Otherwise the user picks one in the selection dialog and it is dialed; a null selection
        /// dials nothing.
        /// </summary>
        private void OnToolbarDialClick(string text)
        {
            try
            {
                PluginLogger.Info("Toolbar dial action invoked.");
                IReadOnlyList<PhoneSelectionOption> options = _context.GetCurrentPhoneOptions();
                PluginLogger.Info("Toolbar dial options resolved: " + options.Count + ".");
                if (options.Count == 0)
                {
                    MessageBox.Show("Es wurden keine Telefonnummern im aktuellen Datensatz gefunden.", "LormeVio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The owner is the form hosting the current view, or the view control itself if it
                // has no form, or null when there is no live view control.
                IWin32Window owner = null;
                Control currentControl = _context.CurrentViewControl;
                if (currentControl != null && !currentControl.IsDisposed)
                {
                    IWin32Window form = currentControl.FindForm();
                    owner = form == null ? currentControl : form;
                }

                PhoneSelectionOption selected = PhoneSelectionDialog.Select(owner, options, _windowIcon, _contactMarkerImage, _companyMarkerImage, _gridDialImage);

                if (selected != null)
                {
                    DialOption(selected);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Error("Toolbar dialing failed.", ex);
                MessageBox.Show("Die Rufnummernauswahl konnte nicht geöffnet werden: " + ex.Message, "LormeVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Used by both the toolbar path and field icon clicks. A failed result goes first to the
        /// firewall helper, and the result message is shown as a warning only if the helper returns
        /// false, so the user never gets both. Success is only logged.
        /// </summary>
        private void DialOption(PhoneSelectionOption option)
        {
            try
            {
                BridgeDialResult result = _bridgeDialer.Dial(option);
                if (!result.Success)
                {
                    if (FirewallRuleHelper.OfferFirewallRule(_context.CurrentViewControl, result))
                    {
                        return;
                    }

                    MessageBox.Show(result.Message, "LormeVio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                PluginLogger.Info("Dial request sent for " + option.PhoneNumber);
            }
            catch (Exception ex)
            {
                // Catches unexpected exceptions from Dial or the dialogs so they show up as an
                // error box instead of propagating to the caller.
                PluginLogger.Error("Dial request failed.", ex);
                MessageBox.Show("Die Rufnummer konnte nicht an die Bridge gesendet werden: " + ex.Message, "LormeVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
