// Stand-in for the ACT! SDK (Act.Framework): contacts, companies and groups with their managers,
// held in memory, with only the members the LormeVio plug-in, its host, the connector's SDK path and
// its PowerShell bridge use.
using System;
using System.Collections.Generic;
using System.Linq;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Shared;

namespace Act.Framework.MutableEntities
{
    public abstract class MutableEntity
    {
        protected MutableEntity(Guid id)
        {
            ID = id;
        }

        public Guid ID { get; }

        /// <summary>The values of the record's phone fields.</summary>
        public PhoneNumber[] PhoneNumbers
        {
            get { return Values.Values.OfType<PhoneNumber>().ToArray(); }
        }

        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}

namespace Act.Framework.Contacts
{
    public class Contact : MutableEntity
    {
        public Contact(Guid id, string fullName, Guid companyId) : base(id)
        {
            FullName = fullName;
            CompanyID = companyId;
        }

        public string FullName { get; }

        public Guid CompanyID { get; }

        /// <summary>The company, e-mail and mobile field values as properties, which the connector's in-process path reads.</summary>
        public string Company { get { return FieldText("Contact.Company"); } }

        public string Email { get { return FieldText("Contact.Email"); } }

        public string MobilePhone { get { return FieldText("Contact.Mobile"); } }

        private string FieldText(string fieldName)
        {
            return Values.TryGetValue(fieldName, out var value) && value != null ? value.ToString() : null;
        }
    }

    public class ContactManager : EntityManager<Contact>
    {
        public DBFieldDescriptor[] GetContactFieldDescriptors()
        {
            return FieldDescriptors();
        }

        public Contact[] GetContactsByID(object sortCriteria, params Guid[] ids)
        {
            return FindByID(ids);
        }

        public Contact[] GetContacts()
        {
            return All();
        }

        /// <summary>A new contact in the list; its field values are set through the field descriptors, then Update saves it.</summary>
        public Contact CreateContact(string fullName, Guid companyId)
        {
            var contact = new Contact(Guid.NewGuid(), fullName, companyId);
            Add(contact);
            return contact;
        }

        public void Update(Contact contact)
        {
            if (Database != null)
            {
                Database.Save(contact);
            }
        }
    }
}

namespace Act.Framework.Companies
{
    public class Company : MutableEntity
    {
        public Company(Guid id, string name) : base(id)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class CompanyManager : EntityManager<Company>
    {
        public DBFieldDescriptor[] GetCompanyFieldDescriptors()
        {
            return FieldDescriptors();
        }

        public Company[] GetCompaniesByID(object sortCriteria, params Guid[] ids)
        {
            return FindByID(ids);
        }

        public Company[] GetCompanies()
        {
            return All();
        }
    }
}

namespace Act.Framework.Groups
{
    public class Group : MutableEntity
    {
        public Group(Guid id, string name) : base(id)
        {
            Name = name;
        }

        public string Name { get; }

        public string Description { get; set; }

        internal List<Contact> Members { get; } = new List<Contact>();

        /// <summary>The group's member contacts.</summary>
        public Contact[] GetContacts()
        {
            return Members.ToArray();
        }
    }

    public class GroupManager : EntityManager<Group>
    {
        public DBFieldDescriptor[] GetGroupFieldDescriptors()
        {
            return FieldDescriptors();
        }

        public Group[] GetGroups()
        {
            return All();
        }
    }
}

namespace Act.Framework.Phones
{
    public class PhoneManager
    {
        private readonly ActFramework _framework;

        internal PhoneManager(ActFramework framework)
        {
            _framework = framework;
        }

        /// <summary>Finds the phone field of that name among the contact, company and group fields.</summary>
        public DBFieldDescriptor GetPhoneNumberFieldDescriptor(string fieldName)
        {
            DBFieldDescriptor field = _framework.Contacts.GetContactFieldDescriptors()
                .Concat(_framework.Companies.GetCompanyFieldDescriptors())
                .Concat(_framework.Groups.GetGroupFieldDescriptors())
                .FirstOrDefault(item => item.ACTFieldType == FieldDataType.PhoneNumber && string.Equals(item.Name, fieldName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                throw new ArgumentException("No phone field named '" + fieldName + "'.", "fieldName");
            }

            return field;
        }
    }
}

namespace Act.Shared
{
    /// <summary>The in-memory store behind each record manager: its records and its field list.</summary>
    public abstract class EntityManager<TEntity> where TEntity : MutableEntity
    {
        private readonly List<TEntity> _entities = new List<TEntity>();
        private readonly List<DBFieldDescriptor> _fields = new List<DBFieldDescriptor>();

        public void Add(TEntity entity)
        {
            _entities.Add(entity);
        }

        public DBFieldDescriptor AddField(string name, string displayName, FieldDataType type)
        {
            var field = new DBFieldDescriptor(name, displayName, type);
            _fields.Add(field);
            return field;
        }

        protected DBFieldDescriptor[] FieldDescriptors()
        {
            return _fields.ToArray();
        }

        protected TEntity[] FindByID(Guid[] ids)
        {
            return _entities.Where(entity => ids != null && ids.Contains(entity.ID)).ToArray();
        }

        protected TEntity[] All()
        {
            return _entities.ToArray();
        }

        /// <summary>The database that LogOn opened; null for records built in memory.</summary>
        internal DataFile Database { get; set; }
    }
}
