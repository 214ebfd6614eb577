// Stand-in for the ACT! SDK (Act.Framework): the framework object, the plug-in hook and the field
// types, with only the members the LormeVio plug-in, its host, the connector's SDK path and its
// PowerShell bridge use. Records live in memory; LogOn loads them from the data file of the
// database that a .pad file names (DataFile.cs).
using System;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Framework.Users;

namespace Act.Framework
{
    public class ActFramework
    {
        public ActFramework()
        {
            Contacts = new ContactManager();
            Companies = new CompanyManager();
            Groups = new GroupManager();
            PhoneManager = new PhoneManager(this);
            Histories = new HistoryManager();
            Activities = new ActivityManager();
            Users = new UserManager();
        }

        public ContactManager Contacts { get; }

        public CompanyManager Companies { get; }

        public GroupManager Groups { get; }

        public PhoneManager PhoneManager { get; }

        public HistoryManager Histories { get; }

        public ActivityManager Activities { get; }

        public UserManager Users { get; }

        /// <summary>The user that LogOn signed in; null before.</summary>
        public User CurrentUser { get; private set; }

        /// <summary>
        /// Opens the database that the .pad file names and signs the user in: loads its fields, users,
        /// history types, companies, contacts and groups. New histories, activities and contacts are
        /// written back to its data file.
        /// </summary>
        public void LogOn(string padFilePath, string userName, string password)
        {
            DataFile database = DataFile.Open(padFilePath);
            User user = database.FindUser(userName, password);
            if (user == null)
            {
                throw new UnauthorizedAccessException("ACT!-Anmeldung fehlgeschlagen: Benutzername oder Kennwort ist falsch.");
            }

            database.Load(this);
            CurrentUser = user;
        }
    }
}

namespace Act.Framework.Plugins
{
    public interface IFrameworkPlugin
    {
        void OnLoad(ActFramework actFramework);

        void OnUnLoad();
    }
}

namespace Act.Framework.Database
{
    public enum FieldDataType
    {
        Character,
        PhoneNumber
    }

    /// <summary>A field of one record type; its value is kept on each entity under the field's name.</summary>
    public class DBFieldDescriptor
    {
        public DBFieldDescriptor(string name, string displayName, FieldDataType actFieldType)
        {
            Name = name;
            DisplayName = displayName;
            ACTFieldType = actFieldType;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public FieldDataType ACTFieldType { get; }

        public object GetValue(MutableEntity entity)
        {
            object value;
            return entity.Values.TryGetValue(Name, out value) ? value : null;
        }

        public void SetValue(MutableEntity entity, object value)
        {
            entity.Values[Name] = value;
        }
    }
}

namespace Act.Framework.Phones
{
    public class PhoneNumber
    {
        public PhoneNumber(string formattedNumber, int countryCode)
        {
            FormattedNumber = formattedNumber;
            CountryCode = countryCode;
        }

        public string FormattedNumber { get; }

        public int CountryCode { get; }

        public override string ToString()
        {
            return FormattedNumber;
        }
    }
}
