// Stand-in for the ACT! SDK (Act.Framework): contacts, companies and groups with their managers,
// held in memory, with only the members the LormeVio plug-in and its host use.
using System;
using System.Collections.Generic;
using System.Linq;
using Act.Framework.Database;
using Act.Framework.MutableEntities;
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
    }

    public class GroupManager : EntityManager<Group>
    {
        public DBFieldDescriptor[] GetGroupFieldDescriptors()
        {
            return FieldDescriptors();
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
    }
}
