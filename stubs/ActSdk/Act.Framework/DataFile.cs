// Stand-in for the ACT! SDK (Act.Framework): the database behind a .pad file, its users, history
// types, histories and activities. A .pad file (<ACTDatabase name="Demo" location="." />) names the
// data file <location>/<name>.xml, relative to the .pad file's folder; LogOn loads the data from it,
// and new histories, activities and contacts are written back to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Framework.Users;

namespace Act.Framework.Database
{
    internal sealed class DataFile
    {
        private readonly string _path;
        private readonly XDocument _document;

        private DataFile(string path)
        {
            _path = path;
            _document = XDocument.Load(path);
        }

        public static DataFile Open(string padFilePath)
        {
            if (string.IsNullOrWhiteSpace(padFilePath) || !File.Exists(padFilePath))
            {
                throw new FileNotFoundException("ACT!-Datenbank (.pad) wurde nicht gefunden: " + padFilePath, padFilePath);
            }

            // This stub reads only the name and location attributes of the .pad file and takes
            // every record from an XML file beside it, whereas ACT! itself uses the .pad file to
            // reach its database server.
            XElement pad = XDocument.Load(padFilePath).Root;
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(padFilePath)), (string)pad.Attribute("location") ?? string.Empty);
            return new DataFile(Path.Combine(folder, (string)pad.Attribute("name") + ".xml"));
        }

        public User FindUser(string userName, string password)
        {
            return Elements("Users")
                .Where(item => string.Equals((string)item.Attribute("userName"), userName, StringComparison.OrdinalIgnoreCase)
                               && ((string)item.Attribute("password") ?? string.Empty) == (password ?? string.Empty))
                .Select(ToUser)
                .FirstOrDefault();
        }

        public void Load(ActFramework framework)
        {
            foreach (XElement item in Elements("Fields"))
            {
                var type = (FieldDataType)Enum.Parse(typeof(FieldDataType), (string)item.Attribute("type"));
                string name = (string)item.Attribute("name");
                string displayName = (string)item.Attribute("displayName");
                switch ((string)item.Attribute("record"))
                {
                    case "Company": framework.Companies.AddField(name, displayName, type); break;
                    case "Group": framework.Groups.AddField(name, displayName, type); break;
                    default: framework.Contacts.AddField(name, displayName, type); break;
                }
            }

            var companyFields = framework.Companies.GetCompanyFieldDescriptors();
            foreach (XElement item in Elements("Companies"))
            {
                framework.Companies.Add(ReadValues(new Company(Id(item, "id"), (string)item.Attribute("name")), item, companyFields));
            }

            var contactFields = framework.Contacts.GetContactFieldDescriptors();
            foreach (XElement item in Elements("Contacts"))
            {
                framework.Contacts.Add(ReadValues(new Contact(Id(item, "id"), (string)item.Attribute("fullName"), Id(item, "companyId")), item, contactFields));
            }

            var groupFields = framework.Groups.GetGroupFieldDescriptors();
            foreach (XElement item in Elements("Groups"))
            {
                var group = ReadValues(new Group(Id(item, "id"), (string)item.Attribute("name")) { Description = (string)item.Attribute("description") }, item, groupFields);
                group.Members.AddRange(framework.Contacts.GetContactsByID(null, item.Elements("Member").Select(member => Id(member, "contactId")).ToArray()));
                framework.Groups.Add(group);
            }

            framework.Users.Users.AddRange(Elements("Users").Select(ToUser));
            framework.Histories.HistoryTypes.AddRange(Elements("HistoryTypes").Select(item => new HistoryType(
                (int)item.Attribute("id"), (string)item.Attribute("name"), (string)item.Attribute("description"))));
            framework.Contacts.Database = framework.Histories.Database = framework.Activities.Database = this;
        }

        /// <summary>Writes a new or changed contact to the data file.</summary>
        public void Save(Contact contact)
        {
            XElement contacts = Section("Contacts");
            contacts.Elements().Where(item => Id(item, "id") == contact.ID).Remove();
            contacts.Add(new XElement("Contact",
                new XAttribute("id", contact.ID), new XAttribute("fullName", contact.FullName ?? string.Empty), new XAttribute("companyId", contact.CompanyID),
                contact.Values.Where(value => value.Value != null).Select(value => new XElement("Value",
                    new XAttribute("field", value.Key),
                    value.Value is PhoneNumber ? new XAttribute("countryCode", ((PhoneNumber)value.Value).CountryCode) : null,
                    value.Value.ToString()))));
            _document.Save(_path);
        }

        /// <summary>Adds a history or activity with the records it belongs to.</summary>
        public void Append(string section, XElement entry, IEnumerable<MutableEntity> records)
        {
            entry.Add(records.Select(record => new XElement(record.GetType().Name, new XAttribute("id", record.ID))));
            Section(section).Add(entry);
            _document.Save(_path);
        }

        private IEnumerable<XElement> Elements(string section)
        {
            return Section(section).Elements();
        }

        private XElement Section(string name)
        {
            XElement section = _document.Root.Element(name);
            if (section == null)
            {
                section = new XElement(name);
                _document.Root.Add(section);
            }

            return section;
        }

        private static T ReadValues<T>(T entity, XElement item, DBFieldDescriptor[] fields) where T : MutableEntity
        {
            foreach (XElement value in item.Elements("Value"))
            {
                DBFieldDescriptor field = fields.FirstOrDefault(candidate => candidate.Name == (string)value.Attribute("field"));
                if (field != null)
                {
                    field.SetValue(entity, field.ACTFieldType == FieldDataType.PhoneNumber
                        ? new PhoneNumber(value.Value, (int?)value.Attribute("countryCode") ?? 0)
                        : (object)value.Value);
                }
            }

            return entity;
        }

        private static User ToUser(XElement item)
        {
            return new User(Id(item, "id"), (string)item.Attribute("userName"), (string)item.Attribute("fullName"), (string)item.Attribute("email"));
        }

        private static Guid Id(XElement item, string attribute)
        {
            Guid id;
            return Guid.TryParse((string)item.Attribute(attribute), out id) ? id : Guid.Empty;
        }
    }
}

namespace Act.Framework.Users
{
    public class User
    {
        public User(Guid id, string userName, string fullName, string email)
        {
            ID = id;
            UserName = userName;
            FullName = fullName;
            Email = email;
        }

        public Guid ID { get; }

        public string UserName { get; }

        public string FullName { get; }

        public string Email { get; }
    }

    public class UserManager
    {
        internal List<User> Users { get; } = new List<User>();

        public User[] GetUsers()
        {
            return Users.ToArray();
        }
    }
}

namespace Act.Framework.Histories
{
    public class HistoryType
    {
        public HistoryType(int id, string name, string description)
        {
            ID = id;
            Name = name;
            Description = description;
        }

        public int ID { get; }

        public string Name { get; }

        public string Description { get; }
    }

    public class History
    {
        internal History(Guid id)
        {
            ID = id;
        }

        public Guid ID { get; }
    }

    public class HistoryManager
    {
        internal List<HistoryType> HistoryTypes { get; } = new List<HistoryType>();

        internal DataFile Database { get; set; }

        public HistoryType[] GetHistoryTypes()
        {
            return HistoryTypes.ToArray();
        }

        /// <summary>Records a history on the given contacts, groups and companies (any may be null) and saves it.</summary>
        public History CreateHistory(Contact[] contacts, Group[] groups, Company[] companies, HistoryType historyType,
            DateTime startTime, DateTime endTime, string regarding, string details, Guid userId)
        {
            var records = (contacts ?? new Contact[0]).Cast<MutableEntity>().Concat(groups ?? new Group[0]).Concat(companies ?? new Company[0]).ToList();
            if (records.Count == 0 || historyType == null)
            {
                throw new ArgumentException("Eine ACT!-Historie braucht einen History-Typ und mindestens einen Kontakt, eine Firma oder eine Gruppe.");
            }

            var history = new History(Guid.NewGuid());
            if (Database != null)
            {
                Database.Append("Histories", new XElement("History",
                    new XAttribute("id", history.ID), new XAttribute("historyTypeId", historyType.ID),
                    new XAttribute("start", startTime.ToString("s", CultureInfo.InvariantCulture)),
                    new XAttribute("end", endTime.ToString("s", CultureInfo.InvariantCulture)),
                    new XAttribute("userId", userId), new XAttribute("regarding", regarding ?? string.Empty),
                    new XElement("Details", details ?? string.Empty)), records);
            }

            return history;
        }
    }
}

namespace Act.Framework.Activities
{
    public class Activity
    {
        internal Activity(Guid id)
        {
            ID = id;
        }

        public Guid ID { get; }
    }

    public class ActivityManager
    {
        internal DataFile Database { get; set; }

        /// <summary>Schedules an activity with the given contacts for a user and saves it.</summary>
        public Activity CreateActivity(Contact[] contacts, DateTime startTime, string regarding, string priority, Guid scheduledForUserId)
        {
            if (contacts == null || contacts.Length == 0)
            {
                throw new ArgumentException("Eine ACT!-Aktivität braucht mindestens einen Kontakt.");
            }

            var activity = new Activity(Guid.NewGuid());
            if (Database != null)
            {
                Database.Append("Activities", new XElement("Activity",
                    new XAttribute("id", activity.ID), new XAttribute("start", startTime.ToString("s", CultureInfo.InvariantCulture)),
                    new XAttribute("scheduledForUserId", scheduledForUserId), new XAttribute("priority", priority ?? string.Empty),
                    new XAttribute("regarding", regarding ?? string.Empty)), contacts);
            }

            return activity;
        }
    }
}
