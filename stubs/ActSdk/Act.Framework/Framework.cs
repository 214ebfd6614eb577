// Stand-in for the ACT! SDK (Act.Framework): the framework object, the plug-in hook and the field
// types, with only the members the LormeVio plug-in and its host use. Records live in memory.
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;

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
        }

        public ContactManager Contacts { get; }

        public CompanyManager Companies { get; }

        public GroupManager Groups { get; }

        public PhoneManager PhoneManager { get; }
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
