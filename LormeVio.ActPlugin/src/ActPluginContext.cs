/*
 * Connects the plugin to the running Act application: it adds a LormeVio button to six detail and
 * list toolbars, collects the phone numbers of the record on screen, finds phone fields among the
 * view's controls, opens a contact or company by ID, and draws the plugin's icons. Phone data
 * starts at the ApplicationState's current contact, company or group, is wrapped in a
 * CurrentEntity, passes through the framework's phone field descriptors, and ends as deduplicated,
 * sorted PhoneSelectionOption lists, with a contact's linked company adding its numbers as related
 * options. Much of the access to Act types goes through reflection by property or method name, and
 * failures become empty results, null or log entries. Buttons attached by AttachToolbarButtons are
 * remembered in _registeredButtons so RemoveToolbarButtons can later revoke and remove them. The
 * image methods return new bitmaps or icons that the caller owns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Shared;
using Act.UI;
using Act.UI.Core;

namespace LormeVio.ActPlugin
{
    internal sealed class ActPluginContext
    {
        /// <summary>
        /// Kinds of toolbar a button can go on; ResolveToolbarName turns each one into the name of
        /// a toolbar that actually exists in the running UI.
        /// </summary>
        private enum ToolbarTarget
        {
            ContactDetail,
            CompanyDetail,
            GroupDetail,
            ContactList,
            CompanyList,
            GroupList
        }

        /// <summary>
        /// Snapshot of the record being worked on, shared by the phone option builders, with a
        /// lower-case type tag ("contact", "company" or "group") that drives descriptor lookup and
        /// sort order.
        /// </summary>
        private sealed class CurrentEntity
        {
            public string EntityType { get; private set; }

            public string EntityId { get; private set; }

            public string DisplayName { get; private set; }

            public MutableEntity Entity { get; private set; }

            /// <summary>
            /// EntityId uses the "D" format, the 36-character hyphenated GUID text, so it
            /// round-trips through Guid.TryParse in TryOpenEntity.
            /// </summary>
            public static CurrentEntity From(string entityType, MutableEntity entity, string displayName)
            {
                return new CurrentEntity
                {
                    EntityType = entityType,
                    EntityId = entity.ID.ToString("D"),
                    DisplayName = displayName,
                    Entity = entity
                };
            }
        }

        private readonly ActApplication _application;
        /// <summary>
        /// Value passed to ShowWindowAsync in ActivateActWindow; 9 is the Win32 SW_RESTORE show
        /// command.
        /// </summary>
        private const int SwRestore = 9;
        /// <summary>
        /// Pairs of (toolbar name, command unique name) for every button attached or rebound here,
        /// so RemoveToolbarButtons knows what to revoke and remove; TrackRegisteredButton keeps the
        /// pairs unique without regard to case.
        /// </summary>
        private readonly List<Tuple<string, string>> _registeredButtons = new List<Tuple<string, string>>();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        public ActPluginContext(ActApplication application)
        {
            _application = application;
        }

        public ActApplication Application
        {
            get { return _application; }
        }

        public ActApplicationState ApplicationState
        {
            get { return _application.ApplicationState; }
        }

        public ActFramework Framework
        {
            get { return _application.ActFramework; }
        }

        /// <summary>
        /// Null when the current view is not a WinForms control; EnumerateCurrentViewControls and
        /// ActivateActWindow both handle that case.
        /// </summary>
        public Control CurrentViewControl
        {
            get { return _application.CurrentView as Control; }
        }

        /// <summary>
        /// Attaches the same handler and image to all six toolbar kinds, each under its own unique
        /// command name; a toolbar whose name cannot be resolved is skipped quietly, and a button
        /// already on its toolbar is only rebound, so repeated calls add no duplicates.
        /// </summary>
        public void AttachToolbarButtons(CommandHandler handler, Image image)
        {
            AttachToolbarButton(
                ToolbarTarget.ContactDetail,
                "LormeVio.Contact.Detail",
                "LormeVio",
                "LormeVio Kontakt wählen",
                image,
                handler);

            AttachToolbarButton(
                ToolbarTarget.CompanyDetail,
                "LormeVio.Company.Detail",
                "LormeVio",
                "LormeVio Firma wählen",
                image,
                handler);

            AttachToolbarButton(
                ToolbarTarget.GroupDetail,
                "LormeVio.Group.Detail",
                "LormeVio",
                "LormeVio Gruppe wählen",
                image,
                handler);

            AttachToolbarButton(
                ToolbarTarget.ContactList,
                "LormeVio.Contact.List",
                "LormeVio",
                "LormeVio Kontakt wählen",
                image,
                handler);

            AttachToolbarButton(
                ToolbarTarget.CompanyList,
                "LormeVio.Company.List",
                "LormeVio",
                "LormeVio Firma wählen",
                image,
                handler);

            AttachToolbarButton(
                ToolbarTarget.GroupList,
                "LormeVio.Group.List",
                "LormeVio",
                "LormeVio Gruppe wählen",
                image,
                handler);
        }

        /// <summary>
        /// Works on a copy of the list, and each button has its own try block, so one failing
        /// removal is logged and the rest still run; the list is cleared at the end whether or not
        /// every removal succeeded.
        /// </summary>
        public void RemoveToolbarButtons()
        {
            foreach (Tuple<string, string> registered in _registeredButtons.ToArray())
            {
                try
                {
                    if (String.IsNullOrWhiteSpace(registered.Item1))
                    {
                        continue;
                    }

                    // The command is revoked before the control is looked up, so the handler is
                    // detached even if finding or removing the control then throws.
                    _application.RevokeCommand(registered.Item2);

                    CommandBarControl control = _application.Explorer.CommandBarCollection[registered.Item1].ControlCollection[registered.Item2];
                    _application.Explorer.CommandBarCollection[registered.Item1].ControlCollection.Remove(control);
                }
                catch (Exception ex)
                {
                    PluginLogger.Error("Toolbar button could not be removed.", ex);
                }
            }

            _registeredButtons.Clear();
        }

        /// <summary>
        /// Builds the picker list: numbers of the current record first, then for a contact the
        /// numbers of its linked company flagged as related. Returns an empty array when no
        /// contact, company or group is current.
        /// </summary>
        public IReadOnlyList<PhoneSelectionOption> GetCurrentPhoneOptions()
        {
            CurrentEntity entity = GetCurrentEntity();
            if (entity == null)
            {
                return Array.Empty<PhoneSelectionOption>();
            }

            var options = new List<PhoneSelectionOption>();
            AppendPhoneOptions(options, entity, false);

            CurrentEntity relatedCompany;
            if (TryGetRelatedCompanyEntity(entity, out relatedCompany))
            {
                AppendPhoneOptions(options, relatedCompany, true);
            }

            // Entries are grouped on type, ID, field name and number, joined with "|" and compared
            // without regard to case; GroupBy keeps first-seen order and First keeps the earliest
            // entry. Sorting then puts contacts (0) before companies (1) before anything else (2),
            // then orders by display name, field label and number in the current culture.
            return options
                .GroupBy(option => string.Join("|", new[] { option.EntityType ?? string.Empty, option.EntityId ?? string.Empty, option.FieldName ?? string.Empty, option.PhoneNumber ?? string.Empty }), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(option => GetEntitySortOrder(option.EntityType))
                .ThenBy(option => option.DisplayName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(option => option.FieldLabel ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(option => option.PhoneNumber ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Opens a contact or company by its type and ID and always sets message, to an error text
        /// on failure or a confirmation on success. Type matching trims and ignores case, so "
        /// Contact " works; an ID that is blank, not a GUID or the empty GUID is rejected before
        /// any lookup.
        /// </summary>
        public bool TryOpenEntity(string entityType, string entityId, out string message)
        {
            message = null;

            if (string.IsNullOrWhiteSpace(entityType) || string.IsNullOrWhiteSpace(entityId))
            {
                message = "ACT!-Navigation benötigt Entity-Typ und Entity-ID.";
                return false;
            }

            Guid guid;
            if (!Guid.TryParse(entityId.Trim(), out guid) || guid == Guid.Empty)
            {
                message = "ACT!-Navigation hat eine ungültige Entity-ID erhalten.";
                return false;
            }

            // Only "contact" and "company" are handled; "group" and any other type fall to the
            // default case and return false.
            switch ((entityType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "contact":
                    Contact contact = LoadContactById(guid);
                    if (contact == null)
                    {
                        message = "Der ACT!-Kontakt konnte nicht geladen werden.";
                        return false;
                    }

                    // TryShowContact has already set message to the error text, so it is returned
                    // unchanged.
                    if (!TryShowContact(contact, out message))
                    {
                        return false;
                    }

                    message = "ACT!-Kontakt wurde geöffnet.";
                    return true;

                case "company":
                    Company company = LoadCompanyById(guid);
                    if (company == null)
                    {
                        message = "Die ACT!-Firma konnte nicht geladen werden.";
                        return false;
                    }

                    if (!TryShowCompany(company, out message))
                    {
                        return false;
                    }

                    message = "ACT!-Firma wurde geöffnet.";
                    return true;

                default:
                    message = "Der Entity-Typ '" + entityType + "' wird für ACT!-Navigation nicht unterstützt.";
                    return false;
            }
        }

        /// <summary>
        /// Yields the current view's root control and all its descendants depth first, or nothing
        /// when there is no WinForms view; the enumeration is lazy, so the control tree is read
        /// while the caller iterates.
        /// </summary>
        public IEnumerable<Control> EnumerateCurrentViewControls()
        {
            Control root = CurrentViewControl;
            if (root == null)
            {
                yield break;
            }

            foreach (Control control in EnumerateControls(root))
            {
                yield return control;
            }
        }

        /// <summary>
        /// Turns one on-screen control into a phone option when it is one of the three known
        /// picklist field types, its field descriptor has the phone data type, and its text box
        /// holds non-blank text. The option is tied to the current entity, not to the control's own
        /// record, and hostControl is where the caller can place UI next to the field.
        /// </summary>
        public bool TryCreatePhoneOptionFromControl(Control control, out Control hostControl, out PhoneSelectionOption option)
        {
            hostControl = null;
            option = null;

            if (control == null || !IsPhoneFieldControl(control))
            {
                return false;
            }

            object descriptor = GetFieldDescriptor(control);
            if (descriptor == null || !IsPhoneDescriptor(descriptor))
            {
                return false;
            }

            TextBox textBox = FindEmbeddedTextBox(control);
            // The number is taken as typed in the field, not read and formatted from the database
            // as ReadPhoneNumber does, so no country code prefix is added here.
            string phoneNumber = textBox == null ? null : textBox.Text;
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                return false;
            }

            CurrentEntity entity = GetCurrentEntity();
            if (entity == null)
            {
                return false;
            }

            option = new PhoneSelectionOption
            {
                EntityType = entity.EntityType,
                EntityId = entity.EntityId,
                DisplayName = entity.DisplayName,
                FieldName = GetDescriptorName(descriptor),
                FieldLabel = GetDescriptorDisplayName(descriptor, GetDescriptorName(descriptor)),
                PhoneNumber = phoneNumber.Trim()
            };

            // The host is the text box's parent when there is a text box, falling back to the
            // field control itself when that parent is null.
            hostControl = textBox == null ? control : textBox.Parent ?? control;
            return hostControl != null;
        }

        /// <summary>
        /// Toolbar and field images use fixed pixel sizes; the grid and marker images below are
        /// scaled for the screen DPI.
        /// </summary>
        public Image CreateToolbarImage()
        {
            return CreateToolbarPhoneBadgeImage(22, 22);
        }

        public Image CreateFieldImage()
        {
            return CreateFieldPhoneOutlineImage(17, 17);
        }

        public Image CreateDialogActionImage()
        {
            return CreatePhoneBadgeImage(34, 34);
        }

        public Image CreateGridDialImage()
        {
            int size = ScaleForDpi(36);
            return CreatePhoneBadgeImage(size, size);
        }

        public Image CreateContactMarkerImage()
        {
            int size = ScaleForDpi(36);
            return CreateEntityMarkerImage("contact", size, size);
        }

        public Image CreateCompanyMarkerImage()
        {
            int size = ScaleForDpi(36);
            return CreateEntityMarkerImage("company", size, size);
        }

        /// <summary>
        /// Scales a size given at 96 DPI to the screen's horizontal DPI and never returns less than
        /// the input: 36 at 144 DPI gives 54, at 96 DPI it stays 36. If a screen Graphics cannot be
        /// made, the design size is returned.
        /// </summary>
        private static int ScaleForDpi(int designPx)
        {
            try
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    return Math.Max(designPx, (int)(designPx * graphics.DpiX / 96f));
                }
            }
            catch
            {
                return designPx;
            }
        }

        /// <summary>
        /// Loads the embedded .ico resource, falling back to the system application icon when the
        /// resource is missing or cannot be read. Either way a clone is returned, so the caller
        /// owns and can dispose the icon without affecting the stream-based original or the shared
        /// system icon.
        /// </summary>
        public Icon CreateWindowIcon()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LormeVio.ActPlugin.Assets.LormeVio.ico"))
                {
                    if (stream == null)
                    {
                        return (Icon)SystemIcons.Application.Clone();
                    }

                    // The icon built from the stream is disposed at the end of this block, which
                    // is why a clone is handed back.
                    using (Icon icon = new Icon(stream))
                    {
                        return (Icon)icon.Clone();
                    }
                }
            }
            catch
            {
                return (Icon)SystemIcons.Application.Clone();
            }
        }

        /// <summary>
        /// Adds one button to the toolbar matching target, or rebinds the handler when a control
        /// with this unique name is already there. The command is registered before the button is
        /// added, and every error is logged instead of thrown so the other toolbars still get their
        /// buttons.
        /// </summary>
        private void AttachToolbarButton(ToolbarTarget target, string uniqueName, string caption, string tooltip, Image image, CommandHandler handler)
        {
            string toolbarName = ResolveToolbarName(target);
            if (string.IsNullOrWhiteSpace(toolbarName))
            {
                return;
            }

            try
            {
                if (ButtonExists(toolbarName, uniqueName))
                {
                    RebindToolbarCommand(uniqueName, handler);
                    TrackRegisteredButton(toolbarName, uniqueName);
                    return;
                }

                // The same image is passed for both image arguments of the button.
                var button = new CommandBarButton(caption, tooltip, null, uniqueName, image, image)
                {
                    DisplayStyle = CommandBarControl.ItemDisplayStyle.ImageAndText
                };

                RebindToolbarCommand(uniqueName, handler);
                _application.Explorer.CommandBarCollection[toolbarName].ControlCollection.Add(button);
                TrackRegisteredButton(toolbarName, uniqueName);
            }
            catch (Exception ex)
            {
                PluginLogger.Error("Toolbar button could not be attached to " + toolbarName, ex);
            }
        }

        /// <summary>
        /// Any exception from the indexer lookups, such as a missing toolbar or control, counts as
        /// the button not existing.
        /// </summary>
        private bool ButtonExists(string toolbarName, string uniqueName)
        {
            try
            {
                return _application.Explorer.CommandBarCollection[toolbarName].ControlCollection[uniqueName] != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Revokes any earlier registration under this name before registering the handler again; a
        /// failing revoke, for example when nothing was registered yet, is ignored so registration
        /// still runs.
        /// </summary>
        private void RebindToolbarCommand(string uniqueName, CommandHandler handler)
        {
            try
            {
                _application.RevokeCommand(uniqueName);
            }
            catch
            {
            }

            _application.RegisterCommand(uniqueName, handler, RegisterType.Update);
        }

        private void TrackRegisteredButton(string toolbarName, string uniqueName)
        {
            if (_registeredButtons.Any(item =>
                    string.Equals(item.Item1, toolbarName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Item2, uniqueName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _registeredButtons.Add(Tuple.Create(toolbarName, uniqueName));
        }

        /// <summary>
        /// Maps a toolbar kind to the name of a command bar that exists now by checking known
        /// German and English captions. The first command bar in collection order whose name
        /// exactly matches a candidate wins (ArrayList.Contains uses string equality, so case
        /// matters); an empty string means none matched.
        /// </summary>
        private string ResolveToolbarName(ToolbarTarget target)
        {
            var candidates = new ArrayList();

            switch (target)
            {
                case ToolbarTarget.ContactDetail:
                    candidates.Add("Symboll. Kontaktdetail");
                    candidates.Add("Kontaktdetail-Symb.");
                    candidates.Add("Symbolleiste Kontaktdetail");
                    candidates.Add("Contact Detail Toolbar");
                    break;
                case ToolbarTarget.CompanyDetail:
                    candidates.Add("Firmendetails - Symbolleiste");
                    candidates.Add("Firmenlistedetail Symbolleiste");
                    candidates.Add("Company Detail Toolbar");
                    break;
                case ToolbarTarget.GroupDetail:
                    candidates.Add("Gruppendetail Symbolleiste");
                    candidates.Add("Group Detail Toolbar");
                    break;
                case ToolbarTarget.ContactList:
                    candidates.Add("Symbolleiste Kontaktliste");
                    candidates.Add("Contact List Toolbar");
                    break;
                case ToolbarTarget.CompanyList:
                    candidates.Add("Firmenliste - Symbolleiste");
                    candidates.Add("Firmenliste Toolbar");
                    candidates.Add("Company List Toolbar");
                    break;
                case ToolbarTarget.GroupList:
                    candidates.Add("Gruppenliste Symbolleiste");
                    candidates.Add("Group List Toolbar");
                    break;
            }

            foreach (CommandBar commandBar in _application.Explorer.CommandBarCollection)
            {
                if (candidates.Contains(commandBar.Name))
                {
                    return commandBar.Name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Recursive pre-order walk: a control is yielded before its children, and children in
        /// their Controls order.
        /// </summary>
        private IEnumerable<Control> EnumerateControls(Control root)
        {
            yield return root;

            foreach (Control child in root.Controls)
            {
                foreach (Control descendant in EnumerateControls(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Recognises phone-capable fields only by the exact full type name of three picklist
        /// controls; subclasses or other field controls are not matched.
        /// </summary>
        private bool IsPhoneFieldControl(Control control)
        {
            string typeName = control.GetType().FullName;
            return string.Equals(typeName, "Act.UI.PickList.NuPicklistControl", StringComparison.Ordinal)
                || string.Equals(typeName, "Act.UI.PickList.CompanyPickListControl", StringComparison.Ordinal)
                || string.Equals(typeName, "Act.UI.PickList.GroupPickListControl", StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers a public DBFieldDescriptor property; otherwise picks the company, group or
        /// contact descriptor property from the control's type name, with any other type falling
        /// back to ContactFieldDescriptor. Returns null when the chosen property does not exist.
        /// </summary>
        private object GetFieldDescriptor(object control)
        {
            PropertyInfo property = control.GetType().GetProperty("DBFieldDescriptor", BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
            {
                return property.GetValue(control, null);
            }

            string typeName = control.GetType().FullName;
            string descriptorProperty = string.Equals(typeName, "Act.UI.PickList.CompanyPickListControl", StringComparison.Ordinal)
                ? "CompanyFieldDescriptor"
                : string.Equals(typeName, "Act.UI.PickList.GroupPickListControl", StringComparison.Ordinal)
                    ? "GroupFieldDescriptor"
                    : "ContactFieldDescriptor";
            return control.GetType().GetProperty(descriptorProperty, BindingFlags.Public | BindingFlags.Instance)?.GetValue(control, null);
        }

        /// <summary>
        /// If the control has a public TextBox property its value is used, and null is returned
        /// when that value is not a TextBox, without searching children; only when there is no such
        /// property is the first TextBox found in a depth-first walk taken.
        /// </summary>
        private TextBox FindEmbeddedTextBox(Control control)
        {
            PropertyInfo property = control.GetType().GetProperty("TextBox", BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
            {
                return property.GetValue(control, null) as TextBox;
            }

            return EnumerateControls(control)
                .OfType<TextBox>()
                .FirstOrDefault();
        }

        /// <summary>
        /// The current contact wins over the current company, which wins over the current group;
        /// null means nothing is current.
        /// </summary>
        private CurrentEntity GetCurrentEntity()
        {
            if (ApplicationState.CurrentContact != null)
            {
                return CurrentEntity.From("contact", ApplicationState.CurrentContact, ReadDisplayName(ApplicationState.CurrentContact));
            }

            if (ApplicationState.CurrentCompany != null)
            {
                return CurrentEntity.From("company", ApplicationState.CurrentCompany, ReadDisplayName(ApplicationState.CurrentCompany));
            }

            if (ApplicationState.CurrentGroup != null)
            {
                return CurrentEntity.From("group", ApplicationState.CurrentGroup, ReadDisplayName(ApplicationState.CurrentGroup));
            }

            return null;
        }

        /// <summary>
        /// Lazily yields the framework's field descriptors for the entity's type that pass
        /// IsPhoneDescriptor; an unknown type yields nothing. Because it is an iterator, the
        /// framework is only called when enumeration starts.
        /// </summary>
        private IEnumerable<object> GetPhoneFieldDescriptors(CurrentEntity entity)
        {
            IEnumerable descriptors;
            switch (entity.EntityType)
            {
                case "contact":
                    descriptors = Framework.Contacts.GetContactFieldDescriptors();
                    break;
                case "company":
                    descriptors = Framework.Companies.GetCompanyFieldDescriptors();
                    break;
                case "group":
                    descriptors = Framework.Groups.GetGroupFieldDescriptors();
                    break;
                default:
                    yield break;
            }

            foreach (object descriptor in descriptors)
            {
                if (descriptor != null && IsPhoneDescriptor(descriptor))
                {
                    yield return descriptor;
                }
            }
        }

        /// <summary>
        /// Reads the stored phone value of one field and returns it in international form where it
        /// can. A formatted number that already starts with "+" is returned as is; with a positive
        /// country code, leading zeros and spaces are dropped and the code is prefixed, so "0221
        /// 12345" with code 49 becomes "+49 221 12345"; otherwise the formatted text is returned. A
        /// missing value or any error yields an empty string, and errors are also logged.
        /// </summary>
        private string ReadPhoneNumber(CurrentEntity entity, string fieldName)
        {
            try
            {
                var phoneField = Framework.PhoneManager.GetPhoneNumberFieldDescriptor(fieldName);
                var phone = phoneField.GetValue(entity.Entity) as PhoneNumber;
                if (phone == null)
                {
                    return string.Empty;
                }

                string number = phone.FormattedNumber == null ? string.Empty : phone.FormattedNumber.Trim();
                if (!string.IsNullOrWhiteSpace(number) && number.StartsWith("+", StringComparison.Ordinal))
                {
                    return number;
                }

                if (phone.CountryCode > 0 && !string.IsNullOrWhiteSpace(number))
                {
                    return "+" + phone.CountryCode.ToString() + " " + number.TrimStart('0', ' ');
                }

                return number;
            }
            catch (Exception ex)
            {
                PluginLogger.Error("Phone number could not be read for field " + fieldName, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries FullName, Company, CompanyName, GroupName and Name in that order and returns the
        /// first non-blank string value; an object with none of them falls back to its ToString
        /// text.
        /// </summary>
        private static string ReadDisplayName(object entity)
        {
            foreach (string propertyName in new[] { "FullName", "Company", "CompanyName", "GroupName", "Name" })
            {
                PropertyInfo property = entity.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                {
                    continue;
                }

                string value = property.GetValue(entity, null) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return entity.ToString();
        }

        /// <summary>
        /// A descriptor is a phone field only if it has a public ACTFieldType property whose value
        /// is the FieldDataType enum with the PhoneNumber value; a missing property or a value of
        /// another type gives false.
        /// </summary>
        private static bool IsPhoneDescriptor(object descriptor)
        {
            PropertyInfo property = descriptor.GetType().GetProperty("ACTFieldType", BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                return false;
            }

            object value = property.GetValue(descriptor, null);
            if (value is FieldDataType)
            {
                return (FieldDataType)value == FieldDataType.PhoneNumber;
            }

            return false;
        }

        private static string GetDescriptorName(object descriptor)
        {
            PropertyInfo property = descriptor.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
            string value = property == null ? null : property.GetValue(descriptor, null) as string;
            return value ?? string.Empty;
        }

        /// <summary>
        /// A blank or missing DisplayName falls back to the given text, which the callers pass as
        /// the field's internal name.
        /// </summary>
        private static string GetDescriptorDisplayName(object descriptor, string fallback)
        {
            PropertyInfo property = descriptor.GetType().GetProperty("DisplayName", BindingFlags.Public | BindingFlags.Instance);
            string value = property == null ? null : property.GetValue(descriptor, null) as string;
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Adds one option per phone field of the entity that holds a non-blank number, copying the
        /// entity's type, ID and name into each and setting the related-company flag as given.
        /// </summary>
        private void AppendPhoneOptions(List<PhoneSelectionOption> options, CurrentEntity entity, bool isRelatedCompanyNumber)
        {
            foreach (object descriptor in GetPhoneFieldDescriptors(entity))
            {
                string fieldName = GetDescriptorName(descriptor);
                string phoneNumber = ReadPhoneNumber(entity, fieldName);
                if (string.IsNullOrWhiteSpace(phoneNumber))
                {
                    continue;
                }

                options.Add(new PhoneSelectionOption
                {
                    EntityType = entity.EntityType,
                    EntityId = entity.EntityId,
                    DisplayName = entity.DisplayName,
                    FieldName = fieldName,
                    FieldLabel = GetDescriptorDisplayName(descriptor, fieldName),
                    PhoneNumber = phoneNumber,
                    IsRelatedCompanyNumber = isRelatedCompanyNumber
                });
            }
        }

        /// <summary>
        /// Only a contact can have a related company. The company ID comes from the application's
        /// current contact when it has one, otherwise from a CompanyID property read on the entity
        /// by reflection; an empty ID or a company that cannot be loaded gives false.
        /// </summary>
        private bool TryGetRelatedCompanyEntity(CurrentEntity entity, out CurrentEntity relatedCompany)
        {
            relatedCompany = null;

            if (entity == null || !string.Equals(entity.EntityType, "contact", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Guid companyId = Guid.Empty;
            if (ApplicationState.CurrentContact != null && ApplicationState.CurrentContact.CompanyID != Guid.Empty)
            {
                companyId = ApplicationState.CurrentContact.CompanyID;
            }
            else
            {
                companyId = TryReadGuidProperty(entity.Entity, "CompanyID");
            }

            if (companyId == Guid.Empty)
            {
                return false;
            }

            Company company = LoadCompanyById(companyId);
            if (company == null)
            {
                return false;
            }

            relatedCompany = CurrentEntity.From("company", company, ReadDisplayName(company));
            return true;
        }

        /// <summary>
        /// Returns Guid.Empty for a null instance, a blank name, a missing property, a value that
        /// is not a Guid or any reflection error, so callers only need to compare against
        /// Guid.Empty.
        /// </summary>
        private static Guid TryReadGuidProperty(object instance, string propertyName)
        {
            if (instance == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return Guid.Empty;
            }

            try
            {
                PropertyInfo property = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                {
                    return Guid.Empty;
                }

                object value = property.GetValue(instance, null);
                return value is Guid ? (Guid)value : Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        private static int GetEntitySortOrder(string entityType)
        {
            if (string.Equals(entityType, "contact", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(entityType, "company", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Returns the current contact directly when its ID matches, without a database query.
        /// Otherwise it calls GetContactsByID with a null first argument; only if that call throws
        /// is the reflection lookup tried, while an empty result simply gives null.
        /// </summary>
        private Contact LoadContactById(Guid entityId)
        {
            if (ApplicationState.CurrentContact != null && ApplicationState.CurrentContact.ID == entityId)
            {
                return ApplicationState.CurrentContact;
            }

            try
            {
                return Framework.Contacts.GetContactsByID(null, entityId).OfType<Contact>().FirstOrDefault();
            }
            catch
            {
                return LoadEntityById<Contact>(Framework.Contacts, "GetContactsByID", entityId);
            }
        }

        /// <summary>
        /// Same lookup order as LoadContactById, applied to companies: the current company if its
        /// ID matches, then GetCompaniesByID, then the reflection lookup only when that call
        /// throws.
        /// </summary>
        private Company LoadCompanyById(Guid entityId)
        {
            if (ApplicationState.CurrentCompany != null && ApplicationState.CurrentCompany.ID == entityId)
            {
                return ApplicationState.CurrentCompany;
            }

            try
            {
                return Framework.Companies.GetCompaniesByID(null, entityId).OfType<Company>().FirstOrDefault();
            }
            catch
            {
                return LoadEntityById<Company>(Framework.Companies, "GetCompaniesByID", entityId);
            }
        }

        /// <summary>
        /// Tries every public instance overload of methodName (name matched without regard to
        /// case), fewest parameters first. Overloads whose arguments cannot be built or whose call
        /// throws are skipped, and the first one whose result holds a TEntity wins; null when none
        /// does.
        /// </summary>
        private static TEntity LoadEntityById<TEntity>(object manager, string methodName, Guid entityId) where TEntity : class
        {
            MethodInfo[] methods = manager.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(item => string.Equals(item.Name, methodName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.GetParameters().Length)
                .ToArray();

            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] args;
                if (!TryBuildLookupArguments(parameters, entityId, out args))
                {
                    continue;
                }

                object result;
                try
                {
                    result = method.Invoke(manager, args);
                }
                catch
                {
                    continue;
                }

                TEntity entity = FirstEntity<TEntity>(result);
                if (entity != null)
                {
                    return entity;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills each parameter in priority order: its declared default value, then the ID for a
        /// Guid, a one-element array for Guid[], and null for reference or Nullable types. A
        /// parameter with a default always gets that default, even if it is a Guid. Example:
        /// (object filter, Guid id) gives { null, id }, while a parameter of a non-nullable value
        /// type other than Guid without a default rejects the overload.
        /// </summary>
        private static bool TryBuildLookupArguments(ParameterInfo[] parameters, Guid entityId, out object[] args)
        {
            args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                if (parameter.HasDefaultValue)
                {
                    args[i] = parameters[i].DefaultValue;
                    continue;
                }

                if (parameter.ParameterType == typeof(Guid))
                {
                    args[i] = entityId;
                    continue;
                }

                if (parameter.ParameterType.IsArray && parameter.ParameterType.GetElementType() == typeof(Guid))
                {
                    args[i] = new[] { entityId };
                    continue;
                }

                if (!parameter.ParameterType.IsValueType || Nullable.GetUnderlyingType(parameter.ParameterType) != null)
                {
                    args[i] = null;
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts either a single TEntity or any enumerable, returning the first item of type
        /// TEntity; other results, including null, give null.
        /// </summary>
        private static TEntity FirstEntity<TEntity>(object result) where TEntity : class
        {
            TEntity single = result as TEntity;
            if (single != null)
            {
                return single;
            }

            IEnumerable enumerable = result as IEnumerable;
            if (enumerable == null)
            {
                return null;
            }

            foreach (object item in enumerable)
            {
                TEntity entity = item as TEntity;
                if (entity != null)
                {
                    return entity;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows the contact in the Act UI and then brings the main window forward. On failure the
        /// innermost exception's message is put into the error text.
        /// </summary>
        private bool TryShowContact(Contact contact, out string message)
        {
            message = null;
            try
            {
                _application.UIContactManager.ShowContact(contact);
                ActivateActWindow();
                return true;
            }
            catch (Exception ex)
            {
                message = "ACT!-Datensatz konnte nicht angezeigt werden: " + ex.GetBaseException().Message;
                return false;
            }
        }

        private bool TryShowCompany(Company company, out string message)
        {
            message = null;
            try
            {
                _application.UICompanyManager.ShowCompany(company);
                ActivateActWindow();
                return true;
            }
            catch (Exception ex)
            {
                message = "ACT!-Datensatz konnte nicht angezeigt werden: " + ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Finds a window to bring forward: the form holding the current view, else the first
        /// visible owner-less open form, else any visible form. A minimized window is restored,
        /// then both the WinForms calls and the Win32 restore and foreground calls are made; any
        /// error is swallowed, so a failure here never fails the navigation that called it.
        /// </summary>
        private void ActivateActWindow()
        {
            try
            {
                Form form = CurrentViewControl?.FindForm();
                form = form ?? System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Visible && item.Owner == null);
                form = form ?? System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Visible);
                if (form == null)
                {
                    return;
                }

                if (form.WindowState == FormWindowState.Minimized)
                {
                    form.WindowState = FormWindowState.Normal;
                }

                form.Show();
                form.BringToFront();
                form.Activate();
                if (form.Handle != IntPtr.Zero)
                {
                    ShowWindowAsync(form.Handle, SwRestore);
                    SetForegroundWindow(form.Handle);
                }
            }
            catch
            {
            }
        }


        private static Image CreateToolbarPhoneBadgeImage(int width, int height)
        {
            return CreateSimpleToolbarHandsetImage(width, height);
        }

        /// <summary>
        /// Draws the toolbar icon: the receiver shape in the middle 78% of the bitmap, enlarged by
        /// 1.08 about its centre, filled with a semi-transparent blue and outlined in a darker
        /// blue. The pen width is 4% of the smaller side but at least 0.8, so at 22 px it is 0.88.
        /// </summary>
        private static Image CreateSimpleToolbarHandsetImage(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);

                using (GraphicsPath receiver = CreateScaledFaviconReceiverPath(new RectangleF(width * 0.10f, height * 0.10f, width * 0.78f, height * 0.78f), 1.08f, 0f, 0f))
                using (var fill = new SolidBrush(Color.FromArgb(136, 11, 103, 208)))
                using (var pen = new Pen(Color.FromArgb(176, 9, 74, 152), Math.Max(0.8f, Math.Min(width, height) * 0.04f)))
                {
                    pen.LineJoin = LineJoin.Round;
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    graphics.FillPath(fill, receiver);
                    graphics.DrawPath(pen, receiver);
                }
            }

            return bitmap;
        }

        private static Image CreateModernFieldHandsetImage(int width, int height)
        {
            return CreateStandalonePhoneHandsetImage(width, height);
        }

        private static Image CreateDialogPhoneActionImage(int width, int height)
        {
            return CreateStandalonePhoneHandsetImage(width, height);
        }

        /// <summary>
        /// Draws the company marker for "company" (case ignored) and the contact marker for any
        /// other type, both in one solid blue on a transparent bitmap.
        /// </summary>
        private static Image CreateEntityMarkerImage(string entityType, int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);

                using (var brush = new SolidBrush(Color.FromArgb(20, 87, 173)))
                {
                    if (string.Equals(entityType, "company", StringComparison.OrdinalIgnoreCase))
                    {
                        DrawCompanyMarker(graphics, brush, width, height);
                    }
                    else
                    {
                        DrawContactMarker(graphics, brush, width, height);
                    }
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Draws a rounded badge with a diagonal blue gradient, a thin border, a white glow over
        /// the top part and a white receiver inside. Bounds are inset by 0.75 px so the 1 px border
        /// is not clipped at the edges; the corner radius is 26% of the smaller side but at least
        /// 4, so a 34 px badge has radius 8.84.
        /// </summary>
        private static Image CreatePhoneBadgeImage(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);

                var bounds = new RectangleF(0.75f, 0.75f, width - 1.5f, height - 1.5f);
                float radius = Math.Max(4f, Math.Min(width, height) * 0.26f);

                using (GraphicsPath pill = CreateRoundedRectanglePath(bounds, radius))
                using (var backgroundBrush = new LinearGradientBrush(Rectangle.Round(bounds), Color.FromArgb(30, 176, 255), Color.FromArgb(10, 63, 143), 55f))
                using (var borderPen = new Pen(Color.FromArgb(9, 58, 136), 1f))
                using (var glowBrush = new LinearGradientBrush(new RectangleF(bounds.X + 1f, bounds.Y + 1f, bounds.Width - 2f, bounds.Height * 0.44f), Color.FromArgb(96, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                {
                    graphics.FillPath(backgroundBrush, pill);
                    graphics.DrawPath(borderPen, pill);

                    // The glow covers the top 42% of the badge and uses a radius one less than the
                    // badge's, at least 3, so it sits just inside the border.
                    using (GraphicsPath glow = CreateRoundedRectanglePath(new RectangleF(bounds.X + 1.2f, bounds.Y + 1.2f, bounds.Width - 2.4f, bounds.Height * 0.42f), Math.Max(3f, radius - 1f)))
                    {
                        graphics.FillPath(glowBrush, glow);
                    }

                    // The receiver area starts 5% of the bitmap size in from the badge bounds and
                    // spans 88% of the bitmap.
                    DrawBadgePhoneReceiver(graphics, new RectangleF(bounds.X + width * 0.05f, bounds.Y + height * 0.05f, width * 0.88f, height * 0.88f));
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Draws a stand-alone receiver: a translucent shadow copy shifted right and down, then the
        /// gradient-filled shape, a near-white outline and a thinner blue shade line, in that order
        /// so each layer sits on the one before.
        /// </summary>
        private static Image CreateStandalonePhoneHandsetImage(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);


                using (GraphicsPath receiver = CreateScaledFaviconReceiverPath(new RectangleF(width * 0.06f, height * 0.06f, width * 0.84f, height * 0.84f), 1.16f, -0.01f, 0.01f))
                using (GraphicsPath shadow = (GraphicsPath)receiver.Clone())
                using (var shadowBrush = new SolidBrush(Color.FromArgb(58, 12, 58, 123)))
                using (var fill = new LinearGradientBrush(new Rectangle(0, 0, width, height), Color.FromArgb(30, 176, 255), Color.FromArgb(10, 63, 143), 50f))
                using (var outline = new Pen(Color.FromArgb(238, 255, 255, 255), Math.Max(1.05f, Math.Min(width, height) * 0.045f)))
                using (var shade = new Pen(Color.FromArgb(96, 8, 66, 146), Math.Max(0.85f, Math.Min(width, height) * 0.03f)))
                {
                    using (var matrix = new Matrix())
                    {
                        // The shadow offset is about 3% of the size but at least 0.7 px across and
                        // 0.75 px down, so it stays visible on small icons.
                        matrix.Translate(Math.Max(0.7f, width * 0.026f), Math.Max(0.75f, height * 0.03f));
                        shadow.Transform(matrix);
                    }

                    graphics.FillPath(shadowBrush, shadow);
                    graphics.FillPath(fill, receiver);
                    graphics.DrawPath(outline, receiver);
                    graphics.DrawPath(shade, receiver);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Draws only the receiver's outline, with no fill, for placement next to a field. The pen
        /// is 5.5% of the smaller side but at least 1.15, so at 17 px the minimum applies.
        /// </summary>
        private static Image CreateFieldPhoneOutlineImage(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);

                using (GraphicsPath receiver = CreateScaledFaviconReceiverPath(new RectangleF(width * 0.12f, height * 0.12f, width * 0.72f, height * 0.72f), 1.10f, 0f, 0f))
                using (var pen = new Pen(Color.FromArgb(168, 11, 103, 208), Math.Max(1.15f, Math.Min(width, height) * 0.055f)))
                {
                    pen.LineJoin = LineJoin.Round;
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    graphics.DrawPath(pen, receiver);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Draws the white receiver used inside the badge, over a translucent shadow shifted by at
        /// least 0.5 px, with a thin blue line around the shape.
        /// </summary>
        private static void DrawBadgePhoneReceiver(Graphics graphics, RectangleF bounds)
        {

            using (GraphicsPath receiver = CreateScaledFaviconReceiverPath(bounds, 1.14f, -0.01f, 0.01f))
            using (GraphicsPath shadow = (GraphicsPath)receiver.Clone())
            using (var shadowBrush = new SolidBrush(Color.FromArgb(54, 8, 49, 111)))
            using (var fillBrush = new SolidBrush(Color.White))
            using (var bodyShadePen = new Pen(Color.FromArgb(74, 6, 63, 143), Math.Max(0.7f, Math.Min(bounds.Width, bounds.Height) * 0.03f)))
            {
                using (var matrix = new Matrix())
                {
                    matrix.Translate(Math.Max(0.5f, bounds.Width * 0.025f), Math.Max(0.5f, bounds.Height * 0.03f));
                    shadow.Transform(matrix);
                }

                graphics.FillPath(shadowBrush, shadow);
                graphics.FillPath(fillBrush, receiver);
                graphics.DrawPath(bodyShadePen, receiver);
            }
        }


        /// <summary>
        /// Builds the receiver shape in bounds and then scales it about the centre of bounds and
        /// moves it by fractions of the bounds size. The appended matrix steps move the centre to
        /// the origin, scale, then move back plus the offset: with bounds 0,0,20,20 and scale 1.1,
        /// the corner point (0,0) becomes (-1,-1), and an offset ratio of -0.01 moves it another
        /// 0.2 px left.
        /// </summary>
        private static GraphicsPath CreateScaledFaviconReceiverPath(RectangleF bounds, float scale, float offsetXRatio, float offsetYRatio)
        {
            GraphicsPath path = CreateFaviconReceiverPath(bounds);
            float centerX = bounds.X + bounds.Width / 2f;
            float centerY = bounds.Y + bounds.Height / 2f;
            using (var matrix = new Matrix())
            {
                matrix.Translate(-centerX, -centerY, MatrixOrder.Append);
                matrix.Scale(scale, scale, MatrixOrder.Append);
                matrix.Translate(centerX + bounds.Width * offsetXRatio, centerY + bounds.Height * offsetYRatio, MatrixOrder.Append);
                path.Transform(matrix);
            }
            return path;
        }

        /// <summary>
        /// Draws a head circle 34% of the smaller side (at least 5 px), centred horizontally near
        /// the top, and below it a shoulder shape made from a 140-degree arc of an ellipse, closed
        /// by a straight chord.
        /// </summary>
        private static void DrawContactMarker(Graphics graphics, Brush brush, int width, int height)
        {
            float headSize = Math.Max(5f, Math.Min(width, height) * 0.34f);
            float headX = (width - headSize) / 2f;
            float headY = height * 0.10f;
            graphics.FillEllipse(brush, headX, headY, headSize, headSize);

            using (var path = new GraphicsPath())
            {
                path.AddArc(width * 0.16f, height * 0.42f, width * 0.68f, height * 0.42f, 200f, 140f);
                path.CloseFigure();
                graphics.FillPath(brush, path);
            }
        }

        /// <summary>
        /// Draws a building block, a small block on top and a wide base bar, then cuts two rows of
        /// three light windows. Columns start at 26%, 47% and 68% of the width, so the last window
        /// ends at 79%, inside the building's right edge at 82%.
        /// </summary>
        private static void DrawCompanyMarker(Graphics graphics, Brush brush, int width, int height)
        {
            float buildingLeft = width * 0.18f;
            float buildingTop = height * 0.20f;
            float buildingWidth = width * 0.64f;
            float buildingHeight = height * 0.62f;

            graphics.FillRectangle(brush, buildingLeft, buildingTop, buildingWidth, buildingHeight);
            graphics.FillRectangle(brush, width * 0.44f, height * 0.08f, width * 0.16f, height * 0.14f);
            graphics.FillRectangle(brush, width * 0.12f, height * 0.82f, width * 0.76f, height * 0.08f);

            using (var windowBrush = new SolidBrush(Color.FromArgb(244, 247, 251)))
            {
                float windowWidth = width * 0.11f;
                float windowHeight = height * 0.11f;
                float gapX = width * 0.10f;
                float gapY = height * 0.10f;
                float startX = width * 0.26f;
                float startY = height * 0.30f;

                for (int row = 0; row < 2; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        graphics.FillRectangle(
                            windowBrush,
                            startX + column * (windowWidth + gapX),
                            startY + row * (windowHeight + gapY),
                            windowWidth,
                            windowHeight);
                    }
                }
            }
        }

        /// <summary>
        /// The receiver outline is defined on a 64 by 64 design grid, and the local Scale function
        /// maps each grid point linearly into bounds, so the shape stretches when bounds are not
        /// square. The figure is a closed chain of Bezier curves and straight segments, each
        /// starting where the previous one ended.
        /// </summary>
        private static GraphicsPath CreateFaviconReceiverPath(RectangleF bounds)
        {
            PointF Scale(float x, float y)
            {
                return new PointF(
                    bounds.X + (x / 64f) * bounds.Width,
                    bounds.Y + (y / 64f) * bounds.Height);
            }

            var path = new GraphicsPath();
            path.StartFigure();
            path.AddBezier(Scale(22.6f, 16.8f), Scale(21.6f, 17.78f), Scale(21.08f, 19.16f), Scale(21.2f, 20.56f));
            path.AddBezier(Scale(21.2f, 20.56f), Scale(21.65f, 29.51f), Scale(25.47f, 37.59f), Scale(32.1f, 44.22f));
            path.AddBezier(Scale(32.1f, 44.22f), Scale(38.73f, 50.86f), Scale(46.81f, 54.67f), Scale(55.77f, 55.12f));
            path.AddBezier(Scale(55.77f, 55.12f), Scale(57.17f, 55.24f), Scale(58.54f, 54.72f), Scale(59.52f, 53.72f));
            path.AddLine(Scale(59.52f, 53.72f), Scale(62.72f, 50.52f));
            path.AddBezier(Scale(62.72f, 50.52f), Scale(63.87f, 49.38f), Scale(63.88f, 47.52f), Scale(62.72f, 46.37f));
            path.AddLine(Scale(62.72f, 46.37f), Scale(56.54f, 40.19f));
            path.AddBezier(Scale(56.54f, 40.19f), Scale(55.51f, 39.16f), Scale(53.87f, 39.05f), Scale(52.7f, 39.92f));
            path.AddLine(Scale(52.7f, 39.92f), Scale(49.25f, 42.52f));
            path.AddBezier(Scale(49.25f, 42.52f), Scale(48.58f, 43.02f), Scale(47.68f, 43.08f), Scale(46.95f, 42.67f));
            path.AddBezier(Scale(46.95f, 42.67f), Scale(43.75f, 40.91f), Scale(41f, 38.17f), Scale(39.25f, 34.97f));
            path.AddBezier(Scale(39.25f, 34.97f), Scale(38.85f, 34.25f), Scale(38.9f, 33.34f), Scale(39.41f, 32.67f));
            path.AddLine(Scale(39.41f, 32.67f), Scale(42f, 29.21f));
            path.AddBezier(Scale(42f, 29.21f), Scale(42.88f, 28.05f), Scale(42.77f, 26.41f), Scale(41.74f, 25.38f));
            path.AddLine(Scale(41.74f, 25.38f), Scale(29.95f, 13.60f));
            path.AddBezier(Scale(29.95f, 13.60f), Scale(28.80f, 12.45f), Scale(26.93f, 12.45f), Scale(25.79f, 13.60f));
            path.AddLine(Scale(25.79f, 13.60f), Scale(22.6f, 16.8f));
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Builds a rounded rectangle from four corner arcs, running clockwise from the top-left;
        /// GraphicsPath joins consecutive arcs with straight edges and CloseFigure adds the left
        /// edge back to the start.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(RectangleF bounds, float radius)
        {
            float diameter = radius * 2f;
            var path = new GraphicsPath();
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
